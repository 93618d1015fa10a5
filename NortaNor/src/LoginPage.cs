/*
 * Presents the sign-in screen. While translations load it shows a logo with a spinner, then builds
 * a form with email and password entries, a login button, an error label and, when languages are
 * known, a language picker. The constructor stores the injected services and calls
 * LoadTranslationContent, which starts InitializeTranslationsAndBuildContent; that waits up to ten
 * seconds for translations and then dispatches BuildContent to the UI thread. Choosing a language
 * sets the culture and re-translates the form, and the chosen culture name is saved with the
 * client configuration when a login succeeds. A successful login persists that configuration,
 * resolves the hotel online URL, refreshes API tokens and pushes MainPage with the same services,
 * while an available update is offered through UpdatePopup, which covers the form through
 * ShowLoader and HideLoader.
 */
using ApplicationCommon.InstallHelper;
using ApplicationCommon.InternalApi.Gateway;
using ApplicationCommon.InternalApi.HotelOnline;
using ApplicationCommon.Localization;
using ApplicationCommon.Translations;
using CommunityToolkit.Maui.Storage;
using NortaNor.Core;
using NortaNor.Core.Configuration;
using NortaNor.Core.ContextMenu;
using NortaNor.Core.FiscalPrinter;
using NortaNor.Core.Localization;
using NortaNor.Core.Printer;
using NortaNor.Core.RabbitMQ;
using NortaNor.Core.StatusBar;
using NortaNor.Core.Terminal;
using NortaNor.Core.WebViewTab;
using NortaNor.DB;
using Microsoft.Extensions.Configuration;
using Microsoft.Maui.ApplicationModel;
using NLog;
using System.Threading.Tasks;
using Windows.System;

namespace NortaNor
{
    /// <summary>
    /// Holds every injected service so that, after a successful login, it can construct MainPage
    /// with the same instances.
    /// </summary>
    public class LoginPage : ContentPage
    {
        /// <summary>
        /// Culture name stored in the client configuration on login. Only the language picker's
        /// handler changes it, so it keeps this value when no languages are loaded and the picker
        /// is never created.
        /// </summary>
        string selectedCulture = "pl";

        /// <summary>
        /// Injected dependencies, each checked for null in the constructor; most are used here only
        /// to be forwarded to MainPage.
        /// </summary>
        private readonly IConfiguration _configuration;
        private readonly MainDeviceLoopManager _mainDeviceLoopManager;
        private readonly FiscalPrint _fiscalPrint;
        private readonly ILogger _logger;
        private readonly IFileSaver _fileSaver;
        private readonly ICustomStringLocalizer _customStringLocalizer;
        private readonly ITranslationScopedService _translationScopedService;
        private readonly ISynchronizationService _synchronizationService;

        /// <summary>
        /// The gateway client validates credentials and loads translations; together with both
        /// settings objects it also feeds InitHotelOnlineUrl.
        /// </summary>
        private readonly GatewayInternalApiClient _gatewayInternalApiClient;
        private readonly GatewayInternalApiSettigns _gatewayInternalApiSettigns;
        private readonly HotelOnlineInternalApiClient _hotelOnlineInternalApiClient;
        private readonly HotelOnlineInternalApiSettings _hotelOnlineInternalApiSettings;

        private readonly StarterConfigurationService _starterConfigurationService;
        private readonly RabbitMQService _rabbitMQService;
        private readonly PdfPrinterService _pdfPrinterService;
        private readonly TerminalService _terminalService;
        private readonly DeviceConfigurationUpdateService _deviceConfigurationUpdateService;
        private readonly StatusBarService _statusBarService;
        private readonly ContextMenuService _contextMenuService;
        private readonly WebViewTabService _webViewTabService;

