using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace CommonDeviceCommunication.DrukarkaFiskalna
{
    /// <summary>
    /// Rozkaz dla drukarki fiskalnej: rodzaj operacji i dane dokumentu
    /// </summary>
    public class RozkazDF
    {
        public RozkazDF()
        {
            Linijki = new List<RozkazDFLinijka>();
        }

        public RozkazDF(EnumRodzajOperacji p_Rozkaz) : this()
        {
            Rozkaz = p_Rozkaz;
        }

        public EnumRodzajOperacji Rozkaz { get; set; }
        public List<RozkazDFLinijka> Linijki { get; set; }
        public int FiscalDocumentId { get; set; }
        public int TransactionId { get; set; }
        public string TransactionSystemFiscalDocumentNumber { get; set; }
        public string NumerRachunku { get; set; }
        public string NumerFaktury { get; set; }
        public int NumerParagonu { get; set; }
        public int NumerWydrukuFiskalnego { get; set; }
        public int NumerWydrukuFaktury { get; set; }
        public string NazwaKlienta1 { get; set; } = string.Empty;
        public string NazwaKlienta2 { get; set; } = string.Empty;
        public string NazwaKlienta3 { get; set; } = string.Empty;
        public string Ulica { get; set; } = string.Empty;
        public string Miasto { get; set; } = string.Empty;
        public string NIP { get; set; } = string.Empty;
        public DateTime DataWystawienia { get; set; }
        public string FormaPlatnosci { get; set; } = string.Empty;
        public string Operator { get; set; } = string.Empty;
        public string Wynik { get; set; }
        /// <summary>
        /// Zakres raportu okresowego
        /// </summary>
        public DateTime DataOd { get; set; }
        public DateTime DataDo { get; set; }
        /// <summary>
        /// Linie wydruku niefiskalnego
        /// </summary>
        public List<string> LinijkiNiefiskalne { get; set; } = new List<string>();
        public bool CzyUsunacRozkazZKolejki { get; set; }

        [JsonIgnore]
        public EventHandler<EnumStatusParagonu> OnStatusParagonuChanged;
        [JsonIgnore]
        public EventHandler<int> OnFiscalDocumentNumberChanged;
        [JsonIgnore]
        public EventHandler<int> OnInvoicePrintNumberChanged;
    }

    /// <summary>
    /// Linijka paragonu lub faktury
    /// </summary>
    public class RozkazDFLinijka
    {
        public string NazwaTowaru { get; set; }
        public decimal Ilosc { get; set; }
        public decimal CenaBrutto { get; set; }
        public decimal Wartosc { get; set; }
        public decimal StawkaVAT { get; set; }
    }

    /// <summary>
    /// Status paragonu zgłaszany w trakcie wykonywania rozkazu
    /// </summary>
    /// <summary>
    /// Wartości są równe wartościom FiscalDocumentStatus o tym samym znaczeniu (aplikacja rzutuje
    /// jedno na drugie).
    /// </summary>
    public enum EnumStatusParagonu
    {
        /// <summary>
        /// Dokument wysłany do drukarki (SentToPrint)
        /// </summary>
        WyslanoDoDruku = 1,
        /// <summary>
        /// Rozkaz wykonany poprawnie (Printed)
        /// </summary>
        WykonaniePoprawne = 2,
        /// <summary>
        /// Błąd wykonania rozkazu (PrintError)
        /// </summary>
        BladWykonania = 4,
    }
}
