/*
 * Prints PDFs and raw ESC/POS text rows on the client's configured printer in response to RabbitMQ
 * messages, and answers each with a serialized reply message. A PDF request runs under one global
 * lock. If its idempotency key is already recorded, printing is skipped. Otherwise the PDF is
 * decoded from Base64 or downloaded with the app's Windows cookies, optionally merged onto one
 * roll-paper page, and printed one page per job; the code waits for each page's EndPrint flag
 * before sending the next. A text request takes a semaphore for its own key, decodes the Base64
 * rows and hands them to RawPrinterService. Both paths share one bounded set of completed keys,
 * and a queue keeps their insertion order so the oldest keys are evicted first.
 */
using ApplicationCommon.InternalApi.HotelOnline;
using Newtonsoft.Json;
using RabbitMQCommunication.Commands;
using RabbitMQCommunication.Common;
using RabbitMQCommunication.DTOs;
using Spire.Pdf;
using Spire.Pdf.Print;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using NortaNor.Core.Configuration;
using NortaNor.DB;
using ApplicationCommon.Localization;
using ApplicationCommon.Translations;
using NortaNor.Core.StatusBar;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System.Drawing;
using System.Drawing.Printing;
using SizeF = System.Drawing.SizeF;
using PointF = System.Drawing.PointF;
using System.Net;
using System.Net.Http.Json;

namespace NortaNor.Core.Printer
{
    public class PdfPrinterService
    {
        /// <summary>
        /// Upper bound on remembered completed keys; once it is exceeded, the oldest keys in
        /// _completedTextPrintOrder are dropped first.
        /// </summary>
        private const int CompletedTextPrintCacheCapacity = 1000;
        /// <summary>
        /// 72 points per inch divided by 25.4 mm per inch gives about 2.835 points per millimetre,
        /// so an 80 mm roll is about 226.8 points wide.
        /// </summary>
        private const float PointsPerMillimeter = 72f / 25.4f;
        /// <summary>
        /// Zero lets the content span the whole roll width; CreateRollPaperDocument also caps any
        /// margin at a quarter of the width.
        /// </summary>
        private const float ReceiptHorizontalMarginMillimeters = 0f;
        /// <summary>
        /// Blank strip added under the last stacked page: 3 mm is about 8.5 points.
        /// </summary>
        private const float ReceiptBottomMarginMillimeters = 3f;
        /// <summary>
        /// Cleared by BeginPrint and set by EndPrint during a PDF print; the message handler then
        /// overwrites it with the overall outcome, which goes into the error reply.
        /// </summary>
        private bool _printResult;
        /// <summary>
        /// Maps a 1-based page number to whether EndPrint fired for it; PrinPdf polls this map
        /// before moving to the next page.
        /// </summary>
        private Dictionary<int, bool> _pageXprintedResult;

        private readonly MainLiteDBOos _mainLiteDBOos;
        private readonly StarterConfigurationService _starterConfigurationService;
        private readonly ICustomStringLocalizer _customStringLocalizer;
        private readonly StatusBarService _statusBarService;
        private readonly INavigation _navigation;
        private readonly HotelOnlineInternalApiClient _hotelOnlineInternalApiClient;
        /// <summary>
        /// Used as a set of finished keys (text keys and "pdf:"-prefixed PDF keys); the byte value
        /// carries no meaning.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _completedTextPrints = new(StringComparer.Ordinal);
        /// <summary>
        /// One semaphore per text key, so repeated requests with the same key wait for each other
        /// instead of printing in parallel.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _textPrintLocks = new(StringComparer.Ordinal);
        private readonly ConcurrentQueue<string> _completedTextPrintOrder = new();
        /// <summary>
        /// Serializes whole PDF prints, because _pageXprintedResult and _printResult are shared
        /// instance state.
        /// </summary>
        private readonly SemaphoreSlim _pdfPrintLock = new(1, 1);
        private readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

