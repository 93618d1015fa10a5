/*
 * The main page wires its status bar to the status bar service and the fiscal printer's bill
 * events, and attaches the web view tab service before opening the portal tab. When startDevices
 * is set, it starts the device loops and then the RabbitMQ consumer without blocking construction.
 * Service events may arrive on other threads, so every label update is dispatched to the UI
 * thread. A dispatcher timer, created in the constructor but run only while the page is visible,
 * repeats the translation synchronization. The status bar's menu clicks delegate to
 * ContextMenuService.
 */
using ApplicationCommon.InternalApi.Gateway;
using ApplicationCommon.InternalApi.HotelOnline;
using ApplicationCommon.Localization;
using CommunityToolkit.Maui.Storage;
using Microsoft.Extensions.Configuration;
using NLog;
using NortaNor.Core;
using NortaNor.Core.Configuration;
using NortaNor.Core.ContextMenu;
using NortaNor.Core.FiscalPrinter;
using NortaNor.Core.Printer;
using NortaNor.Core.RabbitMQ;
using NortaNor.Core.StatusBar;
using NortaNor.Core.Terminal;
using NortaNor.Core.WebViewTab;

namespace NortaNor
{
    /// <summary>
    /// The main page: the portal in web view tabs above a status bar that shows the fiscal
    /// printer's state, the latest message and the status bar's menu actions.
    /// </summary>
    public partial class MainPage
    {
        private readonly RabbitMQService _rabbitMQService;
        private readonly MainDeviceLoopManager _mainDeviceLoopManager;
        private readonly ILogger _logger;
        private readonly ICustomStringLocalizer _customStringLocalizer;
        private readonly StatusBarService _statusBarService;
        private readonly ContextMenuService _contextMenuService;
        private readonly WebViewTabService _webViewTabService;
        private readonly ISynchronizationService _synchronizationService;
        /// <summary>
        /// Created in the constructor; only OnAppearing starts it and OnDisappearing stops it.
        /// </summary>
        private readonly IDispatcherTimer _synchronizationTimer;

        public MainPage(IConfiguration configuration, RabbitMQService rabbitMQService, MainDeviceLoopManager mainDeviceLoopManager, FiscalPrint fiscalPrint,
            ILogger logger, IFileSaver fileSaver, ICustomStringLocalizer customStringLocalizer, ITranslationScopedService translationScopedService,
            ISynchronizationService synchronizationService, StarterConfigurationService starterConfigurationService, GatewayInternalApiClient gatewayInternalApiClient,
            GatewayInternalApiSettigns gatewayInternalApiSettigns, HotelOnlineInternalApiClient hotelOnlineInternalApiClient, HotelOnlineInternalApiSettings hotelOnlineInternalApiSettings,
            PdfPrinterService pdfPrinterService, TerminalService terminalService, DeviceConfigurationUpdateService deviceConfigurationUpdateService,
            StatusBarService statusBarService, ContextMenuService contextMenuService, WebViewTabService webViewTabService, bool startDevices)
        {
            _rabbitMQService = rabbitMQService;
            _mainDeviceLoopManager = mainDeviceLoopManager;
            _logger = logger;
            _customStringLocalizer = customStringLocalizer;
            _statusBarService = statusBarService;
            _contextMenuService = contextMenuService;
            _webViewTabService = webViewTabService;
            _synchronizationService = synchronizationService;

            // Must run first, because the following lines use named elements such as
            // TestErrorButton, the status labels and the tab areas.
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            TestErrorButton.IsVisible = VirtualEnvironmentVariables.IsDevelopment;

            fiscalPrint.FiscalBiilStatusChanged += OnFiscalBillStatusChanged;
            _statusBarService.StatusMessageChanged += OnStatusMessageChanged;
            _statusBarService.FiscalPrinterStatusChanged += OnFiscalPrinterStatusChanged;
            // Subscribing comes before reading the current state, so a change reported in between
            // still reaches the label.
            ShowFiscalPrinterStatus(_statusBarService.FiscalPrinterActive);

            // Must precede OpenTab, which adds the tab's header and web view to these two layouts.
            _webViewTabService.Attach(WebViewTabsStrip, WebViewsArea);
            if (!string.IsNullOrEmpty(MauiProgram.HotelOnlineUrl))
            {
                // When no portal address is configured, the page opens with no tab.
                _webViewTabService.OpenTab(new Uri(MauiProgram.HotelOnlineUrl));
            }

            if (startDevices)
            {
                // Not awaited, so construction finishes while the devices and queue start in the
                // background.
                StartDevicesAndQueue();
            }

            _synchronizationTimer = Dispatcher.CreateTimer();
            _synchronizationTimer.Interval = TimeSpan.FromMinutes(1);
            _synchronizationTimer.Tick += (sender, e) => SynchronizeTranslations();
        }

