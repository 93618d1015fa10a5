using System.Reflection;
using CommonDeviceCommunication.DrukarkaFiskalna;
using Newtonsoft.Json.Linq;
using NortaNor.Core;
using NortaNor.Core.Configuration;
using RabbitMQCommunication.Commands;
using RabbitMQCommunication.Commands.FiscalDevice;
using RabbitMQCommunication.Common;
using Xunit;

namespace NortaNor.Tests
{
    [Collection("Bridge")]
    public class BridgeFiscalTests
    {
        /// <summary>
        /// The counter is static because xUnit creates a new instance of the class for each test;
        /// Interlocked keeps each id unique.
        /// </summary>
        private static int _nextDocumentId = 1000;
        private readonly BridgeSession _session;

        public BridgeFiscalTests(BridgeSession session)
        {
            _session = session;
        }

        /// <summary>
        /// Example: if the counter gives id 1001, the command gets TransactionId 51001,
        /// FS/1001/2026 and R/1001, and a line (Nocleg, 2, 150, 8) gets Wartosc 300.
        /// </summary>
        private static PrintFiscalDocumentCommand Document(EnumRodzajOperacji kind, params (string name, decimal quantity, decimal price, decimal vat)[] lines)
        {
            int id = Interlocked.Increment(ref _nextDocumentId);
            var command = new PrintFiscalDocumentCommand(kind)
            {
                FiscalDocumentId = id,
                TransactionId = id + 50000,
                TransactionSystemFiscalDocumentNumber = $"FS/{id}/2026",
                NumerRachunku = $"R/{id}",
            };
            foreach (var (name, quantity, price, vat) in lines)
                command.Linijki.Add(new RozkazDFLinijka { NazwaTowaru = name, Ilosc = quantity, CenaBrutto = price, Wartosc = quantity * price, StawkaVAT = vat });
            return command;
        }

        private List<FiscalPrinterStandIn.PrintedDocument> Printed(string kind) => _session.Printer.Documents.Where(d => d.Kind == kind).ToList();

        [Fact]
        public void Receipt_PrintsWithItsNumber_ARepeatIsAnsweredFromTheStore_APrinterErrorFailsWithItsMessage()
        {
            var receipt = Document(EnumRodzajOperacji.Paragon, ("Nocleg", 2, 150m, 8), ("Parking", 1, 20m, 23));
            var reply = _session.Send(RabbitMQCommandType.PrintFiscal, receipt);

            var printed = Printed("PARAGON").Last();
            Assert.False((bool)reply["IsError"], (string)reply["ErrorMessage"]);
            Assert.Equal(printed.Number.ToString(), (string)reply["FiscalDocumentNumber"]);
            Assert.Equal(receipt.FiscalDocumentId, (int)reply["FiscalDocumentId"]);
            // The total is 2 × 150 + 1 × 20 = 320.
            Assert.Equal(320m, printed.Total);

            int receipts = Printed("PARAGON").Count;
            // The same FiscalDocumentId is sent again: the reply is not an error, it says the
            // document was already printed, it gives the stored number, and no new receipt prints.
            reply = _session.Send(RabbitMQCommandType.PrintFiscal, receipt);
            Assert.False((bool)reply["IsError"]);
            Assert.Equal("Document already printed", (string)reply["ErrorMessage"]);
            Assert.Equal(printed.Number.ToString(), (string)reply["FiscalDocumentNumber"]);
            Assert.Equal(receipts, Printed("PARAGON").Count);

            _session.Printer.ErrorState = 3;
            try
            {
                reply = _session.Send(RabbitMQCommandType.PrintFiscal, Document(EnumRodzajOperacji.Paragon, ("Kolacja", 1, 60m, 8)));
            }
            finally
            {
                _session.Printer.ErrorState = 0;
            }
            Assert.True((bool)reply["IsError"]);
            // The reply passes on the printer's error text together with its code, and no receipt
            // prints.
            Assert.Equal("Nieprawidłowa ilość parametrów (błąd 3)", (string)reply["ErrorMessage"]);
            Assert.Equal(receipts, Printed("PARAGON").Count);
        }