        public event EventHandler<string> OnlPagesPrinting;
        public event EventHandler<string> OnPagePrinted;
        public event EventHandler<string> OnAllPagePrinted;
        public event EventHandler<string> OnShowPdfInPopUp;

        public PdfPrinterService(StarterConfigurationService starterConfigurationService,
            ICustomStringLocalizer customStringLocalizer, StatusBarService statusBarService
            ,HotelOnlineInternalApiClient hotelOnlineInternalApiClient)
        {
            this._mainLiteDBOos = new MainLiteDBOos();
            this._starterConfigurationService = starterConfigurationService;
            this._customStringLocalizer = customStringLocalizer;
            this._statusBarService = statusBarService;
            _hotelOnlineInternalApiClient = hotelOnlineInternalApiClient;
        }

        /// <summary>
        /// Returns true only after every page has reported EndPrint and the final status message is
        /// shown; a failed download returns false, and any exception is logged and also yields
        /// false.
        /// </summary>
        private async Task<bool> PrinPdf(PrintPdfCommand command)
        {
            try
            {
                // A fresh map keeps page flags from an earlier print from ending this print's wait
                // loops early.
                _pageXprintedResult = new();

                var clientConfiguration = _starterConfigurationService.GetClientConfiguration();

                using var stream = await GetPdfStreamAsync(command);
                if (stream == null)
                    return false;

                using var sourceDocument = new PdfDocument(stream);
                // Conversion runs only when a width is given, unless the PDF is already one page
                // within half a point of that width. Example: 80 mm gives 226.8 pt, so a single
                // 226.8 pt wide page prints as is, while a two-page A4 document is merged.
                using var rollDocument = command.PaperWidthMillimeters.HasValue &&
                    !(sourceDocument.Pages.Count == 1 &&
                      Math.Abs(sourceDocument.Pages[0].Size.Width - command.PaperWidthMillimeters.Value * PointsPerMillimeter) < 0.5f)
                    ? CreateRollPaperDocument(sourceDocument, command.PaperWidthMillimeters.Value)
                    : null;

                var doc = rollDocument ?? sourceDocument;
                if (rollDocument != null)
                {
                    _logger.Debug(
                        $"Przygotowano PDF paragonu do wydruku na rolce {command.PaperWidthMillimeters} mm. " +
                        $"Strony źródłowe: {sourceDocument.Pages.Count}, wysokość wydruku: {doc.Pages[0].Size.Height / PointsPerMillimeter:F1} mm.");
                }

                // Each page goes out as its own job through SelectPageRange(pageIndex, pageIndex),
                // with 1-based page numbers.
                var pageToPrint = doc.Pages.Count;
                for (int i = 0; i < pageToPrint; i++)
                {
                    var pageIndex = i + 1;
                    var settings = new PdfPrintSettings
                    {
                        PrinterName = clientConfiguration.Printer,
                        PrintController = new CustomPrinterController()
                    };

                    if (command.PaperWidthMillimeters.HasValue)
                    {
                        // The paper height follows this page's height, so a tall roll page is not
                        // clipped to a standard sheet.
                        settings.PaperSize = CreatePaperSize(doc.Pages[i].Size, command.PaperWidthMillimeters.Value);
                    }

                    settings.SelectPageRange(pageIndex, pageIndex);

                    // EndPrint records the page as done; the wait loop below ends only once this
                    // flag is set.
                    settings.EndPrint += async (s, e) =>
                    {
                        this._printResult = true;
                        var m = _customStringLocalizer.GetString(Translations._1551_Strona_X_drukowana, pageIndex.ToString());
                        await _statusBarService.ShowMessageOnStatusBar(m);

                        setToPageXprintedResults(pageIndex, true);
                        await Task.Delay(1000);
                    };

                    // BeginPrint clears the flag, pauses a second, and raises OnPagePrinted only
                    // if EndPrint has set the flag by then.
                    settings.BeginPrint += async (s, e) =>
                    {
                        this._printResult = false;
                        var m = _customStringLocalizer.GetString(Translations._1552_Strona_X_wysłana_do_drukarki, pageIndex.ToString());
                        await _statusBarService.ShowMessageOnStatusBar(m);

                        Thread.Sleep(1000);

                        if (this._printResult)
                        {
                            this.OnPagePrinted?.Invoke(this, pageIndex.ToString());
                        }

                        await Task.Delay(1000);
                    };

                    doc.Print(settings);

                    // Polls once per second with no timeout; the loop ends only when EndPrint has
                    // fired for this page.
                    while (!pageXprintedResults(pageIndex))
                    {
                        await Task.Delay(1000);
                    }
                }

                // Waite until printer don't handle all pages it cause problem with close application and take max 5 seconds
                await Task.Delay(5000);

                var text = _customStringLocalizer.GetString(Translations._1553_Zakończyłem_proces_wysyłania_wydruku);
                await _statusBarService.ShowMessageOnStatusBar(text);

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);

                return false;
            }
        }

