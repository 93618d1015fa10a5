/*
 * Runs fiscal-device commands that arrive as RabbitMQ messages and turns each one into a
 * serialized reply. Each public handler parses or casts the payload, passes the command to
 * FiscalPrinterLoop.Instance through ExecuteCommand, and then polls instance fields until an
 * outcome arrives or a time limit passes. The loop reports back through the public callback
 * methods, which write the outcome, the response text, the reported numbers and the status into
 * fields shared by every handler, so the callbacks always see whichever handler set them last.
 * Receipt, bill and invoice prints look up and store confirmations under a per-document key, so a
 * repeated request is answered from the store. Receipt printing is also exposed as a running state
 * with a completion task that can be awaited.
 */
using ApplicationCommon.Localization;
using ApplicationCommon.Translations;
using CommonDeviceCommunication.DrukarkaFiskalna;
using NortaNor.Core.Configuration;
using NortaNor.Core.StatusBar;
using NortaNor.DB;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using NLog;
using RabbitMQCommunication.Common;
using RabbitMQCommunication.Commands.FiscalDevice;
using RabbitMQCommunication.DTOs;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using static CommonDeviceCommunication.DrukarkaFiskalna.FiscalPrinterLoop;

namespace NortaNor.Core.FiscalPrinter
{
    public class FiscalPrint
    {
        #region Fields

        /// <summary>
        /// Used only by ExecuteCommand, which asks whether VAT rates change tomorrow and loads the
        /// "VAT" table that is passed to the loop before every command.
        /// </summary>
        private readonly VatRatesService _vatRatesService;
        /// <summary>
        /// Receives the printer online state on every report from the loop, and the status-bar
        /// texts shown after a daily report or a money-box command.
        /// </summary>
        private readonly StatusBarService _statusBarService;
        /// <summary>
        /// Resolves the Translations keys into the texts handed to the status bar.
        /// </summary>
        private readonly ApplicationCommon.Localization.ICustomStringLocalizer _customStringLocalizer;

        /// <summary>
        /// Upper bound on how long WaitForFiscalCommand polls when its timeout is on, counted from
        /// the start time the handler passes in. At 100 ms per poll that is roughly 600 checks.
        /// </summary>
        private const int _timeOutInSeconds = 60;

        /// <summary>
        /// Number of attempts made by the receipt, copy, bill, invoice and invoice-copy handlers.
        /// It is also the attempt number sent with their final failure event.
        /// </summary>
        private const int _repeatCount = 2;
        /// <summary>
        /// Current attempt index. It is a field rather than a loop local so that the status
        /// callbacks, which fire from the loop, can put the attempt number into the events they
        /// raise.
        /// </summary>
        private int _printIterator = 0;

        /// <summary>
        /// Last text to report back. The printer-message callback, the bill-print-error callback,
        /// shutdown cancellation and ExecuteCommand write it. Each attempt clears it, and the print
        /// handlers replace an empty value with a fixed default before replying.
        /// </summary>
        private string _response = null;
        /// <summary>
        /// Three-state outcome of the command in flight: null while nothing is known, and true or
        /// false once a completion, error or cancellation arrives. Every wait predicate reads it.
        /// Handlers reset it to null before sending a command so that an older result cannot end
        /// the new wait.
        /// </summary>
        private bool? _isSuccess = null;
        /// <summary>
        /// Holds the number reported through RozkazDF_OnFiscalPrintNumberChanged. The receipt
        /// handler zeroes it for each attempt. GlownaPetla__OnCommandCompletion compares it with
        /// the completed command's NumerWydrukuFiskalnego before accepting a receipt outcome.
        /// </summary>
        private int _fiscalDocumentNumber = 0;
        /// <summary>
        /// Holds the number reported through RozkazDF_OnInvoicePrintNumberChanged, where zero means
        /// none has arrived yet. Bill, invoice and invoice-copy attempts zero it first.
        /// </summary>
        private int _invoicePrintNumber = 0;
        /// <summary>
        /// Document number put into the status events that the loop callbacks raise, because those
        /// callbacks receive no command of their own. Each attempt sets it from the command being
        /// printed.
        /// </summary>
        private string _billnumber = null;
        /// <summary>
        /// Latest document status. Handlers set a starting value before enqueuing, and
        /// RozkazDF_OnFiscalDocumentStatusChanged overwrites it as the loop reports progress. The
        /// receipt handler needs it to reach Printed before it counts a success.
        /// </summary>
        private RabbitMQCommunication.DTOs.FiscalDocumentStatus _enumStatusParagonu;
        /// <summary>
        /// Set by the copy-printed callback and cleared at the start of each copy attempt. The copy
        /// handler needs it true together with a positive outcome.
        /// </summary>
        private bool _isFiscalDocumentCopyPrinted = false;

        /// <summary>
        /// Logger for the callback traffic, kept apart from the per-request _logger.
        /// </summary>
        private NLog.Logger _fiscalPrinterLogger = LogManager.GetLogger("FiscalPrinterLogger");
        /// <summary>
        /// Replaced by every public handler with the logger passed in, and callbacks log their own
        /// failures to it. It stays null until the first handler call, which is why
        /// SavePrintedDocument uses the null-conditional form.
        /// </summary>
        private NLog.ILogger _logger;
        /// <summary>
        /// Store of print confirmations keyed by CreatePrintedDocumentKey. It is read before, and
        /// written after, receipt, bill and invoice prints.
        /// </summary>
        private readonly FiscalPrintedDocumentsDBOps _printedDocumentsDBOps = new FiscalPrintedDocumentsDBOps();
        /// <summary>
        /// Copied from each incoming message. These tokens go into every reply and into the
        /// duplicate key.
        /// </summary>
        private string _clientToken;
        private string _positionToken;
        /// <summary>
        /// Last printer online state, where null means unknown. While it is null, the next report
        /// from the loop always raises FiscalPrinterStatusChanged.
        /// </summary>
        private bool? _isFiscalPrinterActive = null;
        /// <summary>
        /// Response text used whenever a shutdown prevents or interrupts a command.
        /// </summary>
        private const string _shutdownResponse = "Przerwano komunikację z urządzeniem podczas zamykania aplikacji";
        /// <summary>
        /// Backs IsFiscalReceiptPrintInProgress, which reads it without the lock. Volatile makes
        /// that read see the latest write from BeginFiscalReceiptPrint or EndFiscalReceiptPrint.
        /// </summary>
        private volatile bool _isFiscalReceiptPrintInProgress;
        /// <summary>
        /// Guards the in-progress flag and the completion source as a pair, so a waiter never reads
        /// the flag from one print and the task from another.
        /// </summary>
        private readonly object _fiscalReceiptPrintLock = new();
        /// <summary>
        /// Starts completed, so a wait requested before any receipt print returns at once.
        /// </summary>
        private TaskCompletionSource<bool> _fiscalReceiptPrintCompletion = CreateCompletedFiscalReceiptPrintCompletion();

        #endregion

        /// <summary>
        /// Raised with a null sender when an attempt starts, when a print succeeds, when all
        /// attempts fail, and from the loop callbacks for intermediate statuses. The trailing flags
        /// are (true, false, false) for a final failure and (false, true, false) for a success.
        /// </summary>
        public event EventHandler<FiscalPrinterStatusChangedEventArgs> FiscalBiilStatusChanged;
        /// <summary>
        /// Raised only on the first online report or when the state changes; see
        /// GlownaPetla__onFiscalPrinterStatusChanged.
        /// </summary>
        public event EventHandler<bool> FiscalPrinterStatusChanged;

        /// <summary>
        /// True from BeginFiscalReceiptPrint until the receipt handler's finally block calls
        /// EndFiscalReceiptPrint.
        /// </summary>
        public bool IsFiscalReceiptPrintInProgress => _isFiscalReceiptPrintInProgress;

        #region Constructor

        public FiscalPrint(VatRatesService vatRatesService, StatusBarService statusBarService, ApplicationCommon.Localization.ICustomStringLocalizer customStringLocalizer)
        {
            this._vatRatesService = vatRatesService;
            this._statusBarService = statusBarService;
            this._customStringLocalizer = customStringLocalizer;
        }

        /// <summary>
        /// Returns the task of the receipt print that is running, or a completed task when none is.
        /// Both fields are read under the lock, so BeginFiscalReceiptPrint cannot swap the
        /// completion source between the flag check and the task read.
        /// </summary>
        public Task WaitForFiscalReceiptPrintCompletionAsync()
        {
            lock (_fiscalReceiptPrintLock)
                return _isFiscalReceiptPrintInProgress ? _fiscalReceiptPrintCompletion.Task : Task.CompletedTask;
        }

