using System;
using System.Data;
using System.Globalization;

namespace CommonDeviceCommunication.DrukarkaFiskalna
{
    /// <summary>
    /// Opis stawki VAT z tabeli stawek (kolumny VAT_ID … VAT_CzyNiePodlega zapisane jako tekst)
    /// </summary>
    public class OpisStawkiVAT
    {
        public OpisStawkiVAT()
        {
        }

        /// <summary>
        /// Odczytuje stawkę z wiersza tabeli "VAT"; procent przyjmuje kropkę lub przecinek, wartości
        /// logiczne "True"/"False" lub "1"/"0".
        /// </summary>
        public OpisStawkiVAT(DataRow Wiersz)
        {
            VAT_ID = Convert.ToInt32(Wiersz["VAT_ID"], CultureInfo.InvariantCulture);
            VAT_Nr = Convert.ToInt32(Wiersz["VAT_Nr"], CultureInfo.InvariantCulture);
            VAT_Symbol = Convert.ToString(Wiersz["VAT_Symbol"]).Trim();
            VAT_Procent = Decimal.Parse(Convert.ToString(Wiersz["VAT_Procent"]).Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture);
            DateTime.TryParse(Convert.ToString(Wiersz["VAT_DataOd"]), out DateTime DataOd);
            VAT_DataOd = DataOd;
            VAT_CzyZwolniona = CzyPrawda(Wiersz["VAT_CzyZwolniona"]);
            VAT_CzyNiePodlega = CzyPrawda(Wiersz["VAT_CzyNiePodlega"]);
        }

        public Int32 VAT_ID { get; set; }
        /// <summary>
        /// Numer stawki w drukarce, liczony od 1 (1 = A, 2 = B …)
        /// </summary>
        public Int32 VAT_Nr { get; set; }
        public String VAT_Symbol { get; set; }
        public Decimal VAT_Procent { get; set; }
        public DateTime VAT_DataOd { get; set; }
        public Boolean VAT_CzyZwolniona { get; set; }
        public Boolean VAT_CzyNiePodlega { get; set; }

        private static Boolean CzyPrawda(Object Wartosc)
        {
            String Tekst = Convert.ToString(Wartosc).Trim();
            return Tekst == "1" || String.Equals(Tekst, Boolean.TrueString, StringComparison.OrdinalIgnoreCase);
        }
    }
}
