using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommonDeviceCommunication.DrukarkaFiskalna
{
    /// <summary>
    /// Kolejka rozkazów czekających na wykonanie przez pętlę drukarki fiskalnej
    /// </summary>
    public class MagazynKolejkiRozkazow
    {
        public static MagazynKolejkiRozkazow Singleton { get; } = new MagazynKolejkiRozkazow();

        private readonly List<RozkazDF> Rozkazy = new List<RozkazDF>();

        public void Dodaj(RozkazDF rozkaz)
        {
            lock (Rozkazy)
            {
                Rozkazy.Add(rozkaz);
            }
        }

        /// <summary>
        /// Pierwszy rozkaz w kolejce (zostaje w niej) albo null
        /// </summary>
        public RozkazDF Pierwszy()
        {
            lock (Rozkazy)
            {
                return Rozkazy.FirstOrDefault();
            }
        }

        public void Usun(RozkazDF rozkaz)
        {
            lock (Rozkazy)
            {
                Rozkazy.Remove(rozkaz);
            }
        }

        /// <summary>
        /// Usuwa wszystkie rozkazy danego dokumentu
        /// </summary>
        public void UsunPoFiscalDocumentId(int FiscalDocumentId)
        {
            lock (Rozkazy)
            {
                Rozkazy.RemoveAll(r => r.FiscalDocumentId == FiscalDocumentId);
            }
        }

        /// <summary>
        /// Czy w kolejce czeka już paragon tego samego dokumentu i transakcji, z tymi samymi
        /// numerami i linijkami
        /// </summary>
        public bool CzyJestIdentycznyParagon(RozkazDF rozkaz)
        {
            String Klucz = KluczParagonu(rozkaz);
            lock (Rozkazy)
            {
                return Rozkazy.Any(r => r.Rozkaz == EnumRodzajOperacji.Paragon && KluczParagonu(r) == Klucz);
            }
        }

        private static String KluczParagonu(RozkazDF rozkaz)
        {
            return JsonConvert.SerializeObject(new
            {
                rozkaz.Rozkaz,
                rozkaz.FiscalDocumentId,
                rozkaz.TransactionId,
                rozkaz.TransactionSystemFiscalDocumentNumber,
                rozkaz.NumerRachunku,
                rozkaz.Linijki
            });
        }
    }
}
