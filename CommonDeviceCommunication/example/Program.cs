/*
 * Prints a receipt and then an invoice on a Novitus HDe printer through FiscalPrinterLoop. Main
 * sets the printer's address from the first argument, starts the loop, loads the VAT rates, then
 * hands each order to Wykonaj, which queues it and blocks until the loop's completion event
 * reports that order or 30 seconds pass. The exit code is 1 as soon as an order fails, else 0, and
 * the loop is stopped on every path out of Main.
 */
using CommonDeviceCommunication.DrukarkaFiskalna;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;

namespace CommonDeviceCommunication.Example
{
    /// <summary>
    /// Drukuje paragon i fakturę na drukarce Novitus HDe przez pętlę drukarki i wypisuje ich numery.
    /// Użycie: CommonDeviceCommunication.Example [host:port drukarki, domyślnie 127.0.0.1:6001]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            DrukarkaNovitusHDe Drukarka = new DrukarkaNovitusHDe();
            Drukarka.UstawKomunikacje(args.Length > 0 ? args[0] : "127.0.0.1:6001", 5);
            FiscalPrinterLoop Petla = FiscalPrinterLoop.Start(Drukarka);
            // Echoes each message the printer sends while the loop runs.
            Petla._onKomunikatOdDrukarki1 += (s, e) => Console.WriteLine("Drukarka: " + s);
            try
            {
                // Rates are loaded before the first order is queued; Select() with no filter
                // passes every row of the table.
                Petla.WczytajStawkiVAT(StawkiVAT().Select());

                RozkazDF Paragon = new RozkazDF(EnumRodzajOperacji.Paragon) { NumerRachunku = "R/1" };
                Paragon.Linijki.Add(new RozkazDFLinijka { NazwaTowaru = "Nocleg", Ilosc = 1, CenaBrutto = 250m, Wartosc = 250m, StawkaVAT = 8 });
                // Wartosc is Ilosc times CenaBrutto: 2 × 30 = 60.
                Paragon.Linijki.Add(new RozkazDFLinijka { NazwaTowaru = "Parking", Ilosc = 2, CenaBrutto = 30m, Wartosc = 60m, StawkaVAT = 23 });
                if (!Wykonaj(Petla, Paragon))
                {
                    return 1;
                }
                // The fiscal number is read only after Wykonaj reported success.
                Console.WriteLine("Paragon nr " + Paragon.NumerWydrukuFiskalnego);

                RozkazDF Faktura = new RozkazDF(EnumRodzajOperacji.Faktura)
                {
                    NumerFaktury = "FV/1/2026",
                    NazwaKlienta1 = "Hotelowa Spółka Przykładowa",
                    NazwaKlienta2 = "z ograniczoną odpowiedzialnością",
                    Ulica = "ul. Długa 1",
                    Miasto = "00-001 Warszawa",
                    NIP = "1234563218",
                    DataWystawienia = DateTime.Now,
                    FormaPlatnosci = "gotówka",
                    Operator = "Recepcja",
                };
                // Three nights at 250 give a value of 750.
                Faktura.Linijki.Add(new RozkazDFLinijka { NazwaTowaru = "Nocleg", Ilosc = 3, CenaBrutto = 250m, Wartosc = 750m, StawkaVAT = 8 });
                if (!Wykonaj(Petla, Faktura))
                {
                    return 1;
                }
                Console.WriteLine("Faktura " + Faktura.NumerFaktury + ", wydruk nr " + Faktura.NumerWydrukuFaktury);
                return 0;
            }
            finally
            {
                // Runs on both return paths and when an exception escapes, so the loop is always
                // stopped.
                Petla.Stop();
            }
        }

        /// <summary>
        /// Wrzuca rozkaz do pętli i czeka na jego zakończenie
        /// </summary>
        private static bool Wykonaj(FiscalPrinterLoop Petla, RozkazDF Rozkaz)
        {
            using ManualResetEventSlim Koniec = new ManualResetEventSlim();
            bool Wynik = false;
            EventHandler<FiscalPrinterLoop.OnCommandCompletionEventArgs> Zakonczenie = (s, e) =>
            {
                // The event fires for every completed order, so only the order passed in ends this
                // wait.
                if (e.RozkazDF == Rozkaz)
                {
                    // Wynik is set before Set, so the waiting thread sees the result when Wait
                    // returns.
                    Wynik = e.IsSuccess;
                    Koniec.Set();
                }
            };
            // Attached before the order is queued, so a completion that comes at once is not
            // missed.
            Petla._OnCommandCompletion += Zakonczenie;
            Rozkaz.CzyUsunacRozkazZKolejki = true;
            Petla.WrzucRozkaz(Rozkaz);
            // After a timeout Wynik is still false, so the order counts as failed.
            Koniec.Wait(TimeSpan.FromSeconds(30));
            // Detached before Koniec is disposed at the end of the method.
            Petla._OnCommandCompletion -= Zakonczenie;
            if (!Wynik)
            {
                Console.WriteLine("Rozkaz " + Rozkaz.Rozkaz + " nie wykonany: " + Rozkaz.Wynik);
            }
            return Wynik;
        }

        /// <summary>
        /// Tabela stawek VAT w układzie, w jakim aplikacja ją przekazuje (kolumny tekstowe)
        /// </summary>
        private static DataTable StawkiVAT()
        {
            DataTable Tabela = new DataTable("VAT");
            foreach (string Kolumna in new[] { "VAT_ID", "VAT_Nr", "VAT_Symbol", "VAT_Procent", "VAT_DataOd", "VAT_CzyZwolniona", "VAT_CzyNiePodlega" })
            {
                // Columns.Add with only a name makes string columns, so every value below is
                // stored as text.
                Tabela.Columns.Add(Kolumna);
            }
            var Stawki = new List<(string Symbol, decimal Procent, bool Zwolniona)> { ("A", 23, false), ("B", 8, false), ("C", 5, false), ("D", 0, false), ("E", 0, true) };
            for (int i = 0; i < Stawki.Count; i++)
            {
                // VAT_ID and VAT_Nr are both i + 1: rate A is number 1, and E, the exempt rate, is
                // number 5.
                Tabela.Rows.Add(i + 1, i + 1, Stawki[i].Symbol, Stawki[i].Procent, new DateTime(2024, 1, 1), Stawki[i].Zwolniona, false);
            }
            return Tabela;
        }
    }
}
