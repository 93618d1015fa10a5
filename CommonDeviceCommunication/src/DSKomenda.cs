using System;
using System.Collections.Generic;

namespace CommonDeviceCommunication.DrukarkaFiskalna
{
    /// <summary>
    /// Klasa definiuje komendę drukarki SLAVE
    /// </summary>
    public class DSKomenda
    {
        /// <summary>
        /// Both lists start empty, never null, so callers can add to them straight away.
        /// </summary>
        public DSKomenda()
        {
            Parametry = new List<Parametr>();
            Tokeny = new List<Token>();
        }

        /// <summary>
        /// Lista parametrów komendy
        /// </summary>
        public List<Parametr> Parametry { get; set; }
        /// <summary>
        /// Lista tokenów
        /// </summary>
        public List<Token> Tokeny { get; set; }
    }

    /// <summary>
    /// Klasa definiuje parametr komendy
    /// </summary>
    public class Parametr
    {
        /// <summary>
        /// The parameterless form leaves Tekst null and Mnemonik null, unlike the full constructor.
        /// </summary>
        public Parametr()
        { }

        /// <summary>
        /// A null text is stored as an empty string; the other values are kept as given.
        /// </summary>
        public Parametr(String Mnemonik, Byte TypDanych, String Tekst, Int32 DlugoscTekstu, decimal Liczba, Boolean WartoscLogiczna, DateTime Data, Boolean CzyDataZCzasem)
        {
            this.Mnemonik = Mnemonik;
            this.TypDanych = TypDanych;
            this.Tekst = Tekst;
            if (this.Tekst == null)
            {
                this.Tekst = String.Empty;
            }
            this.DlugoscTekstu = DlugoscTekstu;
            this.Liczba = Liczba;
            this.WartoscLogiczna = WartoscLogiczna;
            this.Data = Data;
            this.CzyDataZCzasem = CzyDataZCzasem;
        }

        /// <summary>
        /// Numer ID parametru
        /// </summary>
        public Int32 Id { get; set; }
        /// <summary>
        /// Mnemonik parametru
        /// </summary>
        public String Mnemonik { get; set; }
        /// <summary>
        /// Typ danych parametru
        /// </summary>
        public Byte TypDanych { get; set; }
        /// <summary>
        /// Tekst paramertu
        /// </summary>
        public String Tekst { get; set; }
        /// <summary>
        /// Długość tekstu parametru
        /// </summary>
        public Int32 DlugoscTekstu { get; set; }
        /// <summary>
        /// Liczba 
        /// </summary>
        public decimal Liczba { get; set; }
        /// <summary>
        /// Wartość logiczna prawda/fałsz
        /// </summary>
        public Boolean WartoscLogiczna { get; set; }
        /// <summary>
        /// Data 
        /// </summary>
        public DateTime Data { get; set; }
        /// <summary>
        /// Czy składnia daty zawiera czas
        /// </summary>
        public Boolean CzyDataZCzasem { get; set; }
    }

    /// <summary>
    /// Klasa definiuje żetony wyników komend wykonywanych przez drukarkę
    /// </summary>
    public class Token
    {
        /// <summary>
        /// Id and Value start at 0 and null until they are set.
        /// </summary>
        public Token()
        {
        }

        /// <summary>
        /// Numer ID zwracanego parametru
        /// </summary>
        public Int32 Id { get; set; }
        /// <summary>
        /// Wartość zwracanego parametru
        /// </summary>
        public String Value { get; set; }
    }
}
