using System.Text;
using ApplicationCommon.Localization;
using CommonDeviceCommunication.CardReader;
using CommonDeviceCommunication.DrukarkaFiskalna;
using LiteDB;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQCommunication.Commands;
using RabbitMQCommunication.Commands.FiscalDevice;
using RabbitMQCommunication.Common;
using Xunit;

namespace NortaNor.Tests
{
    [Collection("Bridge")]
    public class BridgeDeviceTests
    {
        private readonly BridgeSession _session;

        public BridgeDeviceTests(BridgeSession session)
        {
            _session = session;
        }

        /// <summary>
        /// The folder is built from the session's printer name under the temp path, so every test
        /// that shares the session counts files in the same place.
        /// </summary>
        private string SpoolFolder => Path.Combine(Path.GetTempPath(), "nortanor-spool", _session.PrinterName);

        /// <summary>
        /// Before the first job creates the folder this gives an empty array, so a count taken
        /// before any print is zero rather than an exception.
        /// </summary>
        private string[] Spooled(string extension) => Directory.Exists(SpoolFolder) ? Directory.GetFiles(SpoolFolder, "*" + extension) : Array.Empty<string>();

        /// <summary>
        /// Builds a PDF with two empty pages in memory; the page count is what gives the before + 2
        /// spool count below.
        /// </summary>
        private static byte[] TwoPagePdf()
        {
            using var document = new PdfSharp.Pdf.PdfDocument();
            document.AddPage();
            document.AddPage();
            using var stream = new MemoryStream();
            document.Save(stream);
            return stream.ToArray();
        }

        [Fact]
        public void Pdf_Base64AndByUrl_EachPageReachesThePrintersSpoolFolder_WithStatusMessages_AKeyPrintsOnce()
        {
            var pdf = TwoPagePdf();
            int before = Spooled(".pdf").Length;
            // A fresh key on each run, so a key stored by an earlier run cannot suppress this
            // print.
            var reply = _session.Send(RabbitMQCommandType.PrintPdf, new PrintPdfCommand(Convert.ToBase64String(pdf), isBase64Encoded: true, idempotencyKey: "pdf-" + Guid.NewGuid()));
            Assert.True((bool)reply["IsBase64Encoded"]);
            Assert.Equal(before + 2, Spooled(".pdf").Length);
            Assert.Contains("Page 1 sent to the printer", _session.StatusMessages);
            Assert.Contains("Page 2 is printing", _session.StatusMessages);
            Assert.Contains("Finished sending the printout", _session.StatusMessages);

            // The portal's document goes only to a request with the session cookie of the portal's
            // page, which the main page's first tab has loaded.
            BridgeSession.WaitFor(() => _session.Platform.Screen().Contains("title \"Hotel portal\""), "the portal's page");
            // The same command object is sent twice below, so both sends carry the same
            // idempotency key.
            var byUrl = new PrintPdfCommand(_session.PortalUrl + "rachunki/R-5001.pdf", idempotencyKey: "pdf-" + Guid.NewGuid());
            _session.Send(RabbitMQCommandType.PrintPdf, byUrl);
            Assert.Equal(before + 3, Spooled(".pdf").Length);
            // A repeat with the same key: the reply echoes the key and the spool count stays at
            // before + 3.
            reply = _session.Send(RabbitMQCommandType.PrintPdf, byUrl);
            Assert.Equal(byUrl.IdempotencyKey, (string)reply["IdempotencyKey"]);
            Assert.Equal(before + 3, Spooled(".pdf").Length);

            // A URL that leaves the portal's path through ../ must fail and spool nothing.
            reply = _session.Send(RabbitMQCommandType.PrintPdf, new PrintPdfCommand(_session.PortalUrl + "../brak.pdf"));
            Assert.False((bool)reply["IsSuccess"]);
            Assert.Equal(before + 3, Spooled(".pdf").Length);
        }

        [Fact]
        public void TextRows_ReachThePrinterAsOneRawJob_WithInitCodeTableFeedAndCut_AKeyPrintsOnce()
        {
            var rows = new[] { "Hotel Pod Lipami\n", "Pokój 12  300.00\n" };
            // The provider must be registered before GetEncoding(852), because .NET Core has no
            // code page 852 without it.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var encoded = rows.Select(r => Encoding.GetEncoding(852).GetBytes(r)).ToArray();
            // Each row is sent as base64 of its code page 852 bytes, and the job check below
            // requires the bridge to pass these bytes on unchanged.
            var command = new PrintTextArrayCommand(encoded.Select(Convert.ToBase64String), idempotencyKey: "esc-" + Guid.NewGuid());
            int before = Spooled(".raw").Length;

            var reply = _session.Send(RabbitMQCommandType.PrintTextArray, command);
            Assert.True((bool)reply["IsSuccess"], (string)reply["ErrorMessage"]);
            // The last file by name is taken as the job just sent, so spool file names must sort
            // in the order the jobs were made.
            var job = File.ReadAllBytes(Spooled(".raw").OrderBy(f => f).Last());
            // The expected job is the fixed leading bytes, then every row's bytes in order with
            // nothing between rows, then the fixed trailing bytes.
            var expected = new byte[] { 0x1B, 0x40, 0x1C, 0x2E, 0x1B, 0x74, 0x12 }.Concat(encoded.SelectMany(r => r)).Concat(new byte[] { 0x1B, 0x64, 0x03, 0x1D, 0x56, 0x00 });
            Assert.Equal(expected, job);

            reply = _session.Send(RabbitMQCommandType.PrintTextArray, command);
            Assert.True((bool)reply["IsSuccess"]);
            // The repeat still replies with success, but it spools no second job.
            Assert.Equal(before + 1, Spooled(".raw").Length);
        }