        [Fact]
        public void ReceiptCopy_Bill_InvoiceWithItsNumber_InvoiceCopy()
        {
            var receipt = Document(EnumRodzajOperacji.Paragon, ("Nocleg", 1, 200m, 8));
            _session.Send(RabbitMQCommandType.PrintFiscal, receipt);
            // Setting KopiaPamieci turns the same document into a request for its copy.
            receipt.Rozkaz = EnumRodzajOperacji.KopiaPamieci;
            var reply = _session.Send(RabbitMQCommandType.PrintFiscalDuplicate, receipt);
            Assert.False((bool)reply["IsError"], (string)reply["ErrorMessage"]);
            // The copy's single text line names the kind of document that was copied.
            Assert.Equal("PARAGON", Printed("KOPIA").Last().Text.Single());

            int invoices = Printed("FAKTURA").Count;
            var bill = Document(EnumRodzajOperacji.Faktura, ("Nocleg", 1, 200m, 8));
            // A bill needs NumerFaktury, and the reply returns it as
            // TransactionFiscalDocumentNumber.
            bill.NumerFaktury = "RA/" + bill.FiscalDocumentId;
            reply = _session.Send(RabbitMQCommandType.PrintBill, bill);
            Assert.False((bool)reply["IsError"], (string)reply["ErrorMessage"]);
            Assert.Equal(bill.NumerFaktury, (string)reply["TransactionFiscalDocumentNumber"]);

            // The same document ids as the bill: an invoice is told apart from a bill in the store.
            var invoice = Document(EnumRodzajOperacji.Faktura, ("Nocleg", 1, 200m, 8), ("Obiad", 2, 45m, 8));
            (invoice.FiscalDocumentId, invoice.TransactionId, invoice.TransactionSystemFiscalDocumentNumber) = (bill.FiscalDocumentId, bill.TransactionId, bill.TransactionSystemFiscalDocumentNumber);
            // The invoice takes all three ids from the bill, so unless the store tells the two
            // apart, the invoice would be answered as already printed.
            invoice.NumerFaktury = "FV/" + invoice.FiscalDocumentId;
            invoice.NazwaKlienta1 = "Firma Testowa";
            invoice.NIP = "5260250274";
            reply = _session.Send(RabbitMQCommandType.PrintInvoice, invoice);
            var printedInvoice = Printed("FAKTURA").Last();
            Assert.False((bool)reply["IsError"], (string)reply["ErrorMessage"]);
            Assert.Equal(invoices + 2, Printed("FAKTURA").Count);
            Assert.Equal(printedInvoice.Number.ToString(), (string)reply["FiscalDocumentNumber"]);
            Assert.Contains(invoice.NumerFaktury, printedInvoice.Header);
            // The total is 200 + 2 × 45 = 290.
            Assert.Equal(290m, printedInvoice.Total);

            invoice.Rozkaz = EnumRodzajOperacji.KopiaPamieci;
            // The duplicate carries the printed invoice's number, and its reply must not be the
            // already-printed answer.
            invoice.NumerWydrukuFaktury = printedInvoice.Number;
            reply = _session.Send(RabbitMQCommandType.PrintInvoiceDuplicate, invoice);
            Assert.False((bool)reply["IsError"], (string)reply["ErrorMessage"]);
            Assert.NotEqual("Document already printed", (string)reply["ErrorMessage"]);
            Assert.Equal("FAKTURA", Printed("KOPIA").Last().Text.Single());
        }

