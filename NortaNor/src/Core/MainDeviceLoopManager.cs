/*
 * Starts, stops and restarts the position's device loops from the starter configuration. All three
 * public methods hold one lock. The fiscal printer loop gets a printer chosen from the configured
 * type string. Its seven events are wired to FiscalPrint handlers after it starts and detached
 * before it stops. The card reader loop is started from its connection string alone.
 */
using ApplicationCommon.StarterConfiguration;
using CommonDeviceCommunication.CardReader;
using CommonDeviceCommunication.DrukarkaFiskalna;
using NortaNor.Core.Configuration;
using NortaNor.Core.FiscalPrinter;

namespace NortaNor.Core
{
    /// <summary>
    /// Starts the device loops of the position from its starter configuration: the fiscal printer
    /// loop with the printer it names, its events going to FiscalPrint, and the card reader loop.
    /// </summary>
    public class MainDeviceLoopManager
    {
        /// <summary>
        /// Matched exactly against PrinterType. Any other value, or missing settings, leaves the
        /// position without a printer loop.
        /// </summary>
        private const string NovitusHDePrinterType = "NovitusHDe";
        private const string VirtualPrinterType = "Virtual";

        private readonly StarterConfigurationService _starterConfigurationService;
        private readonly FiscalPrint _fiscalPrint;
        private readonly NLog.ILogger _logger;
        /// <summary>
        /// Keeps Start, Stop and RestartMainFiscalLoop from interleaving, so a restart cannot run
        /// in the middle of a stop and leave a loop half wired.
        /// </summary>
        private readonly object _loopsLock = new();

        public MainDeviceLoopManager(StarterConfigurationService starterConfigurationService, FiscalPrint fiscalPrint, NLog.ILogger logger)
        {
            _starterConfigurationService = starterConfigurationService ?? throw new ArgumentNullException(nameof(starterConfigurationService));
            _fiscalPrint = fiscalPrint ?? throw new ArgumentNullException(nameof(fiscalPrint));
            _logger = logger;
        }

        public void Start()
        {
            lock (_loopsLock)
            {
                // When this is null, neither loop is touched. Loops that are already running keep
                // going as they were.
                var starterConfiguration = _starterConfigurationService.GetStarterConfiguration();
                if (starterConfiguration == null)
                {
                    _logger.Warn("Brak konfiguracji stanowiska, urządzenia nie zostały uruchomione");
                    return;
                }

                StartFiscalPrinterLoop(starterConfiguration.FiscalPrinterConnectionsSettings);
                StartCardReaderLoop(starterConfiguration.CardReaderSettings);
            }
        }

        public void RestartMainFiscalLoop()
        {
            lock (_loopsLock)
            {
                StopFiscalPrinterLoop();
                // If the configuration is gone by now, null settings reach StartFiscalPrinterLoop.
                // The old loop is then stopped and nothing replaces it.
                StartFiscalPrinterLoop(_starterConfigurationService.GetStarterConfiguration()?.FiscalPrinterConnectionsSettings);
            }
        }

        public void Stop()
        {
            lock (_loopsLock)
            {
                StopFiscalPrinterLoop();
                CardReaderLoop.Instance?.Stop();
            }
        }

        private void StartFiscalPrinterLoop(FiscalPrinterConnectionsSettings settings)
        {
            // Null settings fall through to the discard arm. For example, "Virtual" gives
            // DFVirtualFiscalPrinter and "Novitus" gives null.
            DF drukarka = settings?.PrinterType switch
            {
                NovitusHDePrinterType => new DrukarkaNovitusHDe(),
                VirtualPrinterType => new DFVirtualFiscalPrinter(),
                _ => null
            };
            if (drukarka == null)
            {
                _logger.Info("Stanowisko nie ma skonfigurowanej drukarki fiskalnej");
                return;
            }

            // The printer's connection is set before FiscalPrinterLoop.Start. That method also
            // stops any previous loop and makes the new one Instance, which StopFiscalPrinterLoop
            // later reads.
            drukarka.UstawKomunikacje(settings.ConnectionParameters, settings.ExemptVatRateNumber);
            var loop = FiscalPrinterLoop.Start(drukarka);
            // The handlers are attached after the thread is already running. A command picked up
            // before this point completes without notifying FiscalPrint.
            loop._OnCommandCompletion += _fiscalPrint.GlownaPetla__OnCommandCompletion;
            loop._onFiscalBillPrintError += _fiscalPrint.GlownaPetla__onFiscalBillPrintError;
            loop._onKomunikatOdDrukarki1 += _fiscalPrint.GlownaPetla__onKomunikatOdDrukarki1;
            loop._onBladOgolnyZGlownejPetli += _fiscalPrint.GlownaPetla__onBladOgolnyZGlownejPetli;
            loop._logInfo += _fiscalPrint.GlownaPetla__logInfo;
            loop._onFiscalPrinterStatusChanged += _fiscalPrint.GlownaPetla__onFiscalPrinterStatusChanged;
            loop._onFiscalDocumentCopyPrinted += _fiscalPrint.GlownaPetla__onFiscalDocumentCopyPrinted;
            _logger.Info($"Uruchomiono pętlę drukarki fiskalnej {settings.PrinterType} ({settings.ConnectionParameters})");
        }

        private void StopFiscalPrinterLoop()
        {
            var loop = FiscalPrinterLoop.Instance;
            if (loop == null)
                return;

            // The handlers are detached before Stop waits for the thread. A command that finishes
            // during that wait is therefore not reported to FiscalPrint.
            loop._OnCommandCompletion -= _fiscalPrint.GlownaPetla__OnCommandCompletion;
            loop._onFiscalBillPrintError -= _fiscalPrint.GlownaPetla__onFiscalBillPrintError;
            loop._onKomunikatOdDrukarki1 -= _fiscalPrint.GlownaPetla__onKomunikatOdDrukarki1;
            loop._onBladOgolnyZGlownejPetli -= _fiscalPrint.GlownaPetla__onBladOgolnyZGlownejPetli;
            loop._logInfo -= _fiscalPrint.GlownaPetla__logInfo;
            loop._onFiscalPrinterStatusChanged -= _fiscalPrint.GlownaPetla__onFiscalPrinterStatusChanged;
            loop._onFiscalDocumentCopyPrinted -= _fiscalPrint.GlownaPetla__onFiscalDocumentCopyPrinted;
            loop.Stop();
        }

        private void StartCardReaderLoop(CardReaderSettings settings)
        {
            // The old reader loop is stopped before the settings are checked. A reader removed
            // from the configuration therefore stops running instead of staying on.
            CardReaderLoop.Instance?.Stop();
            if (string.IsNullOrEmpty(settings?.ConnectionParameters))
            {
                _logger.Info("Stanowisko nie ma skonfigurowanego czytnika kart");
                return;
            }

            CardReaderLoop.Start(settings.ConnectionParameters);
            _logger.Info($"Uruchomiono pętlę czytnika kart ({settings.ConnectionParameters})");
        }
    }
}
