/*
 * Tests the Novitus HDe fiscal printer driver. Most tests run a RozkazDF through Stanowisko: its
 * Printer is preset and then inspected, its Petla is the loop whose events the tests watch, and
 * Wykonaj executes the command and returns whether it succeeded. The last two tests put the driver
 * against a bare TcpListener, so they can check the exact bytes it writes and how it reads a
 * status reply.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CommonDeviceCommunication.DrukarkaFiskalna;

namespace CommonDeviceCommunication.Tests
{
    public class NovitusHDeTests
    {
        [Fact]
        public void Receipt_PrintsLinesWithLoadedVatSymbolsAndCompletesWithThePrintersNumber()
        {
            using var s = new Stanowisko();
            // The printer hands out the next number, so this receipt should come back as 42.
            s.Printer.LastReceiptNumber = 41;
            // Each line is name, quantity, price and VAT rate; the total is 250 + 2 × 30 + 20 =
            // 330.
            RozkazDF rozkaz = Stanowisko.Paragon(("Nocleg", 1, 250m, 8), ("Parking", 2, 30m, 23), ("Pranie", 1, 20m, 100));
            int zgloszonyNumer = 0;
            var statusy = new List<EnumStatusParagonu>();
            rozkaz.OnFiscalDocumentNumberChanged += (o, numer) => zgloszonyNumer = numer;
            rozkaz.OnStatusParagonuChanged += (o, status) => statusy.Add(status);

            Assert.True(s.Wykonaj(rozkaz));

            var paragon = Assert.Single(s.Printer.Documents);
            Assert.Equal(("PARAGON", 42, 330m), (paragon.Kind, paragon.Number, paragon.Total));
            // 100 is the exempt rate
            Assert.Equal(new[] { ("Nocleg", "B"), ("Parking", "A"), ("Pranie", "E") }, paragon.Lines.Select(l => (l.Name, l.Vat)));
            // The printer's number is both stored on the command and reported through
            // OnFiscalDocumentNumberChanged.
            Assert.Equal((42, 42), (rozkaz.NumerWydrukuFiskalnego, zgloszonyNumer));
            Assert.Equal(new[] { EnumStatusParagonu.WyslanoDoDruku, EnumStatusParagonu.WykonaniePoprawne }, statusy);
        }

        [Fact]
        public void Receipt_PrinterErrorEndsItFailedWithThePrintersMessage()
        {
            using var s = new Stanowisko();
            s.Printer.ErrorState = 3;
            string komunikat = null;
            s.Petla._onFiscalBillPrintError += (o, e) => komunikat = e.Message;
            RozkazDF rozkaz = Stanowisko.Paragon(("Nocleg", 1, 250m, 8));

            Assert.False(s.Wykonaj(rozkaz));

            Assert.Equal("Nieprawidłowa ilość parametrów (błąd 3)", komunikat);
            Assert.Equal(0, rozkaz.NumerWydrukuFiskalnego);
            Assert.Empty(s.Printer.Documents);
            // A failed command does not stay in the queue.
            Assert.Null(MagazynKolejkiRozkazow.Singleton.Pierwszy());
        }

        [Fact]
        public void Receipt_LineAtARateNotLoadedCancelsTheReceipt()
        {
            using var s = new Stanowisko();
            // Rate 7 is not among the loaded rates, so this whole receipt fails.
            RozkazDF zly = Stanowisko.Paragon(("Nocleg", 1, 250m, 8), ("Parking", 1, 30m, 7));

            Assert.False(s.Wykonaj(zly));
            // The next receipt prints on its own, which shows the failed one left nothing open on
            // the printer.
            Assert.True(s.Wykonaj(Stanowisko.Paragon(("Kawa", 1, 9m, 23))));

            Assert.Equal("Brak wczytanej stawki VAT 7%", zly.Wynik);
            var paragon = Assert.Single(s.Printer.Documents);
            Assert.Equal(new[] { "Kawa" }, paragon.Lines.Select(l => l.Name));
        }

        [Fact]
        public void Invoice_HeaderWithRecipientWrappedIntoLines_LinesAndSummary_WithItsNumber()
        {
            using var s = new Stanowisko();
            s.Printer.LastInvoiceNumber = 6;
            var faktura = new RozkazDF(EnumRodzajOperacji.Faktura)
            {
                NumerFaktury = @"FV\7\2026",
                NazwaKlienta1 = "Przedsiębiorstwo Usług Hotelarskich",
                NazwaKlienta2 = "i Gastronomicznych",
                NazwaKlienta3 = "Spółka Akcyjna",
                Ulica = "ul. Długa 1",
                Miasto = "00-001 Warszawa",
                NIP = "1234563218",
                FormaPlatnosci = "przelew",
                Operator = "Recepcja",
            };
            // 3 × 250 = 750 and 0.5 × 45 = 22.5, so the invoice totals 772.5; a fractional
            // quantity has to pass through as it is.
            faktura.Linijki.Add(new RozkazDFLinijka { NazwaTowaru = "Nocleg", Ilosc = 3, CenaBrutto = 250m, Wartosc = 750m, StawkaVAT = 8 });
            faktura.Linijki.Add(new RozkazDFLinijka { NazwaTowaru = "Śniadanie", Ilosc = 0.5m, CenaBrutto = 45m, Wartosc = 22.5m, StawkaVAT = 8 });
            int zgloszonyNumer = 0;
            faktura.OnInvoicePrintNumberChanged += (o, numer) => zgloszonyNumer = numer;

            Assert.True(s.Wykonaj(faktura));

            var wydruk = Assert.Single(s.Printer.Documents);
            Assert.Equal(("FAKTURA", 7, 772.5m), (wydruk.Kind, wydruk.Number, wydruk.Total));
            // Backslashes in the invoice number turn into underscores, and the three name parts
            // are joined and rewrapped into two header lines.
            Assert.Equal(new[] { "FV_7_2026", " Przedsiębiorstwo Usług Hotelarskich i", "Gastronomicznych Spółka Akcyjna", " ul. Długa 1", " 00-001 Warszawa", "1234563218" },
                         wydruk.Header.Take(6));
            // Here each name arrives prefixed with B, the same letter as its rate.
            Assert.Equal(new[] { ("BNocleg", 3m, "B"), ("BŚniadanie", 0.5m, "B") }, wydruk.Lines.Select(l => (l.Name, l.Quantity, l.Vat)));
            Assert.Equal((7, 7), (faktura.NumerWydrukuFaktury, zgloszonyNumer));
        }

        [Fact]
        public void VatRatesSent_StatusReadyAndError_NonFiscalLinesWithABlankOneSkipped()
        {
            using var s = new Stanowisko();
            // A short poll interval, so the status events below arrive within the waits.
            s.Petla.OdstepSprawdzaniaStatusu = TimeSpan.FromMilliseconds(100);
            var statusy = new BlockingCollection<bool>();
            var kopie = new List<bool>();
            s.Petla._onFiscalPrinterStatusChanged += (o, gotowa) => statusy.Add(gotowa);
            s.Petla._onFiscalDocumentCopyPrinted += (o, e) => kopie.Add(e);

            // Rate B is given with a decimal comma; C is exempt, so it goes out as 100, and the
            // four unused slots go out as 101.
            s.Petla.WczytajStawkiVAT(Stanowisko.Stawki(("A", "23", false), ("B", "8,5", false), ("C", "0", true)));
            Assert.True(s.Wykonaj(new RozkazDF(EnumRodzajOperacji.WyslanieStawekVAT)));
            Assert.Equal(new[] { 23m, 8.5m, 100m, 101m, 101m, 101m, 101m }, s.Printer.VatRates);

            // The line of spaces is not printed.
            var niefiskalny = new RozkazDF(EnumRodzajOperacji.WydrukNiefiskalny) { LinijkiNiefiskalne = { "Rachunek R/7", "   ", "Dziękujemy" } };
            Assert.True(s.Wykonaj(niefiskalny));
            Assert.Equal(new[] { "Rachunek R/7", "Dziękujemy" }, s.Printer.Documents.Last().Text);
            Assert.Equal(new[] { true }, kopie);

            // The first status is ready; after the error is set, events are taken until one
            // reports not ready, and the driver keeps error code 5.
            Assert.True(statusy.TryTake(out bool gotowa, 5000) && gotowa);
            s.Printer.ErrorState = 5;
            do
            {
                Assert.True(statusy.TryTake(out gotowa, 5000));
            }
            while (gotowa);
            Assert.Equal(5, s.Drukarka.BladWykonaniaRozkazu);

            // Setting _Stop ends the loop, which then clears its singleton.
            s.Petla._Stop = true;
            SpinWait.SpinUntil(() => FiscalPrinterLoop.Instance == null, 5000);
            Assert.Null(FiscalPrinterLoop.Instance);
        }

        [Fact]
        public async Task Frame_CommandBetweenEscPAndEscBackslashWithItsChecksum()
        {
            // Port 0 lets the system choose a free port, read back through LocalEndpoint.
            var odbiornik = new TcpListener(IPAddress.Loopback, 0);
            odbiornik.Start();
            var drukarka = new DrukarkaNovitusHDe();
            drukarka.UstawKomunikacje("127.0.0.1:" + ((IPEndPoint)odbiornik.LocalEndpoint).Port, 5);
            var wyslane = Task.Run(() =>
            {
                using var klient = odbiornik.AcceptTcpClient();
                // Exactly the nine bytes of the expected frame: ESC, P, three command characters,
                // two checksum digits, ESC and backslash.
                var bufor = new byte[9];
                klient.GetStream().ReadExactly(bufor);
                return Encoding.ASCII.GetString(bufor);
            });

            // The listener never answers, so the command fails when the status query that follows
            // gets no reply.
            Assert.False(drukarka.WykonajRozkaz(new RozkazDF(EnumRodzajOperacji.OtwarcieSzuflady)));

            // 255 ^ '1' ^ '$' ^ 'd' = 0x8E
            Assert.Equal("\u001bP1$d8E\u001b\\", await wyslane);
            Assert.Equal("Brak odpowiedzi na pytanie o status #s", drukarka.KomunikatBledu);
            odbiornik.Stop();
        }

        [Theory]
        [InlineData(null, 250)]
        [InlineData("\u001bP1#Xab;1;0;4;2/ABC12345678\u001b\\", 255)]
        [InlineData("\u001bP1#X0;1;0;4;2/ABC12345678\u001b\\", 0)]
        public void Status_ErrorCodeFromTheReply(string odpowiedz, int blad)
        {
            // With no reply the error code is 250; with a reply whose code field is not a number
            // it is 255; only code 0 counts as ready.
            var odbiornik = new TcpListener(IPAddress.Loopback, 0);
            odbiornik.Start();
            var drukarka = new DrukarkaNovitusHDe();
            drukarka.UstawKomunikacje("127.0.0.1:" + ((IPEndPoint)odbiornik.LocalEndpoint).Port, 5);
            // a thread of its own, so the reply comes within the driver's 250 ms wait even on a busy pool
            new Thread(() =>
            {
                using var klient = odbiornik.AcceptTcpClient();
                klient.GetStream().ReadExactly(new byte[7]);
                if (odpowiedz != null)
                    klient.GetStream().Write(Encoding.UTF8.GetBytes(odpowiedz));
                // Keeps the connection open after the reply until the driver has stopped waiting.
                Thread.Sleep(1000);
            }) { IsBackground = true }.Start();

            Assert.Equal(blad == 0, drukarka.OdczytajStatusSzybko());
            Assert.Equal(blad, drukarka.BladWykonaniaRozkazu);
            odbiornik.Stop();
        }
    }
}