        [Fact]
        public void DailyAndCustomReport_Clock_CashDrawer_CancelOfAReceiptStillWaitingInTheQueue()
        {
            var reply = _session.Send(RabbitMQCommandType.PrintDayFiscalReport, new PrintCustomFiscalReportCommand(EnumRodzajOperacji.RaportDobowy));
            Assert.False((bool)reply["IsError"]);
            var custom = new PrintCustomFiscalReportCommand(EnumRodzajOperacji.RaportOkresowy) { DataOd = new DateTime(2026, 12, 1), DataDo = new DateTime(2026, 12, 13) };
            reply = _session.Send(RabbitMQCommandType.PrintCustomFiscalReport, custom);
            Assert.False((bool)reply["IsError"]);
            // The custom report is polled for, since it may print after the reply; its text
            // carries the range as yyyy-MM-dd - yyyy-MM-dd.
            BridgeSession.WaitFor(() => Printed("RAPORT_OKRESOWY").Any(d => d.Text.Contains("2026-12-01 - 2026-12-13")), "custom report");
            Assert.NotEmpty(Printed("RAPORT_DOBOWY"));

            var clock = new DateTime(2026, 12, 14, 8, 30, 0);
            reply = _session.Send(RabbitMQCommandType.SetFiscalPrinterHours, new SetFiscalPrinterHoursCommand(EnumRodzajOperacji.UstawienieZegara) { DataWystawienia = clock });
            Assert.False((bool)reply["IsError"]);
            BridgeSession.WaitFor(() => _session.Printer.Clock == clock, "clock set");

            int openings = _session.Printer.DrawerOpenings;
            var drawer = new OpenMoneyBoxCommand(EnumRodzajOperacji.OtwarcieSzuflady) { TransactionId = 4711 };
            reply = _session.Send(RabbitMQCommandType.OpenMoneyBox, drawer);
            Assert.True((bool)reply["IsSuccess"]);
            Assert.Equal(drawer.CommandId, (int)reply["CommandId"]);
            // The reply returns the drawer command's TransactionId as a string.
            Assert.Equal("4711", (string)reply["TransactionId"]);
            BridgeSession.WaitFor(() => _session.Printer.DrawerOpenings == openings + 1, "drawer opened");
            Assert.Contains("Cash drawer open", _session.StatusMessages);

            // The loop is held on a command of its own while a receipt waits behind it.
            var loop = FiscalPrinterLoop.Instance;
            using var hold = new ManualResetEventSlim();
            // Blocks inside the log event for the Status command with id -1 for up to 30 s, which
            // holds the loop on that command while the receipt waits behind it.
            EventHandler<string> holdLoop = (s, text) => { if (text.EndsWith("dokumentu -1")) hold.Wait(TimeSpan.FromSeconds(30)); };
            loop._logInfo += holdLoop;
            int receipts = Printed("PARAGON").Count;
            var waiting = Document(EnumRodzajOperacji.Paragon, ("Nocleg", 1, 100m, 8));
            try
            {
                // The Status command is queued first, so the hold starts before the receipt can be
                // taken.
                loop.WrzucRozkaz(new RozkazDF(EnumRodzajOperacji.Status) { FiscalDocumentId = -1 });
                loop.WrzucRozkaz(waiting);
                reply = _session.Send(RabbitMQCommandType.CancelFiscalPrint, new CancelFiscalPrintCommand(waiting.FiscalDocumentId));
            }
            finally
            {
                // The hold is released in the finally, so the loop is never left blocked, even if
                // Send throws.
                hold.Set();
                loop._logInfo -= holdLoop;
            }
            Assert.False((bool)reply["IsError"]);
            Assert.Equal(waiting.FiscalDocumentId, (int)reply["FiscalDocumentId"]);
            // Once released, the queue must drain to empty and the cancelled receipt must not
            // print.
            BridgeSession.WaitFor(() => MagazynKolejkiRozkazow.Singleton.Pierwszy() == null, "empty queue");
            Assert.Equal(receipts, Printed("PARAGON").Count);
        }