        /// <summary>
        /// Form controls created in BuildContent. The handlers that read them are attached there
        /// too, so those handlers cannot fire before the controls exist.
        /// </summary>
        private Entry _userEmailEntry;
        private Entry _passwordEntry;
        private Button _loginButton;
        private Picker _languagePicker;
        private Label _ErrorLabel;
        private Label _infoLabel;
        /// <summary>
        /// First holds the placeholder logo and spinner from LoadTranslationContent, then is
        /// replaced by the form grid in BuildContent.
        /// </summary>
        private Grid _grid;
        /// <summary>
        /// Small spinner under the login button, shown only while a login request is in progress.
        /// </summary>
        private ActivityIndicator _loadingIndicator;
        /// <summary>
        /// Full-page cover with a logo and a spinner, hidden until ShowLoader makes it visible.
        /// </summary>
        private Grid _overlayGrid;

        /// <summary>
        /// Read from the application resources when the page is created. Each element tests the
        /// theme once, as it is built; for text the two colors are swapped so the text contrasts
        /// with the background.
        /// </summary>
        private Color lightThemeColor = (Color)Application.Current.Resources["White"];
        private Color darkThemeColor = (Color)Application.Current.Resources["Black"];


        public LoginPage(
            IConfiguration configuration,
            MainDeviceLoopManager mainDeviceLoopManager,
            FiscalPrint fiscalPrint,
            ILogger logger,
            IFileSaver fileSaver,
            ICustomStringLocalizer customStringLocalizer,
            ITranslationScopedService translationScopedService,
            ISynchronizationService synchronizationService,

            GatewayInternalApiClient gatewayInternalApiClient,
            GatewayInternalApiSettigns gatewayInternalApiSettigns,
            HotelOnlineInternalApiClient hotelOnlineInternalApiClient,
            HotelOnlineInternalApiSettings hotelOnlineInternalApiSettings,

            StarterConfigurationService starterConfigurationService,
            RabbitMQService rabbitMQService,
            PdfPrinterService pdfPrinterService,
            TerminalService terminalService,
            DeviceConfigurationUpdateService deviceConfigurationUpdateService,
            StatusBarService statusBarService,
            ContextMenuService contextMenuService,
            WebViewTabService webViewTabService)
        {
            // Every dependency is required, so a null one throws here, before any UI is built.
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _mainDeviceLoopManager = mainDeviceLoopManager ?? throw new ArgumentNullException(nameof(mainDeviceLoopManager));
            _fiscalPrint = fiscalPrint ?? throw new ArgumentNullException(nameof(fiscalPrint));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _fileSaver = fileSaver ?? throw new ArgumentNullException(nameof(fileSaver));
            _customStringLocalizer = customStringLocalizer ?? throw new ArgumentNullException(nameof(customStringLocalizer));
            _translationScopedService = translationScopedService ?? throw new ArgumentNullException(nameof(translationScopedService));
            _synchronizationService = synchronizationService ?? throw new ArgumentNullException(nameof(synchronizationService));

            _gatewayInternalApiClient = gatewayInternalApiClient ?? throw new ArgumentNullException(nameof(gatewayInternalApiClient));
            _gatewayInternalApiSettigns = gatewayInternalApiSettigns ?? throw new ArgumentNullException(nameof(gatewayInternalApiSettigns));
            _hotelOnlineInternalApiClient = hotelOnlineInternalApiClient ?? throw new ArgumentNullException(nameof(hotelOnlineInternalApiClient));
            _hotelOnlineInternalApiSettings = hotelOnlineInternalApiSettings ?? throw new ArgumentNullException(nameof(hotelOnlineInternalApiSettings));

            _starterConfigurationService = starterConfigurationService ?? throw new ArgumentNullException(nameof(starterConfigurationService));
            _rabbitMQService = rabbitMQService ?? throw new ArgumentNullException(nameof(rabbitMQService));
            _pdfPrinterService = pdfPrinterService ?? throw new ArgumentNullException(nameof(pdfPrinterService));
            _terminalService = terminalService ?? throw new ArgumentNullException(nameof(terminalService));
            _deviceConfigurationUpdateService = deviceConfigurationUpdateService ?? throw new ArgumentNullException(nameof(deviceConfigurationUpdateService));
            _statusBarService = statusBarService ?? throw new ArgumentNullException(nameof(statusBarService));
            _contextMenuService = contextMenuService ?? throw new ArgumentNullException(nameof(contextMenuService));
            _webViewTabService = webViewTabService ?? throw new ArgumentNullException(nameof(webViewTabService));

            // The login page shows no navigation bar; MainPage is later pushed onto this same
            // navigation stack.
            NavigationPage.SetHasNavigationBar(this, false);

            // Uses the same theme choice as the grids, so the background matches while the content
            // is being replaced.
            BackgroundColor = Application.Current.RequestedTheme == AppTheme.Light ? lightThemeColor : darkThemeColor;

            // Called last so that every field is assigned before the translation loading started
            // inside it uses them.
            LoadTranslationContent();
        }

