using System.Data;
using CommonDeviceCommunication.DrukarkaFiskalna;
using FiscalPrinterStandIn;

namespace CommonDeviceCommunication.Tests
{
    /// <summary>
    /// A printer loop over a driver, as the app starts it, with the VAT rates the app loads; with a
    /// Novitus HDe it talks to the printer stand-in on a free port.
    /// </summary>
    public sealed class Stanowisko : IDisposable
    {
        public Stanowisko(DF drukarka = null)
        {
            if (drukarka == null)
            {
                Printer = new FiscalPrinterServer();
                drukarka = new DrukarkaNovitusHDe();
                drukarka.UstawKomunikacje("127.0.0.1:" + Printer.Port, 5);
            }
            Drukarka = drukarka;
            Petla = FiscalPrinterLoop.Start(drukarka);
            Petla.WczytajStawkiVAT(Stawki(("A", "23", false), ("B", "8", false), ("C", "5", false), ("D", "0", false), ("E", "0", true)));
        }

        public FiscalPrinterServer Printer { get; }
        public DF Drukarka { get; }
        public FiscalPrinterLoop Petla { get; }

        /// <summary>
        /// Rows of the table VatRatesService builds: string columns, VAT_Nr counting from 1
        /// </summary>
        public static DataRow[] Stawki(params (string Symbol, string Procent, bool Zwolniona)[] stawki)
        {
            var tabela = new DataTable("VAT");
            foreach (string kolumna in new[] { "VAT_ID", "VAT_Nr", "VAT_Symbol", "VAT_Procent", "VAT_DataOd", "VAT_CzyZwolniona", "VAT_CzyNiePodlega", "VAT_CzyStawkaDlaRolnika" })
                tabela.Columns.Add(kolumna);
            for (int i = 0; i < stawki.Length; i++)
                tabela.Rows.Add(10 + i, i + 1, stawki[i].Symbol, stawki[i].Procent, "2024-01-01", stawki[i].Zwolniona, false, false);
            return tabela.Select();
        }

        public static RozkazDF Paragon(params (string Nazwa, decimal Ilosc, decimal Cena, decimal Stawka)[] linijki)
        {
            var rozkaz = new RozkazDF(EnumRodzajOperacji.Paragon) { FiscalDocumentId = 7, NumerRachunku = "R/7" };
            foreach (var l in linijki)
                rozkaz.Linijki.Add(new RozkazDFLinijka { NazwaTowaru = l.Nazwa, Ilosc = l.Ilosc, CenaBrutto = l.Cena, Wartosc = l.Ilosc * l.Cena, StawkaVAT = l.Stawka });
            return rozkaz;
        }

        /// <summary>
        /// Queues the command as FiscalPrint does and waits for the loop to complete it
        /// </summary>
        public bool Wykonaj(RozkazDF rozkaz)
        {
            using var koniec = new ManualResetEventSlim();
            bool wynik = false;
            EventHandler<FiscalPrinterLoop.OnCommandCompletionEventArgs> zakonczenie = (s, e) =>
            {
                if (e.RozkazDF == rozkaz)
                {
                    wynik = e.IsSuccess;
                    koniec.Set();
                }
            };
            Petla._OnCommandCompletion += zakonczenie;
            rozkaz.CzyUsunacRozkazZKolejki = true;
            Petla.WrzucRozkaz(rozkaz);
            Assert.True(koniec.Wait(TimeSpan.FromSeconds(20)), "the loop did not complete the command");
            Petla._OnCommandCompletion -= zakonczenie;
            return wynik;
        }

        public void Dispose()
        {
            Petla.Stop();
            Printer?.Dispose();
        }
    }
}