        [Fact]
        public void APrinterError_FailsTheReportTheClockAndTheDrawer_NotTheResultOfTheReceiptBefore()
        {
            var commands = new (RabbitMQCommandType, ICommandObjectDecorator)[]
            {
                (RabbitMQCommandType.PrintDayFiscalReport, new PrintCustomFiscalReportCommand(EnumRodzajOperacji.RaportDobowy)),
                (RabbitMQCommandType.SetFiscalPrinterHours, new SetFiscalPrinterHoursCommand(EnumRodzajOperacji.UstawienieZegara) { DataWystawienia = new DateTime(2026, 12, 14, 9, 0, 0) }),
                (RabbitMQCommandType.OpenMoneyBox, new OpenMoneyBoxCommand(EnumRodzajOperacji.OtwarcieSzuflady)),
            };
            foreach (var (commandType, command) in commands)
            {
                // A successful receipt goes before each failing command, so a failure reply cannot
                // be this receipt's result.
                Assert.False((bool)_session.Send(RabbitMQCommandType.PrintFiscal, Document(EnumRodzajOperacji.Paragon, ("Woda", 1, 5m, 5)))["IsError"]);
                _session.Printer.ErrorState = 3;
                JObject reply;
                try
                {
                    reply = _session.Send(commandType, command);
                }
                finally
                {
                    _session.Printer.ErrorState = 0;
                }
                // The drawer reply has IsSuccess while the others have IsError; this reads
                // IsSuccess when present, else the negation of IsError, and requires false.
                Assert.False(reply.Value<bool?>("IsSuccess") ?? !reply.Value<bool>("IsError"), commandType.ToString());
            }
        }

        [Fact]
        public void WithoutAFiscalPrinterLoop_EachPrinterCommandIsAnsweredWithItsOwnError()
        {
            // The current loop is stopped; the finally restarts it through MainDeviceLoopManager,
            // so later tests have a printer again.
            FiscalPrinterLoop.Instance.Stop();
            try
            {
                var bill = Document(EnumRodzajOperacji.Faktura, ("Nocleg", 1, 200m, 8));
                bill.NumerFaktury = "FV/" + bill.FiscalDocumentId;
                foreach (var commandType in new[] { RabbitMQCommandType.PrintBill, RabbitMQCommandType.PrintInvoice, RabbitMQCommandType.PrintInvoiceDuplicate })
                    Assert.True((bool)_session.Send(commandType, bill)["IsError"], commandType.ToString());
                Assert.True((bool)_session.Send(RabbitMQCommandType.PrintDayFiscalReport, new PrintCustomFiscalReportCommand(EnumRodzajOperacji.RaportDobowy))["IsError"]);
                Assert.True((bool)_session.Send(RabbitMQCommandType.SetFiscalPrinterHours, new SetFiscalPrinterHoursCommand(EnumRodzajOperacji.UstawienieZegara))["IsError"]);
                // The drawer reply reports failure through IsSuccess, not through IsError.
                Assert.False((bool)_session.Send(RabbitMQCommandType.OpenMoneyBox, new OpenMoneyBoxCommand(EnumRodzajOperacji.OtwarcieSzuflady))["IsSuccess"]);
            }
            finally
            {
                _session.Service<MainDeviceLoopManager>().RestartMainFiscalLoop();
            }
        }

        [Fact]
        public async Task PrintedLines_CarryTheVatSymbolsOfTheServersTable_WhichAreNotAboutToChange()
        {
            // The session's server has 23% under B and 8% under A.
            _session.Send(RabbitMQCommandType.PrintFiscal, Document(EnumRodzajOperacji.Paragon, ("Nocleg", 1, 300m, 8), ("Parking", 1, 20m, 23), ("Woda", 1, 5m, 5)));
            // The printed symbols follow the server's table, which gives the line rates 8, 23 and
            // 5 the symbols A, B and C in order.
            Assert.Equal(new[] { "A", "B", "C" }, Printed("PARAGON").Last().Lines.Select(l => l.Vat));

            // The server's rates are the ones printed with, so no change is due (which would stop
            // fiscal prints in the last minute of the day).
            var isVatRatesWillBeChangedTomorow = typeof(VatRatesService).GetMethod("IsVatRatesWillBeChangedTomorow", BindingFlags.NonPublic | BindingFlags.Instance);
            // Invoke returns object, so the result is cast to Task<bool> before it is awaited.
            Assert.False(await (Task<bool>)isVatRatesWillBeChangedTomorow.Invoke(_session.Service<VatRatesService>(), null));
        }
    }
}