        /// <summary>
        /// Scales every source page to the printable width, keeping its aspect ratio, and stacks
        /// the pages top to bottom on one tall page. Example at 80 mm: an A4 page of 595x842 pt
        /// scales to 842*226.8/595 ≈ 321 pt, so two pages plus the 8.5 pt bottom margin give a page
        /// about 650.5 pt high.
        /// </summary>
        private static PdfDocument CreateRollPaperDocument(PdfDocument sourceDocument, int paperWidthMillimeters)
        {
            if (paperWidthMillimeters <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(paperWidthMillimeters),
                    "Szerokość papieru musi być większa od zera.");
            }

            if (sourceDocument.Pages.Count == 0)
            {
                throw new InvalidOperationException("Dokument PDF paragonu nie zawiera żadnej strony.");
            }

            var paperWidth = paperWidthMillimeters * PointsPerMillimeter;
            // Capping the margin at a quarter of the paper width keeps the printable width at
            // least half the paper.
            var horizontalMargin = Math.Min(ReceiptHorizontalMarginMillimeters * PointsPerMillimeter, paperWidth / 4f);
            var printableWidth = paperWidth - (horizontalMargin * 2f);
            var bottomMargin = ReceiptBottomMarginMillimeters * PointsPerMillimeter;

            var scaledPageHeights = new List<float>(sourceDocument.Pages.Count);
            for (var pageIndex = 0; pageIndex < sourceDocument.Pages.Count; pageIndex++)
            {
                var pageSize = sourceDocument.Pages[pageIndex].Size;
                // Rejects zero or negative sizes before the width is used as a divisor below.
                if (pageSize.Width <= 0 || pageSize.Height <= 0)
                {
                    throw new InvalidOperationException(
                        $"Strona {pageIndex + 1} PDF paragonu ma nieprawidłowy rozmiar.");
                }

                scaledPageHeights.Add(pageSize.Height * printableWidth / pageSize.Width);
            }

            var totalReceiptHeight = scaledPageHeights.Sum() + bottomMargin;
            var rollDocument = new PdfDocument();
            // Zero margins make template positions match the page coordinates exactly.
            rollDocument.PageSettings.SetMargins(0);

            var rollPage = rollDocument.Pages.Add(new SizeF(paperWidth, totalReceiptHeight), new Spire.Pdf.Graphics.PdfMargins(0));
            var topPosition = 0f;

            for (var pageIndex = 0; pageIndex < sourceDocument.Pages.Count; pageIndex++)
            {
                var scaledHeight = scaledPageHeights[pageIndex];
                var sourcePage = sourceDocument.Pages[pageIndex];

                rollPage.Canvas.DrawTemplate(
                    sourcePage.CreateTemplate(),
                    new PointF(horizontalMargin, topPosition),
                    new SizeF(printableWidth, scaledHeight));

                // Moves the cursor down so the next source page starts directly under this one.
                topPosition += scaledHeight;
            }