        /// <summary>
        /// Handles both the button's Clicked event and the Enter key. On failure it shows a
        /// localized message chosen by the failure reason. On success it saves a
        /// ClientConfiguration built from the result and selectedCulture, resolves the hotel online
        /// URL, refreshes both clients' API tokens and navigates to MainPage. The finally block
        /// re-enables the button and hides the spinner on every path, including the early return
        /// and after navigation.
        /// </summary>
        private async void OnLoginButtonClicked(object sender, EventArgs e)
        {
            // Disabling the button first also blocks the Enter key handler, which checks
            // IsEnabled, so a second request cannot start while this one is awaited.
            _loginButton.IsEnabled = false;
            _loadingIndicator.IsVisible = true;
            _loadingIndicator.IsRunning = true;
            _ErrorLabel.Text = string.Empty; // Clear previous error message

            try
            {
                var userEmail = _userEmailEntry.Text;
                var password = _passwordEntry.Text;

                // The result carries IsValid, a FaliureReason and the data later wrapped in
                // ClientConfiguration.
                var config = await _gatewayInternalApiClient.ValidateCredentialsAsync(userEmail, password);

                if (!config.IsValid)
                {
                    // Email not found and credentials rejected by the hotel share one message. A
                    // failure reason with no case here leaves the error label empty.
                    switch (config.FaliureReason)
                    {
                        case ApplicationCommon.InternalApi.Gateway.DTO.GatewwayCredentialValidationResultDTOFaliureReason.Exception:
                            _ErrorLabel.Text = _customStringLocalizer.GetString(ApplicationCommon.Translations.Translations.SomethingWentWrong);
                            break;

                        case ApplicationCommon.InternalApi.Gateway.DTO.GatewwayCredentialValidationResultDTOFaliureReason.EmailNotFound:
                        case ApplicationCommon.InternalApi.Gateway.DTO.GatewwayCredentialValidationResultDTOFaliureReason.CredentialsUnvalidFromHotel:
                            _ErrorLabel.Text = _customStringLocalizer.GetString(ApplicationCommon.Translations.Translations.StarterCredentialsUnvalidFromRecepcion);
                            break;

                        case ApplicationCommon.InternalApi.Gateway.DTO.GatewwayCredentialValidationResultDTOFaliureReason.PasswordIncorect:
                            _ErrorLabel.Text = _customStringLocalizer.GetString(ApplicationCommon.Translations.Translations.StarterPasswordIncorrect);
                            break;

                        default:
                            break;
                    }
                }
                else
                {
                    if (config != null)
                    {
                        // The configuration is stored before anything below reads it. If saving
                        // fails, the handler shows an error message, returns and stays on this
                        // page.
                        if (!new MainLiteDBOos().Create(new ApplicationCommon.StarterConfiguration.ClientConfiguration(config, selectedCulture)))
                        {
                            _ErrorLabel.Text = _customStringLocalizer.GetString(ApplicationCommon.Translations.Translations.SomethingWentWrong);
                            _logger.Error(" loginpage -> OnLoginButtonClicked : falied to save client configuration in db");

                            return;
                        }

                        // Called for its effect after the save; its return value is not used here.
                        _starterConfigurationService.GetClientConfiguration();

                        // An empty URL only triggers a warning dialog; the login still goes on to
                        // the token refresh and MainPage.
                        var hotelOnlineUrl = await MauiProgram.InitHotelOnlineUrl(_starterConfigurationService, _configuration, _gatewayInternalApiClient, _gatewayInternalApiSettigns, _hotelOnlineInternalApiSettings);
                        if (string.IsNullOrEmpty(hotelOnlineUrl))
                        {
                            await DisplayAlert(_customStringLocalizer.GetString(Translations.NoInternetConnectionModalTitle), _customStringLocalizer.GetString(Translations.NoInternetConnectionBaseUrlBody), "OK");
                        }

                        // Refreshed after the configuration is saved and before MainPage is
                        // created, since MainPage receives these same client instances.
                        _hotelOnlineInternalApiClient.UpdateClientApiToken();
                        _gatewayInternalApiClient.UpdateClientApiToken();

                        // Passes the final true argument along with the same service instances
                        // this page received.
                        await Navigation.PushAsync(new MainPage(_configuration, _rabbitMQService, _mainDeviceLoopManager, _fiscalPrint, _logger, _fileSaver,
                            _customStringLocalizer, _translationScopedService, _synchronizationService, _starterConfigurationService, _gatewayInternalApiClient,
                            _gatewayInternalApiSettigns, _hotelOnlineInternalApiClient, _hotelOnlineInternalApiSettings, _pdfPrinterService,
                            _terminalService, _deviceConfigurationUpdateService, _statusBarService, _contextMenuService,
                            _webViewTabService, true));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the save, the URL lookup or the navigation,
                // ends up here as a generic message; the details go only to the log.
                _logger.Error(ex);
                _ErrorLabel.Text = _customStringLocalizer.GetString(Translations.SomethingWentWrong);
            }
            finally
            {
                _loginButton.IsEnabled = true;
                _loadingIndicator.IsVisible = false;
                _loadingIndicator.IsRunning = false;
            }
        }

        /// <summary>
        /// Shows a placeholder made of the logo and an enlarged spinner. It then starts translation
        /// loading without awaiting it, so the constructor returns at once and the page is
        /// displayed while translations load.
        /// </summary>
        private void LoadTranslationContent()
        {
            _grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto}
                },
                ColumnDefinitions = {
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Padding = 20,
                BackgroundColor = Application.Current.RequestedTheme == AppTheme.Light ? lightThemeColor : darkThemeColor
            };

            var loadingIndicator = new ActivityIndicator
            {
                IsRunning = true,
                IsVisible = true,
                HorizontalOptions = LayoutOptions.Center,
                Color = Application.Current.RequestedTheme == AppTheme.Light ? Colors.Black : Colors.White
            };
            // Animates the spinner to twice its size; the returned task is not awaited.
            loadingIndicator.ScaleTo(2.0);
            _grid.Add(CreateThemeLogo(), 0, 0);

            _grid.Add(loadingIndicator, 0, 1);

            Content = _grid;

            // Not awaited: the returned task finishes later, and its continuation replaces this
            // placeholder with the form.
            InitializeTranslationsAndBuildContent();
        }