        /// <summary>
        /// RunContinuationsAsynchronously keeps code that awaits the task from running inline on
        /// the thread that calls TrySetResult, which holds _fiscalReceiptPrintLock at that moment.
        /// </summary>
        private static TaskCompletionSource<bool> CreateCompletedFiscalReceiptPrintCompletion()
        {
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            completion.SetResult(true);
            return completion;
        }

        /// <summary>
        /// A fresh, uncompleted source is installed before the flag turns true, so any caller that
        /// sees the flag also gets a task that completes only in EndFiscalReceiptPrint.
        /// </summary>
        private void BeginFiscalReceiptPrint()
        {
            lock (_fiscalReceiptPrintLock)
            {
                _fiscalReceiptPrintCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _isFiscalReceiptPrintInProgress = true;
            }
        }

        /// <summary>
        /// The receipt handler's finally block also runs after the early returns made before
        /// BeginFiscalReceiptPrint, when the current source is already completed. TrySetResult then
        /// returns false instead of throwing, which SetResult would do.
        /// </summary>
        private void EndFiscalReceiptPrint()
        {
            lock (_fiscalReceiptPrintLock)
            {
                _isFiscalReceiptPrintInProgress = false;
                _fiscalReceiptPrintCompletion.TrySetResult(true);
            }
        }

        /// <summary>
        /// Polls isCompleted every 100 ms. The wait ends when the predicate holds, when 60 seconds
        /// have passed since startTime (only if useTimeout), or on shutdown (only if
        /// cancelOnShutdown), which cancels the command and returns false. Otherwise the result is
        /// one last check of the predicate. With both flags false, the predicate is the only exit.
        /// Example: timeout on, predicate never true and no shutdown gives about 600 sleeps and
        /// then false. The callers shown discard the return value and read the shared fields
        /// instead.
        /// </summary>
        private bool WaitForFiscalCommand(DateTime startTime, Func<bool> isCompleted, bool cancelOnShutdown = true, bool useTimeout = true)
        {
            while ((!useTimeout || DateTime.Now.Subtract(startTime).TotalSeconds < _timeOutInSeconds) && !isCompleted())
            {
                if (cancelOnShutdown && ApplicationShutdown.IsShutdownRequested)
                {
                    CancelCurrentCommand();
                    return false;
                }
                Thread.Sleep(100);
            }

            // Checked again after the loop, so a shutdown requested during the final sleep still
            // cancels the command even when the predicate or the timeout ended the loop.
            if (cancelOnShutdown && ApplicationShutdown.IsShutdownRequested)
            {
                CancelCurrentCommand();
                return false;
            }

            return isCompleted();
        }

        /// <summary>
        /// Marks the command as failed with the shutdown text, which satisfies every wait predicate
        /// that accepts _isSuccess == false. It then sets _Stop on the loop instance when one
        /// exists.
        /// </summary>
        private void CancelCurrentCommand()
        {
            _isSuccess = false;
            _response = _shutdownResponse;
            var fiscalPrinterLoop = FiscalPrinterLoop.Instance;
            if (fiscalPrinterLoop == null)
                return;
            fiscalPrinterLoop._Stop = true;
        }

        /// <summary>
        /// Builds the duplicate-print key from the command type, the tokens and the document
        /// identifiers, with null strings written as empty. Example: type PrintFiscalResult,
        /// client "c", position "p", id 5, transaction 7, fiscal number "FS1", bill "R1", no
        /// invoice gives "PrintFiscalResult|c|p|5|7|FS1|R1|". Changing the order or the
        /// format means records saved earlier no longer match, so documents that were already
        /// printed would print again.
        /// </summary>
        private string CreatePrintedDocumentKey(RabbitMQCommunication.Common.RabbitMQCommandType commandType, RozkazDF rozkazDF)
        {
            // The tokens are part of the key, so the same document arriving under a different
            // client or position token gets its own key and is not seen as printed.
            return $"{commandType}|{_clientToken ?? string.Empty}|{_positionToken ?? string.Empty}|{rozkazDF.FiscalDocumentId}|{rozkazDF.TransactionId}|{rozkazDF.TransactionSystemFiscalDocumentNumber ?? string.Empty}|{rozkazDF.NumerRachunku ?? string.Empty}|{rozkazDF.NumerFaktury ?? string.Empty}";
        }

        /// <summary>
        /// Returns the stored confirmation for this command type and document, or null when there
        /// is none. Callers treat any non-null result as already printed.
        /// </summary>
        private PrintedFiscalDocument TryGetPrintedDocument(RabbitMQCommunication.Common.RabbitMQCommandType commandType, RozkazDF rozkazDF)
        {
            return _printedDocumentsDBOps.TryGet(CreatePrintedDocumentKey(commandType, rozkazDF));
        }

        /// <summary>
        /// Records a confirmation after a successful print, using the same key the lookup builds.
        /// Callers that get false still send an error reply, although the document was printed.
        /// </summary>
        private bool SavePrintedDocument(RabbitMQCommunication.Common.RabbitMQCommandType commandType, RozkazDF rozkazDF, string sourceDocumentNumber, string fiscalDocumentNumber)
        {
            var printedDocument = new PrintedFiscalDocument
            {
                DocumentKey = CreatePrintedDocumentKey(commandType, rozkazDF),
                CommandType = commandType,
                ClientToken = _clientToken,
                PositionToken = _positionToken,
                FiscalDocumentId = rozkazDF.FiscalDocumentId,
                TransactionId = rozkazDF.TransactionId,
                TransactionFiscalDocumentNumber = rozkazDF.TransactionSystemFiscalDocumentNumber,
                SourceDocumentNumber = sourceDocumentNumber,
                FiscalDocumentNumber = fiscalDocumentNumber,
                PrintedAt = DateTime.Now
            };

            // Up to three SaveIfNotExists calls, with a 100 ms pause after each one that returns
            // false. A complete failure therefore costs about 300 ms before the error is logged
            // and false is returned.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (_printedDocumentsDBOps.SaveIfNotExists(printedDocument))
                    return true;

                Thread.Sleep(100);
            }

            _logger?.Error($"Nie zapisano potwierdzenia wydruku fiskalnego w LiteDB. DocumentKey={printedDocument.DocumentKey}");
            return false;
        }