            return rollDocument;
        }

        /// <summary>
        /// PaperSize takes hundredths of an inch. Example: 80 mm gives 80/25.4*100 = 314.96,
        /// rounded up to 315; a 650.5 pt height gives 650.5/72*100 = 903.5, rounded up to 904. The
        /// height is never less than 1.
        /// </summary>
        private static PaperSize CreatePaperSize(SizeF pageSize, int paperWidthMillimeters)
        {
            var widthHundredths = (int)Math.Ceiling(paperWidthMillimeters / 25.4 * 100);
            var heightHundredths = Math.Max(1, (int)Math.Ceiling(pageSize.Height / 72.0 * 100));

            return new PaperSize($"WKF {paperWidthMillimeters} mm", widthHundredths, heightHundredths);
        }

        /// <summary>
        /// The PDF is fully buffered in a MemoryStream, so it outlives the disposed response and
        /// client; a non-success status yields null, which PrinPdf turns into false.
        /// </summary>
        private async Task<Stream?> GetPdfStreamAsync(PrintPdfCommand command)
        {
            if (command.IsBase64Encoded)
            {
                return new MemoryStream(DecodeBase64(command.Data));
            }

            // A Data value that is not an absolute URI throws here, and PrinPdf catches it as a
            // failed print.
            var baseUri = new Uri(command.Data);
            var cookieContainer = new CookieContainer();

            foreach (var windowsCookie in MauiProgram.WindowsCookies)
            {
                // Copies name, value, domain, path and the Secure/HttpOnly flags from each Windows
                // cookie, but not its expiry.
                cookieContainer.Add(new Cookie
                {
                    Name = windowsCookie.Name,
                    Value = windowsCookie.Value,
                    Domain = windowsCookie.Domain,
                    Expires = default,
                    Path = windowsCookie.Path,
                    Secure = windowsCookie.IsSecure,
                    HttpOnly = windowsCookie.IsHttpOnly
                });
            }

            using var handler = new HttpClientHandler
            {
                CookieContainer = cookieContainer
            };
            using var httpClient = new HttpClient(handler)
            {
                BaseAddress = baseUri
            };

            using var response = await httpClient.GetAsync(command.Data);
            if (!response.IsSuccessStatusCode)
                return null;

            return new MemoryStream(await response.Content.ReadAsByteArrayAsync());
        }

        /// <summary>
        /// Accepts plain Base64 or a data URL; with a "data:" prefix, everything up to the first
        /// comma is dropped, so "data:application/pdf;base64,AAAA" becomes "AAAA". Empty or
        /// whitespace input throws FormatException, and so does invalid Base64.
        /// </summary>
        private static byte[] DecodeBase64(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new FormatException("Brak danych Base64 do wydrukowania.");

            var separatorIndex = value.IndexOf(',');
            if (value.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && separatorIndex >= 0)
                value = value[(separatorIndex + 1)..];

            return Convert.FromBase64String(value);
        }

        /// <summary>
        /// A page with no entry yet counts as not printed, so the wait loop keeps polling.
        /// </summary>
        private bool pageXprintedResults(int pageIndex)
        {
            _pageXprintedResult ??= new();

            if (!_pageXprintedResult.ContainsKey(pageIndex))
                return false;

            return this._pageXprintedResult[pageIndex];
        }

        /// <summary>
        /// Inserts or overwrites the flag for the page.
        /// </summary>
        private void setToPageXprintedResults(int pageIndex, bool reesult)
        {
            _pageXprintedResult ??= new();
            if (_pageXprintedResult.ContainsKey(pageIndex))
            {
                _pageXprintedResult[pageIndex] = reesult;
            }
            else
            {
                _pageXprintedResult.Add(pageIndex, reesult);
            }
        }

        /// <summary>
        /// Deserialization happens before the lock and outside the try, so malformed JSON throws to
        /// the caller. On success the reply echoes the command with type PrintPdf; any failure
        /// returns a ResultDTO with type PrintPdfResult.
        /// </summary>
        public async Task<byte[]> PrinPdf(RabbitMQMessage<object> message)
        {
            PrintPdfCommand printPdfCommand = JsonConvert.DeserializeObject<PrintPdfCommand>(message.Value.Object.ToString());
            await _pdfPrintLock.WaitAsync();

            try
            {
                _printResult = false;
                // The prefix keeps PDF keys apart from text keys in the shared completed set.
                var idempotencyKey = string.IsNullOrWhiteSpace(printPdfCommand.IdempotencyKey)
                    ? null
                    : "pdf:" + printPdfCommand.IdempotencyKey;
                // A key already recorded counts as success, and nothing is printed again.
                var printResult = idempotencyKey != null && _completedTextPrints.ContainsKey(idempotencyKey);
                if (!printResult)
                {
                    printResult = await PrinPdf(printPdfCommand);
                }

                _printResult = printResult;
                // Throwing routes a failed print into the catch block, which builds the error
                // reply.
                if (!_printResult)
                {
                    throw new InvalidOperationException("Nie udało się wydrukować PDF.");
                }

                // A key is recorded only after a successful print, so a failed print can be
                // retried with the same key.
                if (idempotencyKey != null && !_completedTextPrints.ContainsKey(idempotencyKey))
                {
                    RememberCompletedTextPrint(idempotencyKey);
                }

                return new RabbitMQMessage<PrintPdfCommand>(
                    message.Value.ClientToken,
                    message.Value.PositionToken,
                    RabbitMQCommunication.Common.RabbitMQCommandType.PrintPdf, 
                    printPdfCommand
                    ).Serialize();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);

                return new RabbitMQMessage<ResultDTO>(
                    message.Value.ClientToken,
                    message.Value.PositionToken,
                    RabbitMQCommunication.Common.RabbitMQCommandType.PrintPdfResult,
                    new ResultDTO(printPdfCommand.CommandId, _printResult, "Error during printing")
                    ).Serialize();
            }
            finally
            {
                _pdfPrintLock.Release();
            }

        }

        /// <summary>
        /// A missing configuration passes a null printer name through to RawPrinterService.
        /// </summary>
        public void PrintTextArray(IReadOnlyCollection<byte[]> rows, string codePage = "cp852")
        {
            var clientConfiguration = _starterConfigurationService.GetClientConfiguration();
            RawPrinterService.Print(clientConfiguration?.Printer, rows, codePage);
        }

        /// <summary>
        /// A repeat of a completed key gets a success reply without printing; on failure, the
        /// exception message is returned in the ResultDTO.
        /// </summary>
        public async Task<byte[]> PrintTextArray(RabbitMQMessage<object> message)
        {
            PrintTextArrayCommand command = JsonConvert.DeserializeObject<PrintTextArrayCommand>(message.Value.Object.ToString());
            var idempotencyKey = GetTextPrintIdempotencyKey(command);
            // GetOrAdd hands every request with the same key the same semaphore.
            var printLock = _textPrintLocks.GetOrAdd(idempotencyKey, _ => new SemaphoreSlim(1, 1));
            await printLock.WaitAsync();

            var result = false;
            string error = null;

            try
            {
                // Returning here still runs the finally block, which releases the lock.
                if (_completedTextPrints.ContainsKey(idempotencyKey))
                {
                    _logger.Info($"Pominięto ponowny wydruk ESC/POS. Klucz: {idempotencyKey}.");
                    return CreateTextPrintResponse(message, command, true, null);
                }

                var clientConfiguration = _starterConfigurationService.GetClientConfiguration();
                // Every row is decoded before anything reaches the printer, so one invalid row
                // aborts the whole print.
                var rows = command.Base64Rows
                    .Select(DecodeBase64)
                    .ToList();

                LogEscPosDiagnostics(command, rows, clientConfiguration.Printer, idempotencyKey);

                PrintTextArray(rows, command.CodePage);
                // The key is recorded only after Print returns without throwing.
                RememberCompletedTextPrint(idempotencyKey);
                result = true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.Error(ex);
            }
            finally
            {
                printLock.Release();
                // The lock of a failed print stays, so the requests still waiting for it and any
                // later one with the same key go one at a time; once printed, the key is answered
                // from _completedTextPrints.
                if (_completedTextPrints.ContainsKey(idempotencyKey))
                    _textPrintLocks.TryRemove(idempotencyKey, out _);
            }

            return CreateTextPrintResponse(message, command, result, error);
        }

        /// <summary>
        /// Without an explicit key, the key falls back to the CommandId; CommandId 42 gives
        /// "command:42", and a null command or id gives "command:0". Requests that share that
        /// fallback are treated as duplicates.
        /// </summary>
        private static string GetTextPrintIdempotencyKey(PrintTextArrayCommand command)
        {
            return string.IsNullOrWhiteSpace(command?.IdempotencyKey)
                ? $"command:{command?.CommandId ?? 0}"
                : command.IdempotencyKey;
        }

        /// <summary>
        /// Runs only at Debug level. It logs the row and byte counts, the number of bytes above 127
        /// and of '?' bytes, and a SHA-256 of all rows joined; null rows count as empty. Identical
        /// payloads can be matched by their hash without logging their contents.
        /// </summary>
        private void LogEscPosDiagnostics(PrintTextArrayCommand command, IReadOnlyCollection<byte[]> rows,
            string printerName, string idempotencyKey)
        {
            if (!_logger.IsDebugEnabled)
            {
                return;
            }

            var bytes = rows.SelectMany(row => row ?? Array.Empty<byte>()).ToArray();
            var nonAsciiBytes = bytes.Count(value => value > 127);
            var questionMarkBytes = bytes.Count(value => value == (byte)'?');
            var hash = Convert.ToHexString(SHA256.HashData(bytes));

            _logger.Debug(
                $"ESC/POS DEBUG [Starter przed WritePrinter]: Printer={printerName ?? "brak"}, " +
                $"CodePage={command?.CodePage ?? "brak"}, IdempotencyKey={idempotencyKey}, " +
                $"Rows={rows.Count}, Bytes={bytes.Length}, NonAsciiBytes={nonAsciiBytes}, " +
                $"QuestionMarkBytes={questionMarkBytes}, Sha256={hash}.");
        }

        private void RememberCompletedTextPrint(string idempotencyKey)
        {
            // TryAdd fails for a key that is already present; returning then keeps each key in the
            // queue only once.
            if (!_completedTextPrints.TryAdd(idempotencyKey, 0))
            {
                return;
            }

            _completedTextPrintOrder.Enqueue(idempotencyKey);
            // Example: adding the 1001st key dequeues and removes the oldest one, bringing the set
            // back to 1000.
            while (_completedTextPrints.Count > CompletedTextPrintCacheCapacity &&
                   _completedTextPrintOrder.TryDequeue(out var oldestKey))
            {
                _completedTextPrints.TryRemove(oldestKey, out _);
            }
        }

        /// <summary>
        /// Builds the PrintTextArrayResult reply; a null command reports CommandId 0.
        /// </summary>
        private static byte[] CreateTextPrintResponse(RabbitMQMessage<object> message,
            PrintTextArrayCommand command, bool result, string error)
        {
            return new RabbitMQMessage<ResultDTO>(
                message.Value.ClientToken,
                message.Value.PositionToken,
                RabbitMQCommunication.Common.RabbitMQCommandType.PrintTextArrayResult,
                new ResultDTO(command?.CommandId ?? 0, result, error)
            ).Serialize();
        }
    }
}