        /// <summary>
        /// Builds the form whatever happens to translation loading. The wait is capped at ten
        /// seconds. On success, timeout or error, the languages are read from
        /// LanguagesTranslationsStore as they are at that moment, so after a timeout or a failure
        /// the list may be partial or empty.
        /// </summary>
        private async Task InitializeTranslationsAndBuildContent()
        {
            var languages = new List<ITranslationLanguage>();

            // The task is created once and kept, so after a timeout the same running task can be
            // handed to ObserveTranslationsInitialization rather than started again.
            var initializationTask = _starterConfigurationService.InitializeTranslations(_logger, _translationScopedService, _gatewayInternalApiClient);

            try
            {
                // WaitAsync throws TimeoutException after ten seconds but does not stop the
                // initialization itself.
                await initializationTask.WaitAsync(TimeSpan.FromSeconds(10));
                languages = LanguagesTranslationsStore.Languages.Values.ToList();
            }
            catch (TimeoutException)
            {
                _logger.Warn("InitializeTranslations timed out after 10 seconds. Rendering login page while the same initialization continues in background.");
                languages = LanguagesTranslationsStore.Languages.Values.ToList();
                // Not awaited. It only logs a later failure of the timed-out task, so that task's
                // exception is observed.
                ObserveTranslationsInitialization(initializationTask);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                _logger.Error("InitializeTranslations failed.");
                languages = LanguagesTranslationsStore.Languages.Values.ToList();
            }
            finally
            {
                // Dispatched to the UI thread because the await above may resume on another
                // thread. BuildContent is queued in all three outcomes.
                Application.Current.Dispatcher.Dispatch(() => BuildContent(languages));
            }
        }