        /// <summary>
        /// Builds the reply for a repeated request from the stored record's source and fiscal
        /// numbers. The flag that failure replies set to true is left false here, and a warning
        /// with the key is logged.
        /// </summary>
        private byte[] CreateAlreadyPrintedResponse(RabbitMQCommunication.Common.RabbitMQCommandType commandType, RozkazDF rozkazDF, PrintedFiscalDocument printedDocument)
        {
            _logger?.Warn($"Pominieto ponowny wydruk dokumentu fiskalnego. DocumentKey={printedDocument.DocumentKey}, FiscalDocumentNumber={printedDocument.FiscalDocumentNumber}");

            var result = new FiscalPrinterResultDTO(
                printedDocument.SourceDocumentNumber,
                rozkazDF.FiscalDocumentId,
                rozkazDF.TransactionId,
                printedDocument.FiscalDocumentNumber,
                false,
                "Document already printed");

            return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken, _positionToken, commandType, result).Serialize();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Prints a receipt. After the duplicate and shutdown checks it marks a receipt print as
        /// running and makes up to two attempts. Each attempt enqueues the command and waits for a
        /// positive outcome, a non-zero number and the Printed status. The handler returns a
        /// success reply, a printed-but-unrecorded reply or a failure reply, and its finally block
        /// always ends the running state.
        /// </summary>
        public async Task<byte[]> PrintFiscalEvent(RabbitMQCommunication.Common.RabbitMQMessage<object> message, NLog.ILogger logger)
        {
            // The loop callbacks read these fields, so their values come from whichever handler
            // set them last.
            _logger = logger;
            _clientToken = message.Value.ClientToken;
            _positionToken = message.Value.PositionToken;
            // Parsed before the try block, so a payload that fails to deserialize throws out of
            // the method with no reply, and the finally block does not run.
            RozkazDF rozkazDF = JsonConvert.DeserializeObject<RozkazDF>(message.Value.Object.ToString());
            _fiscalDocumentNumber = rozkazDF.FiscalDocumentId;

            _logger.Info($"PrintFiscalEvent handle for client: {_clientToken}, position: {_positionToken}, document: {rozkazDF.NumerRachunku}");

            try
            {
                // Looked up before the shutdown check and before any printer work, so a repeat of
                // a recorded receipt is answered from the store even during shutdown.
                var printedDocument = TryGetPrintedDocument(RabbitMQCommunication.Common.RabbitMQCommandType.PrintFiscalResult, rozkazDF);
                if (printedDocument != null)
                    return CreateAlreadyPrintedResponse(RabbitMQCommunication.Common.RabbitMQCommandType.PrintFiscalResult, rozkazDF, printedDocument);

                // If a shutdown is already requested, an error reply carrying the shutdown text is
                // returned and the receipt print is never marked as running.
                if (ApplicationShutdown.IsShutdownRequested)
                    return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                                                    _positionToken,
                                                                                                    RabbitMQCommunication.Common.RabbitMQCommandType.PrintFiscalResult,
                                                                                                    new FiscalPrinterResultDTO(rozkazDF.TransactionSystemFiscalDocumentNumber,
                                                                                                                               rozkazDF.FiscalDocumentId,
                                                                                                                               rozkazDF.TransactionId,
                                                                                                                               rozkazDF.NumerRachunku,
                                                                                                                               true,
                                                                                                                               _shutdownResponse)).Serialize();

                // Set only after both early exits. The finally block ends it on every path out of
                // the try.
                BeginFiscalReceiptPrint();

                bool success = false;
                _printIterator = 0;
                while (_printIterator < _repeatCount)
                {
                    // Zeroed so that a number from an earlier attempt cannot satisfy the wait. For
                    // receipt commands, GlownaPetla__OnCommandCompletion accepts an outcome only
                    // when the command's NumerWydrukuFiskalnego equals this field, so the outcome
                    // is taken only once the numbers match.
                    _fiscalDocumentNumber = 0;
                    _billnumber = rozkazDF.NumerRachunku;

                    // Cleared for each attempt so that text and outcome from the previous attempt
                    // do not carry into this one.
                    _response = null;
                    _isSuccess = null;
                    success = false;

                    DateTime startTime = DateTime.Now;
                    // Starting status. The success test later needs
                    // RozkazDF_OnFiscalDocumentStatusChanged to have moved it to Printed.
                    this._enumStatusParagonu = RabbitMQCommunication.DTOs.FiscalDocumentStatus.SentToPrint;
                    FiscalBiilStatusChanged(null, new FiscalPrinterStatusChangedEventArgs(rozkazDF.NumerRachunku,
                                                                                          rozkazDF.NumerRachunku,
                                                                                          this._enumStatusParagonu,
                                                                                          _printIterator));

                    // Detaching before attaching keeps exactly one copy of each handler on the
                    // command across attempts. Removing a handler that is not attached does
                    // nothing.
                    rozkazDF.OnStatusParagonuChanged -= RozkazDF_OnFiscalDocumentStatusChanged;
                    rozkazDF.OnFiscalDocumentNumberChanged -= RozkazDF_OnFiscalPrintNumberChanged;

                    rozkazDF.OnStatusParagonuChanged += RozkazDF_OnFiscalDocumentStatusChanged;
                    rozkazDF.OnFiscalDocumentNumberChanged += RozkazDF_OnFiscalPrintNumberChanged;

                    _logger.Info(message.Value.Object.ToString());

                    // The command is enqueued only when CzyJestIdentycznyParagon returns false.
                    // When it returns true, success stays false, and the attempt waits with the
                    // normal timeout for an outcome delivered through the callbacks.
                    if (!MagazynKolejkiRozkazow.Singleton.CzyJestIdentycznyParagon(rozkazDF))
                    {
                        // True means ExecuteCommand passed the command to the loop. False means it
                        // refused at the VAT-change cutoff or on shutdown, and nothing was
                        // enqueued.
                        success = await ExecuteCommand(rozkazDF);
                    }

                    // When nothing was enqueued and no callback has given an outcome, the attempt
                    // is marked failed so the wait below ends at once instead of running for 60
                    // seconds.
                    if (!success && !_isSuccess.HasValue)
                    {
                        _isSuccess = false;
                    }

                    // Both flags follow success. Once the command is enqueued, the wait has no
                    // timeout and ignores shutdown, so it ends only when the predicate holds. When
                    // it was not enqueued, the 60-second limit and shutdown cancellation apply.
                    WaitForFiscalCommand(startTime,
                                         () => _isSuccess == false || (_isSuccess == true && _fiscalDocumentNumber != 0 && _enumStatusParagonu == RabbitMQCommunication.DTOs.FiscalDocumentStatus.Printed),
                                         cancelOnShutdown: !success,
                                         useTimeout: !success);

                    Thread.Sleep(100);
                    if (_isSuccess.HasValue)
                    {
                        // All three must hold: a positive outcome, a non-zero number and the
                        // Printed status. Example: an outcome of true with the number still 0
                        // fails this test, which leads to the one-second pause and the next
                        // attempt.
                        if (_isSuccess.Value && _fiscalDocumentNumber != 0 && _enumStatusParagonu == RabbitMQCommunication.DTOs.FiscalDocumentStatus.Printed)
                        {
                            // Usun runs on the command before the success event is raised and
                            // before the confirmation is saved.
                            MagazynKolejkiRozkazow.Singleton.Usun(rozkazDF);
                            FiscalBiilStatusChanged(null, new FiscalPrinterStatusChangedEventArgs(rozkazDF.NumerRachunku,
                                                                                                    rozkazDF.NumerRachunku,
                                                                                                    this._enumStatusParagonu,
                                                                                                    _printIterator,
                                                                                                    false,
                                                                                                    true,
                                                                                                    false));

                            // The document is printed but the confirmation is not saved. The reply
                            // still carries the printer's number but sets the error flag, and
                            // since nothing is recorded, a repeated request is not answered from
                            // the store.
                            if (!SavePrintedDocument(RabbitMQCommunication.Common.RabbitMQCommandType.PrintFiscalResult, rozkazDF, rozkazDF.TransactionSystemFiscalDocumentNumber, _fiscalDocumentNumber.ToString()))
                            {
                                return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                                                                    _positionToken,
                                                                                                                    RabbitMQCommunication.Common.RabbitMQCommandType.PrintFiscalResult,
                                                                                                                    new FiscalPrinterResultDTO(rozkazDF.TransactionSystemFiscalDocumentNumber,
                                                                                                                                rozkazDF.FiscalDocumentId,
                                                                                                                                rozkazDF.TransactionId,
                                                                                                                                _fiscalDocumentNumber.ToString(),
                                                                                                                                true,
                                                                                                                                "Wydrukowano dokument, ale nie zapisano potwierdzenia w LiteDB")).Serialize();
                            }

                            // Success reply, with the printer's number as text in fourth position
                            // and the error flag false.
                            return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                       _positionToken,
                                                                       RabbitMQCommunication.Common.RabbitMQCommandType.PrintFiscalResult,
                                                                       new FiscalPrinterResultDTO(rozkazDF.TransactionSystemFiscalDocumentNumber,
                                                                                                  rozkazDF.FiscalDocumentId,
                                                                                                  rozkazDF.TransactionId,
                                                                                                  _fiscalDocumentNumber.ToString(),
                                                                                                  false,
                                                                                                  "Succes")).Serialize();
                        }
                        else
                        {
                            // One-second pause before the next attempt after a negative or
                            // incomplete outcome.
                            Thread.Sleep(1000);
                        }
                    }
                    else
                    {
                        // No outcome arrived at all: Usun runs on the command, and the next
                        // attempt follows without the pause.
                        MagazynKolejkiRozkazow.Singleton.Usun(rozkazDF);
                    }
                    _printIterator++;
                }

                // Reached only when both attempts failed. The final event carries an empty first
                // value, the attempt count and the failure flags.
                FiscalBiilStatusChanged(null, new FiscalPrinterStatusChangedEventArgs("",
                                                        rozkazDF.NumerRachunku,
                                                        this._enumStatusParagonu,
                                                        _repeatCount,
                                                        true,
                                                        false,
                                                        false));

                // A null or empty response becomes the fixed default text, so the reply always has
                // a message.
                _response = string.IsNullOrEmpty(_response) ? "Błąd ogólny" : _response;

                // The failure reply carries NumerRachunku in the position where the success reply
                // carries the printer's number.
                return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                                                    _positionToken,
                                                                                                    RabbitMQCommunication.Common.RabbitMQCommandType.PrintFiscalResult,
                                                                                                    new FiscalPrinterResultDTO(rozkazDF.TransactionSystemFiscalDocumentNumber,
                                                                                                                               rozkazDF.FiscalDocumentId,
                                                                                                                               rozkazDF.TransactionId,
                                                                                                                               rozkazDF.NumerRachunku,
                                                                                                                               true,
                                                                                                                               _response)).Serialize();
            }
            catch (Exception e)
            {
                // An exception from any attempt lands here. The reply uses the last response, or
                // the default text when that is empty.
                _logger.Error(e);

                _response = string.IsNullOrEmpty(_response) ? "Błąd ogólny" : _response;
                return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                                                _positionToken,
                                                                                                RabbitMQCommunication.Common.RabbitMQCommandType.PrintFiscalResult,
                                                                                                new FiscalPrinterResultDTO(rozkazDF.TransactionSystemFiscalDocumentNumber,
                                                                                                                            rozkazDF.FiscalDocumentId,
                                                                                                                            rozkazDF.TransactionId,
                                                                                                                            rozkazDF.NumerRachunku,
                                                                                                                            true,
                                                                                                                            _response)).Serialize();
            }
            finally
            {
                // Runs after every return in the try, including the two early returns that happen
                // before BeginFiscalReceiptPrint.
                EndFiscalReceiptPrint();
            }
        }

        /// <summary>
        /// Prints a receipt copy. It has no duplicate check, does not mark a receipt print as
        /// running and saves no confirmation. Each of up to two attempts enqueues the command and
        /// waits for an outcome or for the copy-printed flag, and success needs a positive outcome
        /// and the flag together.
        /// </summary>
        public async Task<byte[]> PrintFiscalCopyEvent(RabbitMQCommunication.Common.RabbitMQMessage<object> message, NLog.ILogger logger)
        {
            _logger = logger;
            _clientToken = message.Value.ClientToken;
            _positionToken = message.Value.PositionToken;
            RozkazDF rozkazDF = JsonConvert.DeserializeObject<RozkazDF>(message.Value.Object.ToString());

            try
            {
                _logger.Info(message.Value.Object.ToString());

                _printIterator = 0;
                for (; _printIterator < _repeatCount; _printIterator++)
                {
                    // The attempt-start event uses "0" as its first value and the
                    // FiscalDocumentCopyPrinting status.
                    FiscalBiilStatusChanged(null, new FiscalPrinterStatusChangedEventArgs("0",
                                                                                        rozkazDF.NumerRachunku,
                                                                                        RabbitMQCommunication.DTOs.FiscalDocumentStatus.FiscalDocumentCopyPrinting,
                                                                                        _printIterator));

                    _billnumber = rozkazDF.NumerRachunku;
                    _response = null;
                    _isSuccess = null;

                    var startTime = DateTime.Now;

                    _isFiscalDocumentCopyPrinted = false;
                    // Assignment, not +=, so whatever delegate the command held is replaced and
                    // repeated attempts leave a single handler. An event could not be assigned
                    // from outside its class, so OnStatusParagonuChanged is a delegate field or
                    // property.
                    rozkazDF.OnStatusParagonuChanged = this.RozkazDF_OnFiscalDocumentStatusChanged;
                    // The return value is ignored. If ExecuteCommand refuses at the VAT-change
                    // cutoff without setting an outcome, the wait below runs until its 60-second
                    // limit.
                    await ExecuteCommand(rozkazDF);


                    // Ends on any outcome or on the copy-printed flag, with the usual timeout and
                    // shutdown cancellation.
                    WaitForFiscalCommand(startTime, () => _isSuccess.HasValue || _isFiscalDocumentCopyPrinted);

                    // A negative outcome, or a positive one without the flag, moves straight to
                    // the next attempt with no pause. The flag alone, with no outcome, falls to
                    // the else branch.
                    if (_isSuccess.HasValue)
                    {
                        if (_isSuccess.Value && _isFiscalDocumentCopyPrinted)
                        {
                            FiscalBiilStatusChanged(null, new FiscalPrinterStatusChangedEventArgs(rozkazDF.NumerRachunku,
                                                                                                    rozkazDF.NumerRachunku,
                                                                                                    RabbitMQCommunication.DTOs.FiscalDocumentStatus.FiscalDocumentCopyPrinted,
                                                                                                    _printIterator,
                                                                                                    false,
                                                                                                    true,
                                                                                                    false));

                            return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                                                            _positionToken,
                                                                                                            RabbitMQCommunication.Common.RabbitMQCommandType.PrintFiscalDuplicateResult,
                                                                                                            new FiscalPrinterResultDTO(rozkazDF.TransactionSystemFiscalDocumentNumber,
                                                                                                                                       rozkazDF.FiscalDocumentId,
                                                                                                                                       rozkazDF.TransactionId,
                                                                                                                                       rozkazDF.NumerRachunku,
                                                                                                                                       false,
                                                                                                                                       "Succes")).Serialize();
                        }
                    }
                    else
                    {
                        // No outcome arrived: Usun runs on the command before the next attempt.
                        MagazynKolejkiRozkazow.Singleton.Usun(rozkazDF);
                    }
                }

                // Final failure event with FiscalDocumentCopyPrintedError, sent after both
                // attempts.
                FiscalBiilStatusChanged(null, new FiscalPrinterStatusChangedEventArgs("",
                                                        rozkazDF.NumerRachunku,
                                                        RabbitMQCommunication.DTOs.FiscalDocumentStatus.FiscalDocumentCopyPrintedError,
                                                        _repeatCount,
                                                        true,
                                                        false,
                                                        false));

                _response = string.IsNullOrEmpty(_response) ? "Błąd ogólny" : _response;

                return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                                                            _positionToken,
                                                                                                            RabbitMQCommunication.Common.RabbitMQCommandType.PrintFiscalDuplicateResult,
                                                                                                            new FiscalPrinterResultDTO(rozkazDF.TransactionSystemFiscalDocumentNumber,
                                                                                                                                       rozkazDF.FiscalDocumentId,
                                                                                                                                       rozkazDF.TransactionId,
                                                                                                                                       rozkazDF.NumerRachunku,
                                                                                                                                       true,
                                                                                                                                       _response)).Serialize();
            }
            catch (Exception e)
            {
                _logger.Error(e);
                // Unlike the other print handlers, this catch reply uses _response as it stands,
                // so its message can be null.
                return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                                                _positionToken,
                                                                                                RabbitMQCommunication.Common.RabbitMQCommandType.PrintFiscalDuplicateResult,
                                                                                                new FiscalPrinterResultDTO(rozkazDF.TransactionSystemFiscalDocumentNumber,
                                                                                                                            rozkazDF.FiscalDocumentId,
                                                                                                                            rozkazDF.TransactionId,
                                                                                                                            rozkazDF.NumerRachunku,
                                                                                                                            true,
                                                                                                                            _response)).Serialize();
            }
        }

        /// <summary>
        /// Prints the document whose number is in NumerFaktury. Both the duplicate key and the
        /// reply use PrintBillResult. A positive result is enough for success, and "NULL" is
        /// stored and sent in place of a printer number.
        /// </summary>
        public async Task<byte[]> PrintBill(RabbitMQCommunication.Common.RabbitMQMessage<object> message, NLog.ILogger logger)
        {
            _logger = logger;
            _clientToken = message.Value.ClientToken;
            _positionToken = message.Value.PositionToken;
            // Parsed outside the try, so a payload that fails to deserialize throws instead of
            // producing a reply.
            RozkazDF rozkazDF = JsonConvert.DeserializeObject<RozkazDF>(message.Value.Object.ToString());
            try
            {
                // Keyed with PrintBillResult, so a bill and an invoice with the same document
                // numbers never share a confirmation.
                var printedDocument = TryGetPrintedDocument(RabbitMQCommunication.Common.RabbitMQCommandType.PrintBillResult, rozkazDF);
                if (printedDocument != null)
                    return CreateAlreadyPrintedResponse(RabbitMQCommunication.Common.RabbitMQCommandType.PrintBillResult, rozkazDF, printedDocument);

                // Set from FiscalDocumentId. In this handler the field takes part in neither the
                // wait nor the reply.
                _fiscalDocumentNumber = rozkazDF.FiscalDocumentId;
                _printIterator = 0;
                for (; _printIterator < _repeatCount; _printIterator++)
                {
                    // The start event carries the status field as it stands. The field is set to
                    // FiscalBillSentToPrint only after this event, so the event reports the value
                    // from before.
                    FiscalBiilStatusChanged(null, new FiscalPrinterStatusChangedEventArgs(rozkazDF.NumerFaktury,
                                                                                rozkazDF.NumerFaktury,
                                                                                this._enumStatusParagonu,
                                                                                _printIterator));

                    _invoicePrintNumber = 0;
                    _billnumber = rozkazDF.NumerFaktury;

                    _response = null;
                    _isSuccess = null;

                    var startTime = System.DateTime.Now;
                    this._enumStatusParagonu = RabbitMQCommunication.DTOs.FiscalDocumentStatus.FiscalBillSentToPrint;

                    rozkazDF.OnStatusParagonuChanged += RozkazDF_OnFiscalDocumentStatusChanged;

                    _logger.Info(message.Value.Object.ToString());

                    // The return value is not checked, so a refusal without an outcome leaves the
                    // wait to run until its limit.
                    await ExecuteCommand(rozkazDF);

                    // The timer restarts after ExecuteCommand returns, so the 60 seconds count
                    // from the handover rather than from before the VAT lookups.
                    startTime = DateTime.Now;
                    // Any outcome ends the wait; bills do not need a reported number.
                    WaitForFiscalCommand(startTime, () => _isSuccess == false || _isSuccess == true);

                    Thread.Sleep(100);
                    if (_isSuccess.HasValue)
                    {
                        if (_isSuccess.Value)
                        {
                            FiscalBiilStatusChanged(null, new FiscalPrinterStatusChangedEventArgs(
                                "NULL",
                                rozkazDF.NumerFaktury,
                                this._enumStatusParagonu,
                                _printIterator,
                                false,
                                true,
                                false
                                ));

                            // The fifth argument is !_isSuccess.Value, which is false on this
                            // branch.
                            var result = new FiscalPrinterResultDTO(rozkazDF.NumerFaktury.ToString(), rozkazDF.FiscalDocumentId, rozkazDF.TransactionId, "NULL", !_isSuccess.Value, "Succes");
                            // Recorded with NumerFaktury as the source number and "NULL" as the
                            // fiscal number, the same values a later already-printed reply will
                            // send.
                            if (!SavePrintedDocument(RabbitMQCommunication.Common.RabbitMQCommandType.PrintBillResult, rozkazDF, rozkazDF.NumerFaktury, "NULL"))
                            {
                                // Printed but not recorded: the same reply with the error flag set
                                // and a fixed message in place of the success text.
                                result = new FiscalPrinterResultDTO(rozkazDF.NumerFaktury.ToString(), rozkazDF.FiscalDocumentId, rozkazDF.TransactionId, "NULL", true, "Wydrukowano dokument, ale nie zapisano potwierdzenia w LiteDB");
                            }

                            return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                       _positionToken,
                                                                       RabbitMQCommunication.Common.RabbitMQCommandType.PrintBillResult,
                                                                       result).Serialize();
                        }
                    }
                    else
                    {
                        // No outcome arrived: Usun runs on the command. A negative outcome skips
                        // this and goes straight to the next attempt.
                        MagazynKolejkiRozkazow.Singleton.Usun(rozkazDF);
                    }
                }

                // An attempt that ended with no outcome leaves null here. Setting it to false
                // makes !_isSuccess.Value below true, which sets the error flag.
                if (!_isSuccess.HasValue)
                {
                    _isSuccess = false;
                }

                FiscalBiilStatusChanged(null, new FiscalPrinterStatusChangedEventArgs("",
                                                        rozkazDF.NumerFaktury,
                                                        this._enumStatusParagonu,
                                                        _repeatCount,
                                                        true,
                                                        false,
                                                        false));

                _response = string.IsNullOrEmpty(_response) ? "Błąd ogólny" : _response;
                // Failure reply, with "NULL" as the printed number and the last response or the
                // default text.
                var result1 = new FiscalPrinterResultDTO(rozkazDF.NumerFaktury.ToString(), rozkazDF.FiscalDocumentId, rozkazDF.TransactionId, "NULL", !_isSuccess.Value, _response);
                return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                           _positionToken,
                                                                           RabbitMQCommunication.Common.RabbitMQCommandType.PrintBillResult,
                                                                           result1).Serialize();
            }
            catch (Exception e)
            {
                _logger.Error(e);
                _response = string.IsNullOrEmpty(_response) ? "Błąd ogólny" : _response;
                // _isSuccess != true gives an error flag of true for both null and false, so only
                // an outcome already recorded as positive before the exception yields false.
                var result = new FiscalPrinterResultDTO(rozkazDF.NumerFaktury.ToString(), rozkazDF.FiscalDocumentId, rozkazDF.TransactionId, "NULL", _isSuccess != true, _response);
                return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                           _positionToken,
                                                                           RabbitMQCommunication.Common.RabbitMQCommandType.PrintBillResult,
                                                                           result).Serialize();
            }
        }

        /// <summary>
        /// Prints the document whose number is in NumerFaktury. Both the duplicate key and the
        /// reply use PrintInvoiceResult. Success needs a positive result and a non-zero number from
        /// OnInvoicePrintNumberChanged, and that number is what gets stored and returned.
        /// </summary>
        public async Task<byte[]> PrintInvoice(RabbitMQCommunication.Common.RabbitMQMessage<object> message, NLog.ILogger logger)
        {
            _logger = logger;
            _clientToken = message.Value.ClientToken;
            _positionToken = message.Value.PositionToken;
            RozkazDF rozkazDF = JsonConvert.DeserializeObject<RozkazDF>(message.Value.Object.ToString());
            try
            {
                // Keyed with PrintInvoiceResult, separate from bill confirmations for the same
                // numbers.
                var printedDocument = TryGetPrintedDocument(RabbitMQCommunication.Common.RabbitMQCommandType.PrintInvoiceResult, rozkazDF);
                if (printedDocument != null)
                    return CreateAlreadyPrintedResponse(RabbitMQCommunication.Common.RabbitMQCommandType.PrintInvoiceResult, rozkazDF, printedDocument);

                _fiscalDocumentNumber = rozkazDF.FiscalDocumentId;
                _printIterator = 0;
                for (; _printIterator < _repeatCount; _printIterator++)
                {
                    FiscalBiilStatusChanged(null, new FiscalPrinterStatusChangedEventArgs(rozkazDF.NumerFaktury,
                                                                                rozkazDF.NumerFaktury,
                                                                                this._enumStatusParagonu,
                                                                                _printIterator));

                    _invoicePrintNumber = 0;
                    _billnumber = rozkazDF.NumerFaktury;

                    _response = null;
                    _isSuccess = null;

                    var startTime = System.DateTime.Now;
                    // Starting status for the attempt. The invoice wait below does not depend on
                    // the status.
                    this._enumStatusParagonu = RabbitMQCommunication.DTOs.FiscalDocumentStatus.FiscalInvoiceSentToPrint;

                    rozkazDF.OnStatusParagonuChanged += RozkazDF_OnFiscalDocumentStatusChanged;
                    // This handler writes the invoice number reported by the loop into
                    // _invoicePrintNumber, which the wait and the reply depend on.
                    rozkazDF.OnInvoicePrintNumberChanged += RozkazDF_OnInvoicePrintNumberChanged;

                    _logger.Info(message.Value.Object.ToString());

                    await ExecuteCommand(rozkazDF);

                    startTime = DateTime.Now;
                    // Ends on a negative outcome, or on a positive one once a non-zero number has
                    // arrived. A positive outcome with no number keeps waiting until the limit.
                    WaitForFiscalCommand(startTime, () => _isSuccess == false || (_isSuccess == true && _invoicePrintNumber != 0));

                    Thread.Sleep(100);
                    if (_isSuccess.HasValue)
                    {
                        // Example: outcome true with number 57 gives a success reply and a
                        // confirmation stored as "57". Outcome true with number 0 gives no
                        // success, and the next attempt follows at once.
                        if (_isSuccess.Value && _invoicePrintNumber != 0)
                        {
                            FiscalBiilStatusChanged(null, new FiscalPrinterStatusChangedEventArgs(
                                _invoicePrintNumber.ToString(),
                                rozkazDF.NumerFaktury,
                                this._enumStatusParagonu,
                                _printIterator,
                                false,
                                true,
                                false
                                ));

                            var result = new FiscalPrinterResultDTO(rozkazDF.NumerFaktury.ToString(), rozkazDF.FiscalDocumentId, rozkazDF.TransactionId, _invoicePrintNumber.ToString(), !_isSuccess.Value, "Succes");
                            // Stored with NumerFaktury as the source and the reported invoice
                            // number as the fiscal number.
                            if (!SavePrintedDocument(RabbitMQCommunication.Common.RabbitMQCommandType.PrintInvoiceResult, rozkazDF, rozkazDF.NumerFaktury, _invoicePrintNumber.ToString()))
                            {
                                result = new FiscalPrinterResultDTO(rozkazDF.NumerFaktury.ToString(), rozkazDF.FiscalDocumentId, rozkazDF.TransactionId, _invoicePrintNumber.ToString(), true, "Wydrukowano dokument, ale nie zapisano potwierdzenia w LiteDB");
                            }

                            return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                       _positionToken,
                                                                       RabbitMQCommunication.Common.RabbitMQCommandType.PrintInvoiceResult,
                                                                       result).Serialize();
                        }

                    }
                    else
                    {
                        MagazynKolejkiRozkazow.Singleton.Usun(rozkazDF);
                    }
                }

                if (!_isSuccess.HasValue)
                {
                    _isSuccess = false;
                }

                FiscalBiilStatusChanged(null, new FiscalPrinterStatusChangedEventArgs("",
                                                        rozkazDF.NumerFaktury,
                                                        this._enumStatusParagonu,
                                                        _repeatCount,
                                                        true,
                                                        false,
                                                        false));

                _response = string.IsNullOrEmpty(_response) ? "Błąd ogólny" : _response;
                // The failure reply carries _invoicePrintNumber, which is "0" when no number
                // arrived.
                var result1 = new FiscalPrinterResultDTO(rozkazDF.NumerFaktury.ToString(), rozkazDF.FiscalDocumentId, rozkazDF.TransactionId, _invoicePrintNumber.ToString(), !_isSuccess.Value, _response);
                return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                           _positionToken,
                                                                           RabbitMQCommunication.Common.RabbitMQCommandType.PrintInvoiceResult,
                                                                           result1).Serialize();
            }
            catch (Exception e)
            {
                _logger.Error(e);
                _response = string.IsNullOrEmpty(_response) ? "Błąd ogólny" : _response;
                // Same error-flag rule as the bill handler: only a positive outcome recorded
                // before the exception gives false.
                var result = new FiscalPrinterResultDTO(rozkazDF.NumerFaktury.ToString(), rozkazDF.FiscalDocumentId, rozkazDF.TransactionId, _invoicePrintNumber.ToString(), _isSuccess != true, _response);
                return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                           _positionToken,
                                                                           RabbitMQCommunication.Common.RabbitMQCommandType.PrintInvoiceResult,
                                                                           result).Serialize();
            }
        }

        /// <summary>
        /// Prints an invoice copy. It has no duplicate check and records nothing. It stops waiting
        /// on a result, a reported number, or any status change away from FiscalInvoiceSentToPrint,
        /// but only a positive _isSuccess counts as success.
        /// </summary>
        public async Task<byte[]> PrintInvoiceCopy(RabbitMQCommunication.Common.RabbitMQMessage<object> message, NLog.ILogger logger)
        {
            _logger = logger;
            _clientToken = message.Value.ClientToken;
            _positionToken = message.Value.PositionToken;
            RozkazDF rozkazDF = JsonConvert.DeserializeObject<RozkazDF>(message.Value.Object.ToString());
            try
            {
                _fiscalDocumentNumber = rozkazDF.FiscalDocumentId;
                _printIterator = 0;
                for (; _printIterator < _repeatCount; _printIterator++)
                {
                    // The start event uses NumerRachunku, while the success reply uses
                    // NumerFaktury.
                    FiscalBiilStatusChanged(null, new FiscalPrinterStatusChangedEventArgs(rozkazDF.NumerRachunku,
                                                                                rozkazDF.NumerRachunku,
                                                                                this._enumStatusParagonu,
                                                                                _printIterator));

                    _invoicePrintNumber = 0;
                    _billnumber = rozkazDF.NumerRachunku;

                    _response = null;
                    _isSuccess = null;

                    var startTime = System.DateTime.Now;
                    this._enumStatusParagonu = RabbitMQCommunication.DTOs.FiscalDocumentStatus.FiscalInvoiceSentToPrint;

                    rozkazDF.OnStatusParagonuChanged += RozkazDF_OnFiscalDocumentStatusChanged;
                    rozkazDF.OnInvoicePrintNumberChanged += RozkazDF_OnInvoicePrintNumberChanged;

                    _logger.Info(message.Value.Object.ToString());

                    // The return value is not checked here either.
                    await ExecuteCommand(rozkazDF);

                    // The status field was set to FiscalInvoiceSentToPrint just before enqueuing, so
                    // any status event from the loop ends the wait, even one that is not a final
                    // result.
                    WaitForFiscalCommand(startTime, () => _isSuccess.HasValue || _invoicePrintNumber != 0 || this._enumStatusParagonu != RabbitMQCommunication.DTOs.FiscalDocumentStatus.FiscalInvoiceSentToPrint);

                    // Unlike the bill and invoice handlers, the fields are read without a pause
                    // after the wait.
                    if (_isSuccess.HasValue)
                    {
                        // A positive outcome alone counts as success here. Neither a reported
                        // number nor a particular status is required.
                        if (_isSuccess.Value)
                        {
                            FiscalBiilStatusChanged(null, new FiscalPrinterStatusChangedEventArgs(
                            rozkazDF.NumerRachunku,
                                rozkazDF.NumerRachunku,
                            this._enumStatusParagonu,
                            _printIterator,
                                false,
                                true,
                                false
                                ));

                            // Success reply: NumerFaktury first, NumerWydrukuFaktury as the
                            // printed number, and the error flag false.
                            return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                       _positionToken,
                                                                       RabbitMQCommunication.Common.RabbitMQCommandType.PrintInvoiceDuplicateResult,
                                                                       new FiscalPrinterResultDTO(
                                                                                                   rozkazDF.NumerFaktury.ToString(),
                                                                                                   rozkazDF.FiscalDocumentId,
                                                                                                   rozkazDF.TransactionId,
                                                                                                   rozkazDF.NumerWydrukuFaktury.ToString(),
                                                                                                   !_isSuccess.Value,
                                                                                                   "Succes")).Serialize();
                        }

                    }
                    else
                    {
                        MagazynKolejkiRozkazow.Singleton.Usun(rozkazDF);
                    }
                }

                if (!_isSuccess.HasValue)
                {
                    _isSuccess = false;
                }

                FiscalBiilStatusChanged(null, new FiscalPrinterStatusChangedEventArgs("",
                                                        rozkazDF.NumerRachunku,
                                                        this._enumStatusParagonu,
                                                        _repeatCount,
                                                        true,
                                                        false,
                                                        false));

                _response = string.IsNullOrEmpty(_response) ? "Błąd ogólny" : _response;

                // Failure reply built from TransactionSystemFiscalDocumentNumber,
                // NumerWydrukuFaktury and TransactionId, with "0" as the printed number.
                return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                           _positionToken,
                                                                           RabbitMQCommunication.Common.RabbitMQCommandType.PrintInvoiceDuplicateResult,
                                                                           new FiscalPrinterResultDTO(
                                                                                                        rozkazDF.TransactionSystemFiscalDocumentNumber,
                                                                                                        rozkazDF.NumerWydrukuFaktury,
                                                                                                        rozkazDF.TransactionId,
                                                                                                        "0",
                                                                                                        !_isSuccess.Value,
                                                                                                        _response)).Serialize();
            }
            catch (Exception e)
            {
                _logger.Error(e);
                _response = string.IsNullOrEmpty(_response) ? "Błąd ogólny" : _response;
                return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                           _positionToken,
                                                                           RabbitMQCommunication.Common.RabbitMQCommandType.PrintInvoiceDuplicateResult,
                                                                           new FiscalPrinterResultDTO(
                                                                                                        rozkazDF.TransactionSystemFiscalDocumentNumber,
                                                                                                        rozkazDF.NumerWydrukuFaktury,
                                                                                                        rozkazDF.TransactionId,
                                                                                                        "0",
                                                                                                        _isSuccess != true,
                                                                                                        _response)).Serialize();
            }
        }

        /// <summary>
        /// Runs a daily report. message.Value.Object must already be a RozkazDF instance; unlike
        /// the other handlers it is cast, not deserialized from JSON. _isSuccess is reset first, so
        /// only this report's own result ends the wait.
        /// </summary>
        public async Task<byte[]> PrintFiscalReport(RabbitMQCommunication.Common.RabbitMQMessage<object> message, NLog.ILogger logger)
        {
            _logger = logger;
            // With an as-cast, a payload of any other type gives null rather than an exception at
            // this point.
            RozkazDF rozkazDF = message.Value.Object as RozkazDF;
            _clientToken = message.Value.ClientToken;
            _positionToken = message.Value.PositionToken;
            try
            {
                _response = null;
                _isSuccess = null;
                // Not checked: a refusal that sets no outcome leaves the wait to run until its
                // 60-second limit.
                await ExecuteCommand(rozkazDF);

                // The timer starts after the handover, so time spent in ExecuteCommand does not
                // count against the limit.
                var startTime = System.DateTime.Now;
                WaitForFiscalCommand(startTime, () => _isSuccess.HasValue);
                if (!_isSuccess.HasValue)
                {
                    _isSuccess = false;
                }

                // The reply reuses the incoming CommandType. The error flag is !_isSuccess.Value,
                // and the response text can be null because no default is applied.
                return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                           _positionToken,
                                                                           message.Value.CommandType,
                                                                           new FiscalPrinterResultDTO(
                                                                               rozkazDF.TransactionSystemFiscalDocumentNumber,
                                                                               rozkazDF.NumerWydrukuFaktury,
                                                                               rozkazDF.TransactionId,
                                                                               "0",
                                                                               !_isSuccess.Value,
                                                                               this._response)).Serialize();
            }
            catch (Exception e)
            {
                _logger.Error(e);
                var result = new FiscalPrinterResultDTO(rozkazDF.TransactionSystemFiscalDocumentNumber, rozkazDF.NumerWydrukuFaktury, rozkazDF.TransactionId, "0", true, this._response);

                return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                           _positionToken,
                                                                           message.Value.CommandType,
                                                                           result).Serialize();
            }
            finally
            {
                // Runs after either return. The success text is shown only for a positive outcome;
                // a negative or missing outcome, including after an exception, shows the other
                // text.
                if (_isSuccess == true)
                {
                    await _statusBarService.ShowMessageOnStatusBar(_customStringLocalizer.GetString(Translations.ZrzuconoPrzychodDnia), true);
                }
                else
                {
                    await _statusBarService.ShowMessageOnStatusBar(_customStringLocalizer.GetString(Translations.PrzychodniePowinnyBycWydrukowane), false);
                }
            }
        }

        /// <summary>
        /// Sets the printer clock. _isSuccess is reset first and the wait ends on the clock
        /// command's own result; no status event comes for this command.
        /// </summary>
        public async Task<byte[]> SetFiscalPrinterHoursEvent(RabbitMQCommunication.Common.RabbitMQMessage<object> message, NLog.ILogger logger)
        {
            _logger = logger;
            // Parsed before the try, so a parse failure throws out of the method with no reply.
            RozkazDF rozkazDF = JsonConvert.DeserializeObject<RozkazDF>(message.Value.Object.ToString());
            _clientToken = message.Value.ClientToken;
            _positionToken = message.Value.PositionToken;
            try
            {
                _response = null;
                _isSuccess = null;
                await ExecuteCommand(rozkazDF);

                var startTime = System.DateTime.Now;
                // Any outcome ends the wait; the usual timeout and shutdown cancellation apply.
                WaitForFiscalCommand(startTime, () => _isSuccess.HasValue);

                if (!_isSuccess.HasValue)
                {
                    _isSuccess = false;
                }

                // The reply reuses the incoming CommandType, with "0" as the printed number and no
                // default message.
                return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                           _positionToken,
                                                                           message.Value.CommandType,
                                                                           new FiscalPrinterResultDTO(
                                                                               rozkazDF.TransactionSystemFiscalDocumentNumber,
                                                                               rozkazDF.NumerWydrukuFaktury,
                                                                               rozkazDF.TransactionId,
                                                                               "0",
                                                                               !_isSuccess.Value,
                                                                               this._response)).Serialize();
            }
            catch (Exception e)
            {
                _logger.Error(e);
                // The catch reply always sets the error flag, whatever the outcome field holds.
                var result = new FiscalPrinterResultDTO(rozkazDF.TransactionSystemFiscalDocumentNumber, rozkazDF.NumerWydrukuFaktury, rozkazDF.TransactionId, "0", true, this._response);

                return new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(_clientToken,
                                                                           _positionToken,
                                                                           message.Value.CommandType,
                                                                           result).Serialize();
            }
        }

        public async Task<byte[]> OpenMoneyBoxEvent(RabbitMQCommunication.Common.RabbitMQMessage<object> message, NLog.ILogger logger)
        {
            _logger = logger;
            // With an as-cast, a payload of another type gives null.
            OpenMoneyBoxCommand openMoneyBoxCommand = message.Value.Object as OpenMoneyBoxCommand;
            _clientToken = message.Value.ClientToken;
            _positionToken = message.Value.PositionToken;
            try
            {
                _response = null;
                _isSuccess = null;
                // ExecuteCommand takes a RozkazDF, so OpenMoneyBoxCommand converts to it.
                await ExecuteCommand(openMoneyBoxCommand);

                var startTime = System.DateTime.Now;
                WaitForFiscalCommand(startTime, () => _isSuccess.HasValue);

                if (!_isSuccess.HasValue)
                {
                    _isSuccess = false;
                }

                // ResultDTO receives the outcome itself, whereas the FiscalPrinterResultDTO
                // replies carry its negation as an error flag. The transaction id is sent as text.
                var result = new ResultDTO(openMoneyBoxCommand.CommandId,
                                                    _isSuccess,
                                                    transactionId: openMoneyBoxCommand.TransactionId.ToString(),
                                                    errorMessag: this._response);

                return new RabbitMQCommunication.Common.RabbitMQMessage<ResultDTO>(_clientToken,
                                                                           _positionToken,
                                                                           RabbitMQCommunication.Common.RabbitMQCommandType.OpenMoneyBoxResponse,
                                                                           result).Serialize();
            }
            catch (Exception e)
            {
                _logger.Error(e);

                // The catch reply reports false regardless of the outcome field.
                var result = new ResultDTO(openMoneyBoxCommand.CommandId,
                                                    false,
                                                    transactionId: openMoneyBoxCommand.TransactionId.ToString(),
                                                    errorMessag: this._response);

                return new RabbitMQCommunication.Common.RabbitMQMessage<ResultDTO>(_clientToken,
                                                                           _positionToken,
                                                                           RabbitMQCommunication.Common.RabbitMQCommandType.OpenMoneyBoxResponse,
                                                                           result).Serialize();
            }
            finally
            {
                // Runs on both paths. The status-bar message depends only on whether the outcome
                // is true.
                if (_isSuccess == true)
                {
                    await _statusBarService.ShowMessageOnStatusBar(_customStringLocalizer.GetString(Translations.SkarbonkaOtwarta), true);
                }
                else
                {
                    await _statusBarService.ShowMessageOnStatusBar(_customStringLocalizer.GetString(Translations.NieMoznaOtworzycSkarbonki), false);
                }
            }
        }

        /// <summary>
        /// Synchronous: nothing is sent to the loop and nothing is awaited, so the reply is wrapped
        /// in Task.FromResult. Parsing happens inside the try, so a bad payload still gets an error
        /// reply.
        /// </summary>
        public Task<byte[]> DeleteTransactionByDocument(RabbitMQCommunication.Common.RabbitMQMessage<object> message, NLog.ILogger logger)
        {
            _logger = logger;
            _clientToken = message.Value.ClientToken;
            _positionToken = message.Value.PositionToken;

            try
            {
                CancelFiscalPrintCommand command = JsonConvert.DeserializeObject<CancelFiscalPrintCommand>(message.Value.Object.ToString());

                _logger.Info($"DeleteTransactionByDocument: removing fiscal print command for FiscalDocumentId={command.FiscalDocumentId}");

                // UsunPoFiscalDocumentId is called with the document id. The printed-document
                // store is not touched, so recorded confirmations stay.
                MagazynKolejkiRozkazow.Singleton.UsunPoFiscalDocumentId(command.FiscalDocumentId);

                // Success reply with the id as text and as number, transaction 0, an empty printed
                // number and the error flag false.
                var cancelResult = new FiscalPrinterResultDTO(command.FiscalDocumentId.ToString(),
                                                              command.FiscalDocumentId,
                                                              0,
                                                              string.Empty,
                                                              false,
                                                              "Success");

                var result = new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(
                                                               _clientToken,
                                                               _positionToken,
                                                               RabbitMQCommunication.Common.RabbitMQCommandType.CancelFiscalPrintResult,
                                                               cancelResult);

                return Task.FromResult(result.Serialize());
            }
            catch (Exception e)
            {
                _logger.Error(e);
                // Error reply with zero ids, the error flag set and the exception message as text.
                var cancelResult = new FiscalPrinterResultDTO(string.Empty,
                                                              0,
                                                              0,
                                                              string.Empty,
                                                              true,
                                                              e.Message);

                var result = new RabbitMQCommunication.Common.RabbitMQMessage<FiscalPrinterResultDTO>(
                                                               _clientToken,
                                                               _positionToken,
                                                               RabbitMQCommunication.Common.RabbitMQCommandType.CancelFiscalPrintResult,
                                                               cancelResult);

                return Task.FromResult(result.Serialize());
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The number is stored outside the try, so a logging failure cannot lose it. The logger
        /// name is built from the sender text and the number, so each distinct number gets its own
        /// logger name.
        /// </summary>
        public void RozkazDF_OnFiscalPrintNumberChanged(object sender, int e)
        {
            this._fiscalDocumentNumber = e;
            try
            {
                LogManager.GetLogger("FiscalPrinterLog : " + sender?.ToString() + " fiscal document number : " + e.ToString()).Info("Wydrukuj Podsumowanie Paragonu Wywolano, Fiscal documnet number : " + e.ToString());
            }
            catch (Exception e1)
            {
                _logger.Error(e1);
            }
        }

        public void RozkazDF_OnInvoicePrintNumberChanged(object sender, int e)
        {
            // Stored before logging for the same reason. PrintInvoice's wait and reply read this
            // value.
            this._invoicePrintNumber = e;
            try
            {
                LogManager.GetLogger("FiscalPrinterLog : " + sender?.ToString() + " invoice document number : " + e.ToString()).Info("Wydrukuj Podsumowanie faktury Wywolano, invoice documnet number : " + e.ToString());
            }
            catch (Exception e1)
            {
                _logger.Error(e1);
            }
        }

        /// <summary>
        /// Negative outcome with the reported message. It ends every wait predicate that accepts
        /// _isSuccess == false.
        /// </summary>
        public void GlownaPetla__onFiscalBillPrintError(object sender, FiscalPrinterLoop.OnFiscalBillPrintErrorEventArgs e)
        {
            _isSuccess = false;
            _response = e.Message;
            _fiscalPrinterLogger.Info("FiscalBillPrintError : " + this._response);
        }

        /// <summary>
        /// The text arrives as the sender. The cast throws InvalidCastException for a sender that
        /// is not a string, while null passes through. Only _response changes, so a message alone
        /// never ends a wait.
        /// </summary>
        public void GlownaPetla__onKomunikatOdDrukarki1(object sender, EventArgs e)
        {
            this._response = (String)sender;
            _fiscalPrinterLogger.Info("Kommunikat drukarki : " + this._response);
        }

        /// <summary>
        /// Negative outcome. The text e is only logged and not stored in _response, so the reply
        /// shows earlier text or the default.
        /// </summary>
        public void GlownaPetla__onBladOgolnyZGlownejPetli(object sender, String e)
        {
            this._isSuccess = false;
            _fiscalPrinterLogger.Info("Wystąpił bląd ogólny z głownej pętli : " + e);
        }

        /// <summary>
        /// Logging only; no shared field changes.
        /// </summary>
        public void GlownaPetla__logInfo(object sender, String e)
        {
            _fiscalPrinterLogger.Info("Infomation logged : " + e);
        }

        public void RozkazDF_OnFiscalDocumentStatusChanged(object sender, CommonDeviceCommunication.DrukarkaFiskalna.EnumStatusParagonu e)
        {
            // The cast maps by numeric value between the two enums, so their underlying values
            // must stay aligned.
            this._enumStatusParagonu = (RabbitMQCommunication.DTOs.FiscalDocumentStatus)e;
            _fiscalPrinterLogger.Info("On Fiscal Document Status Changed : " + e.ToString());
            // Printed is not forwarded here, because the handlers raise their own success event
            // once they have confirmed the print.
            if (this._enumStatusParagonu != RabbitMQCommunication.DTOs.FiscalDocumentStatus.Printed)
            {
                FiscalBiilStatusChanged?.Invoke(null, new FiscalPrinterStatusChangedEventArgs("",
                                                        _billnumber,
                                                        (RabbitMQCommunication.DTOs.FiscalDocumentStatus)e,
                                                        _printIterator));
            }
        }

        /// <summary>
        /// Setting null makes the next report from the loop raise FiscalPrinterStatusChanged
        /// whatever its value.
        /// </summary>
        public void SetFiscalPrinterActive(bool? status)
        {
            this._isFiscalPrinterActive = status;
        }

        /// <summary>
        /// Example: unknown then true raises the event, true then true raises nothing, and true
        /// then false raises it again. The status bar is updated on every report, whether or not
        /// the state changed.
        /// </summary>
        public void GlownaPetla__onFiscalPrinterStatusChanged(object sender, bool isFiscalPrinterActive)
        {
            if (!_isFiscalPrinterActive.HasValue)
            {
                _isFiscalPrinterActive = isFiscalPrinterActive;
                FiscalPrinterStatusChanged?.Invoke(sender, _isFiscalPrinterActive.Value);
                _fiscalPrinterLogger.Info("On Fiscal Document Status Changed : " + _isFiscalPrinterActive.Value);
            }
            else
            {
                if (_isFiscalPrinterActive != isFiscalPrinterActive)
                {
                    _isFiscalPrinterActive = isFiscalPrinterActive;
                    FiscalPrinterStatusChanged?.Invoke(sender, _isFiscalPrinterActive.Value);
                    _fiscalPrinterLogger.Info("On Fiscal Document Status Changed : " + _isFiscalPrinterActive.Value);
                }
            }
            _statusBarService.SetFiscalPrinterStatus(this, _isFiscalPrinterActive);
        }

        /// <summary>
        /// Sets the flag and raises a FiscalDocumentCopyPrinted event with the success flags for
        /// any value, false included.
        /// </summary>
        public void GlownaPetla__onFiscalDocumentCopyPrinted(object sender, bool value)
        {
            _isFiscalDocumentCopyPrinted = value;
                FiscalBiilStatusChanged?.Invoke(null, new FiscalPrinterStatusChangedEventArgs("",
                                                                                    _billnumber,
                                                                                    RabbitMQCommunication.DTOs.FiscalDocumentStatus.FiscalDocumentCopyPrinted,
                                                                                    _printIterator,
                                                                                    false,
                                                                                    true,
                                                                                    false));
            _fiscalPrinterLogger.Info("Wydrukowano kopije paragonu");
        }

        public void GlownaPetla__OnCommandCompletion(object sender, FiscalPrinterLoop.OnCommandCompletionEventArgs value)
        {
            // For FiscalReceipt, the outcome is taken only when _fiscalDocumentNumber equals the
            // completed command's NumerWydrukuFiskalnego. Example: with 123 reported, a completion
            // carrying 123 sets the outcome, while one carrying 124 is ignored and the wait goes
            // on. Every other type, with FiscalDocumentCopy listed explicitly, sets the outcome
            // unconditionally.
            switch (value.RozkazDF.Rozkaz)
            {
                case (EnumRodzajOperacji.FiscalReceipt):
                    if (this._fiscalDocumentNumber == value.RozkazDF.NumerWydrukuFiskalnego)
                    {
                        _isSuccess = value.IsSuccess;
                    }
                    break;
                case (EnumRodzajOperacji.FiscalDocumentCopy):
                default:
                    _isSuccess = value.IsSuccess;
                    break;
            }
        }

        /// <summary>
        /// Returns true once the command has been passed to the loop, not once it has printed. It
        /// returns false at the VAT-change cutoff and on shutdown.
        /// </summary>
        private async Task<bool> ExecuteCommand(RozkazDF rozkazDF)
        {
            if (await _vatRatesService.IsVatRatesWillBeChangedTomorow())
            {
                // Refuses during the last minute before midnight when rates change tomorrow.
                // Example: 23:59:30 plus one minute is 00:00:30 on the next date, so it refuses;
                // 23:58:30 plus one minute stays on the same date, so it proceeds. This path sets
                // neither _isSuccess nor _response.
                if (DateTime.Now.AddMinutes(1).Date >= DateTime.Now.Date.AddDays(1))
                {
                    return false;
                }
            }

            // Select() with no filter returns every row of the "VAT" table.
            DataRow[] tables = (await _vatRatesService.GetVatRates()).Tables["VAT"].Select();

            // Checked after the awaits, so a shutdown requested during the rate lookups still
            // stops the command, with the outcome marked negative and the shutdown text as the
            // response.
            if (ApplicationShutdown.IsShutdownRequested)
            {
                _isSuccess = false;
                _response = _shutdownResponse;
                return false;
            }

            // The rates are passed to the loop before each command, so every command goes out with
            // the table as just read.
            FiscalPrinterLoop.Instance.WczytajStawkiVAT(tables);
            rozkazDF.CzyUsunacRozkazZKolejki = true;
            // The command is enqueued only after CzyUsunacRozkazZKolejki has been set to true.
            FiscalPrinterLoop.Instance.WrzucRozkaz(rozkazDF);
            return true;
        }

        #endregion
    }
}