        [Fact]
        public void CardPresentedWithinTheWait_IsAnsweredWithItsBytesInBase64()
        {
            BridgeSession.WaitFor(() => _session.CardReader.ConnectedClients > 0, "card reader loop");
            var card = new byte[] { 0x04, 0xA1, 0xB2, 0xC3, 0xD4 };
            // The card is presented 1.5 s after the read starts, which is inside the bridge's
            // wait, so the reply must carry its bytes.
            _ = Task.Run(async () => { await Task.Delay(1500); _session.CardReader.Present(card); });
            var reply = _session.Send(RabbitMQCommandType.ReadCard, new CardReadCommand());
            Assert.True((bool)reply["IsSuccess"]);
            Assert.Equal(Convert.ToBase64String(card), (string)reply["Data"]);
        }

        [Fact]
        public void NoCard_IsAnsweredWithAFailureAfterTheWait()
        {
            var started = DateTime.Now;
            var reply = _session.Send(RabbitMQCommandType.ReadCard, new CardReadCommand());
            Assert.False((bool)reply["IsSuccess"]);
            Assert.Null((string)reply["Data"]);
            // The failure must not come before 30 s have passed, so this test takes at least that
            // long.
            Assert.True(DateTime.Now - started >= TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Writes the session's data file, then asks the bridge to update; the caller casts the
        /// returned IsSuccess token.
        /// </summary>
        private JToken UpdateConfigurationTo(string data)
        {
            File.WriteAllText(_session.DataFile, data);
            return _session.Send(RabbitMQCommandType.UpdateConfiguration, new UpdateConfigurationCommand(0))["IsSuccess"];
        }

        [Fact]
        public void UpdateConfiguration_RestartsTheDevicesWithTheFetchedConfiguration_WithAStatusBarMessage()
        {
            // Both loop singletons are captured before the update, because after it each must be a
            // new instance.
            var (fiscalLoop, cardReaderLoop) = (FiscalPrinterLoop.Instance, CardReaderLoop.Instance);
            var command = new UpdateConfigurationCommand(0);
            var reply = _session.Send(RabbitMQCommandType.UpdateConfiguration, command);

            Assert.True((bool)reply["IsSuccess"]);
            Assert.Equal(command.CommandId, (int)reply["CommandId"]);
            // The first status message must be the one this update reported.
            Assert.Equal("Configuration update - succeeded", _session.StatusMessages.First());
            Assert.NotSame(fiscalLoop, FiscalPrinterLoop.Instance);
            Assert.NotSame(cardReaderLoop, CardReaderLoop.Instance);
            // The restarted fiscal loop must accept a daily report without an error.
            Assert.False(_session.Send(RabbitMQCommandType.PrintDayFiscalReport, new PrintCustomFiscalReportCommand(EnumRodzajOperacji.RaportDobowy)).Value<bool>("IsError"));

            // A printer link the printer cannot take: the restart button says that it failed.
            var data = File.ReadAllText(_session.DataFile);
            Assert.False((bool)UpdateConfigurationTo(data.Replace("127.0.0.1:" + _session.Printer.Port, "COM3")));
            _session.Platform.Execute("click Restart drukarki fiskalnej");
            BridgeSession.WaitFor(() => _session.StatusMessages.Contains("Error while restarting the fiscal printer"), "the restart's error");
            // Restores the working data so the steps below, and later tests, start from a good
            // configuration.
            Assert.True((bool)UpdateConfigurationTo(data));

            // The server cannot give the configuration: the devices stay as they were, and the
            // restart button asks the server again.
            Assert.False((bool)UpdateConfigurationTo(data.Replace("\"PositionToken\":\"" + BridgeSession.PositionToken + "\"", "\"PositionToken\":\"-\"")));
            // The good data is written back before the button is clicked, so the restart's own
            // fetch from the server succeeds.
            File.WriteAllText(_session.DataFile, data);
            fiscalLoop = FiscalPrinterLoop.Instance;
            _session.Platform.Execute("click Restart drukarki fiskalnej");
            // Waits for a loop that is non-null and differs from the earlier one, so a loop caught
            // mid-restart, still null, does not count as restarted.
            BridgeSession.WaitFor(() => FiscalPrinterLoop.Instance != null && FiscalPrinterLoop.Instance != fiscalLoop, "the restarted printer loop");
            Assert.False(_session.Send(RabbitMQCommandType.PrintDayFiscalReport, new PrintCustomFiscalReportCommand(EnumRodzajOperacji.RaportDobowy)).Value<bool>("IsError"));
        }

        [Fact]
        public async Task Translations_FromTheServer_FillLiteDbAndTheStore_TheLocalizerGivesTheCulturesTextOrTheKey()
        {
            // The LiteDB file sits under the common application data folder, not in the session's
            // folder.
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxtaTra", "TranslationsliteDB.db");
            var languages = _session.Service<ISystemLanguageService>();
            Assert.True(await languages.SynchronizeTranlsationsLanguages());
            Assert.True(await languages.SynchronizeTranlsationsTexts());

            // Shared mode lets this connection open the file even if the app holds the same
            // database open.
            using (var db = new LiteDatabase($"Filename={file};Connection=Shared;"))
            {
                Assert.Equal(new[] { "de", "en", "pl" }, db.GetCollection<ITranslationLanguage>().FindAll().Select(l => l.TwoLetterISOLanguageName).OrderBy(n => n));
                Assert.Contains(db.GetCollection<Culture>().FindAll(), c => c.Name == "de" && c.Resources.Any(r => r.Text_0 == "Geldschublade geöffnet"));
            }
            Assert.Equal("Geldschublade geöffnet", LanguagesTranslationsStore.LanguageTranslations["de"].Resources.Single(r => r.IdentityName == "SkarbonkaOtwarta").Text_0);

            var localizer = _session.Service<ICustomStringLocalizer>();
            // The localizer gives the English text here, not the German text stored above, and it
            // fills the page number into the second text.
            Assert.Equal("Cash drawer open", localizer.GetString(ApplicationCommon.Translations.Translations.SkarbonkaOtwarta));
            Assert.Equal("Page 3 is printing", localizer.GetString(ApplicationCommon.Translations.Translations._1551_Strona_X_drukowana, 3));
            // A key with no translation comes back unchanged.
            Assert.Equal("NoSuchText", localizer["NoSuchText"].Value);
        }

        [Fact]
        public void ACommandWithoutHandler_IsAnsweredWithAnError()
        {
            // PaymentCharge is sent with an unrelated payload; the reply must name the command
            // type and carry the request back.
            var reply = _session.Send(RabbitMQCommandType.PaymentCharge, new CardReadCommand());
            Assert.Contains("PaymentCharge", (string)reply["ErrorMessage"]);
            Assert.NotNull(reply["Request_RabbitMQMessage"]);
        }

        [Fact]
        public async Task CommandsSentTogether_WithTheAsyncSend_AreAnsweredOneAtATime_EachWithItsOwnResult()
        {
            using var backOffice = _session.NewBackOffice();
            using var channel = _session.NewChannel();
            // The reply queue is declared before anything is sent, as not durable, exclusive and
            // auto-deleted, so that no reply is lost.
            channel.QueueDeclare(backOffice.ReplyQueue, false, true, true, null);
            // Ids are spread in steps of ten above 90000, so they are unlikely to match ids
            // already in the store, which would be answered as repeats.
            var receipts = Enumerable.Range(0, 3).Select(i => new PrintFiscalDocumentCommand(EnumRodzajOperacji.Paragon)
            {
                FiscalDocumentId = 90000 + i + Random.Shared.Next(1000) * 10,
                NumerRachunku = "R/async/" + i,
                Linijki = { new RozkazDFLinijka { NazwaTowaru = "Pokój " + i, Ilosc = 1, CenaBrutto = 100 + i, Wartosc = 100 + i, StawkaVAT = 8 } },
            }).ToList();

            // The helper's asynchronous send declares the position's queue with its own flags.
            foreach (var receipt in receipts)
                Assert.True(await backOffice.SendAndForget(RabbitMQCommandType.PrintFiscal, receipt));

            // Each poll takes at most one message with auto-ack, until three replies have arrived
            // or 90 s have passed.
            var replies = new List<JObject>();
            BridgeSession.WaitFor(() =>
            {
                var delivery = channel.BasicGet(backOffice.ReplyQueue, true);
                if (delivery != null)
                    replies.Add((JObject)new RabbitMQMessage<object>(delivery.Body.ToArray()).Value.Object);
                return replies.Count == receipts.Count;
            }, "three replies", 90);

            var printed = _session.Printer.Documents.Where(d => d.Kind == "PARAGON").TakeLast(3).ToList();
            Assert.Equal(receipts.Select(r => r.FiscalDocumentId), replies.Select(r => (int)r["FiscalDocumentId"]));
            Assert.Equal(printed.Select(p => p.Number.ToString()), replies.Select(r => (string)r["FiscalDocumentNumber"]));
            // Totals of 100, 101 and 102 show that each receipt printed once, with its own line.
            Assert.Equal(new[] { 100m, 101m, 102m }, printed.Select(p => p.Total));
        }
    }
}