        /// <summary>
        /// Awaits a task that has already outlived the ten-second wait and logs its exception, if
        /// there is one.
        /// </summary>
        private async Task ObserveTranslationsInitialization(Task initializationTask)
        {
            try
            {
                await initializationTask;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                _logger.Error("Timed-out InitializeTranslations failed in background.");
            }
        }

        /// <summary>
        /// Replaces the placeholder with the final layout: an eight-row form grid, a small logo
        /// above it and a hidden full-page overlay on top. The controls that the language picker's
        /// handler rewrites are created before the picker, so its first selection can translate
        /// them. After setting Content it checks for an application update and shows UpdatePopup if
        /// there is one.
        /// </summary>
        private async void BuildContent(List<ITranslationLanguage> languages)
        {
            // Rows 0 to 6 hold the info label, URL label, email, password, login button, login
            // spinner and error label; row 7 is left for the language picker.
            _grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto}
                },
                ColumnDefinitions = {
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Padding = 20,
                BackgroundColor = Application.Current.RequestedTheme == AppTheme.Light ? lightThemeColor : darkThemeColor
            };

            _infoLabel = new Label
            {
                Text = _customStringLocalizer.GetString(Translations.LogintoStarter),
                TextColor = Application.Current.RequestedTheme == AppTheme.Light ? darkThemeColor : lightThemeColor,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 5),
                WidthRequest = 300
            };

            // The label text depends on VirtualEnvironmentVariables.IsDevelopment.
            string urlText = VirtualEnvironmentVariables.IsDevelopment ? "dev.hotelportal.example" : "hotelportal.example";
            Label urlLabel = new Label
            {
                Text = urlText,
                TextColor = Application.Current.RequestedTheme == AppTheme.Light ? darkThemeColor : lightThemeColor,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 40),
                WidthRequest = 300
            };

            _userEmailEntry = new Entry
            {
                Placeholder = _customStringLocalizer.GetString(Translations.LoginInputEmail),
                TextColor = Application.Current.RequestedTheme == AppTheme.Light ? darkThemeColor : lightThemeColor,
                PlaceholderColor = Colors.Gray,
                BackgroundColor = Colors.Transparent,
                Margin = new Thickness(0, 0, 0, 20),
                WidthRequest = 300
            };

            _passwordEntry = new Entry
            {
                Placeholder = _customStringLocalizer.GetString(Translations.PasswordInput),
                TextColor = Application.Current.RequestedTheme == AppTheme.Light ? darkThemeColor : lightThemeColor,
                PlaceholderColor = Colors.Gray,
                BackgroundColor = Colors.Transparent,
                IsPassword = true,
                Margin = new Thickness(0, 0, 0, 20),
                WidthRequest = 300
            };

            _loginButton = new Button
            {
                Text = _customStringLocalizer.GetString(Translations.LoginButton),
                TextColor = Colors.White,
                BackgroundColor = Color.FromArgb("#F2A202"),
                WidthRequest = 300,
                HeightRequest = 60,
                CornerRadius = 10,
                Margin = new Thickness(0, 0, 0, 20)
            };
            // Attached here, so the handler cannot run before the entries and labels it reads
            // exist.
            _loginButton.Clicked += OnLoginButtonClicked;

            // Empty until a login fails; OnLoginButtonClicked clears it at the start of each
            // attempt.
            _ErrorLabel = new Label
            {
                TextColor = Colors.Red,
                Margin = new Thickness(0, 0, 0, 20),
                WidthRequest = 300,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };

            // With no languages the picker is never created, selectedCulture keeps its default,
            // and the texts stay in the localizer's current culture.
            if (languages.Count > 0)
            {
                _languagePicker = new Picker
                {
                    WidthRequest = 300,
                    HeightRequest = 50,
                    ItemsSource = languages,
                    ItemDisplayBinding = new Binding(
                            nameof(ITranslationLanguage.Name)),
                };

                // Subscribed before SelectedIndex is set, so setting it to 0 fires the handler and
                // applies the first language's culture and texts at once.
                _languagePicker.SelectedIndexChanged += _languagePicker_SelectedIndexChanged;

                _languagePicker.SelectedIndex = 0;
            }

            // Starts hidden and stopped; OnLoginButtonClicked shows and runs it only for the
            // length of a login.
            _loadingIndicator = new ActivityIndicator
            {
                IsRunning = false,
                IsVisible = false,
                Color = Color.FromArgb("#E50914"),
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };

            _grid.Add(_infoLabel, 0, 0);
            _grid.Add(urlLabel, 0, 1);
            _grid.Add(_userEmailEntry, 0, 2);
            _grid.Add(_passwordEntry, 0, 3);
            _grid.Add(_loginButton, 0, 4);
            _grid.Add(_loadingIndicator, 0, 5);
            _grid.Add(_ErrorLabel, 0, 6);

            // Enter handling needs the WinUI element behind the page, and if the page has no
            // handler yet, no key handler is attached. PreviewKeyDown on this element also sees
            // key presses aimed at child controls such as the entries.
            if ((Handler as IElementHandler)?.PlatformView is Microsoft.UI.Xaml.UIElement nativeView)
            {
                nativeView.PreviewKeyDown += NativeView_PreviewKeyDown;
            }

            if (languages.Count > 0)
            {
                // The picker goes below the error label, in the form's eighth row.
                _grid.Add(_languagePicker, 0, 7);
            }

            // Covers the form while an update runs. Because InputTransparent is false, it absorbs
            // taps, so the form underneath cannot be used.
            _overlayGrid = new Grid
            {
                BackgroundColor = Application.Current.RequestedTheme == AppTheme.Light ? lightThemeColor : darkThemeColor,
                IsVisible = false,
                InputTransparent = false
            };

            var loadingIndicator = new ActivityIndicator
            {
                IsRunning = true,
                Color = Application.Current.RequestedTheme == AppTheme.Light ? Colors.Black : Colors.White,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 80,
                HeightRequest = 80
            };

            var indicatorStack = new VerticalStackLayout
            {
                Spacing = 36,
                Padding = 32,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    CreateThemeLogo(),
                    loadingIndicator
                }
            };

            _overlayGrid.Add(indicatorStack);

            // An Auto row for the small logo, and a Star row that gives the form the remaining
            // height.
            var contentGrid = new Grid
            {
                BackgroundColor = Application.Current.RequestedTheme == AppTheme.Light ? lightThemeColor : darkThemeColor,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                }
            };

            var smallLogo = CreateThemeLogo(260, 72);
            smallLogo.Margin = new Thickness(20, 16, 20, 8);
            contentGrid.Add(smallLogo, 0, 0);

            contentGrid.Add(_grid, 0, 1);
            // Added last and spanning both rows, so when visible it is drawn over both the small
            // logo and the form.
            contentGrid.Add(_overlayGrid, 0, 0);
            Grid.SetRowSpan(_overlayGrid, 2);

            Content = contentGrid;
            try
            {
                // Checks the running application version through StarterInstallHelper. ShowLoader
                // and HideLoader are handed to UpdatePopup so it can cover and restore the form
                // while it works.
                bool isUpdateAvilable = await StarterInstallHelper.IsUpdateAvailable(AppInfo.Current.Version);
                if (isUpdateAvilable)
                {
                    var updatePopup = new UpdatePopup(_customStringLocalizer, _logger, ShowLoader, HideLoader);
                    await updatePopup.ShowAsync(Navigation);
                }
            }
            catch (Exception ex)
            {
                // Only logged: the login form stays usable when the update check or the popup
                // fails.
                _logger.Error(ex, "Failed to updates");
            }
        }

        /// <summary>
        /// Passes null event args on to OnLoginButtonClicked, which reads neither argument.
        /// </summary>
        private void NativeView_PreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Enter && _loginButton.IsEnabled)
            {
                // Enter behaves like a click, and like a click it does nothing while the button is
                // disabled: during a login or while the update overlay is shown.
                OnLoginButtonClicked(sender, null);
            }
        }

        /// <summary>
        /// Turns the chosen language's two-letter code into a CultureInfo and sets it through
        /// TranslationScopedService, then re-reads the four translated texts. For example, a
        /// TwoLetterISOLanguageName of "en" gives the culture name "en", which is kept in
        /// selectedCulture for the next login. The URL and error labels are not retranslated.
        /// Exceptions are logged and rethrown to the event's raiser.
        /// </summary>
        private void _languagePicker_SelectedIndexChanged(object? sender, EventArgs e)
        {
            try
            {
                var language = _languagePicker.SelectedItem as ITranslationLanguage;

                var cultureInfo = System.Globalization.CultureInfo.GetCultureInfo(language.TwoLetterISOLanguageName);

                // Set before the GetString calls below, since they read translations for the
                // current culture.
                TranslationScopedService.SetCulture(cultureInfo, _translationScopedService, _logger);

                selectedCulture = cultureInfo.Name;

                _infoLabel.Text = _customStringLocalizer.GetString(Translations.LogintoStarter);
                _userEmailEntry.Placeholder = _customStringLocalizer.GetString(Translations.LoginInputEmail);
                _passwordEntry.Placeholder = _customStringLocalizer.GetString(Translations.PasswordInput);
                _loginButton.Text = _customStringLocalizer.GetString(Translations.LoginButton);

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Dispatches to the UI thread, so the caller's thread does not matter. Disabling the
        /// button also blocks the Enter key.
        /// </summary>
        private void ShowLoader()
        {
            Application.Current.Dispatcher.Dispatch(() =>
            {
                _overlayGrid.IsVisible = true;
                _loginButton.IsEnabled = false;
            });
        }

        /// <summary>
        /// Returns a new Image on each call, since one view cannot sit in two parents. It picks the
        /// negative logo only for the dark theme, so a missing Application.Current gives the light
        /// logo. The defaults size the large logo; BuildContent passes 260 by 72 for the small one.
        /// </summary>
        private static Image CreateThemeLogo(double widthRequest = 300, double heightRequest = 90)
        {
            bool isDarkTheme = Application.Current?.RequestedTheme == AppTheme.Dark;

            return new Image
            {
                Source = isDarkTheme ? "logo_negatyw.png" : "logo.png",
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = widthRequest,
                HeightRequest = heightRequest
            };
        }

        /// <summary>
        /// Reverses ShowLoader on the UI thread: it hides the overlay and re-enables the login
        /// button along with the Enter key.
        /// </summary>
        private void HideLoader()
        {
            Application.Current.Dispatcher.Dispatch(() =>
            {
                _overlayGrid.IsVisible = false;
                _loginButton.IsEnabled = true;
            });
        }
    }
}