        /// <summary>
        /// While the page is shown it asks for a translation synchronization, at once and then every
        /// minute; the service itself starts a download at most once in 20 minutes.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // An immediate request, so the first synchronization does not wait a full timer
            // interval.
            SynchronizeTranslations();
            _synchronizationTimer.Start();
        }

        protected override void OnDisappearing()
        {
            _synchronizationTimer.Stop();
            base.OnDisappearing();
        }

        /// <summary>
        /// Nothing awaits an async void method, so its exceptions must be caught and logged here.
        /// </summary>
        private async void SynchronizeTranslations()
        {
            try
            {
                await _synchronizationService.Synchronize();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// The device loops may fetch the starter configuration first, so they start off the UI
        /// thread; the queue is consumed once they run.
        /// </summary>
        private async void StartDevicesAndQueue()
        {
            try
            {
                await Task.Run(_mainDeviceLoopManager.Start);
                // RabbitMQService.Start logs its own failures, so this catch mostly receives
                // failures from starting the device loops.
                await _rabbitMQService.Start();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private void OnFiscalBillStatusChanged(object sender, FiscalPrinterStatusChangedEventArgs e)
        {
            // The document status's enum name is the localization key.
            var status = _customStringLocalizer[e.FiscalDocumentStatus.ToString()].Value;
            // Trim drops the trailing space when there is no bill number. An error gives false
            // (red) even if success is also set, success alone gives true (green), and neither
            // gives null (gray).
            _ = _statusBarService.ShowMessageOnStatusBar($"{status} {e.BillNumber}".Trim(), e.IsError ? false : e.IsSucces ? true : null);
        }

        // The status bar service raises its events on the device loop's or the queue's thread.
        private void OnStatusMessageChanged(object sender, StatusBarRecord record)
        {
            Dispatcher.Dispatch(() =>
            {
                StatusMessageLabel.Text = record.Text;
                StatusMessageLabel.TextColor = record.Light;
            });
        }

        private void OnFiscalPrinterStatusChanged(object sender, bool? isActive)
        {
            Dispatcher.Dispatch(() => ShowFiscalPrinterStatus(isActive));
        }

        private void ShowFiscalPrinterStatus(bool? isActive)
        {
            // null shows a dash in gray, true shows "włączona" in green and false shows
            // "wyłączona" in red.
            FiscalPrinterStatusLabel.Text = "Drukarka fiskalna: " + (isActive == null ? "-" : isActive.Value ? "włączona" : "wyłączona");
            FiscalPrinterStatusLabel.TextColor = isActive == null ? Colors.Gray : isActive.Value ? Colors.Green : Colors.Red;
        }

        private void OnRestartFiscalPrinterClicked(object sender, EventArgs e)
        {
            _contextMenuService.RestartFiscalPrinterLoopContextAction(e);
        }

        private void OnStatusHistoryClicked(object sender, EventArgs e)
        {
            // Reads the old visibility. Hiding clears the content, while showing builds fresh
            // history content from the service before the flag is flipped.
            StatusHistoryView.Content = StatusHistoryView.IsVisible ? null : _contextMenuService.StatusBarExpandClickedContextAction();
            StatusHistoryView.IsVisible = !StatusHistoryView.IsVisible;
        }

        private async void OnThemeClicked(object sender, EventArgs e)
        {
            // With no committed choice, the toggle starts from the system theme. For example, null
            // with a dark system theme gives !true, which is false, so light.
            _committedDarkTheme = !(_committedDarkTheme ?? Application.Current.RequestedTheme == AppTheme.Dark);
            await ToggleTheme();
        }

        private void OnTestErrorClicked(object sender, EventArgs e)
        {
            TestError();
        }
    }
}
