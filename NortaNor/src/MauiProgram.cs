/*
 * Builds the MAUI application's service container and keeps program-wide state that pages read
 * later. CreateMauiApp reads the configuration, sends NLog output to daily files, binds three API
 * settings sections and registers the clients, localization, device and messaging services as
 * singletons, so each is built once on first request and then shared. InitHotelOnlineUrl fills
 * HotelOnlineUrl, which is null until it first runs. The culture chosen through
 * ChangeProgramCulture is kept in a static field next to the thread defaults.
 */
using System.Globalization;
using ApplicationCommon.InstallHelper;
using ApplicationCommon.InternalApi.Gateway;
using ApplicationCommon.InternalApi.HotelOnline;
using ApplicationCommon.InternalApi.IxtaTra;
using ApplicationCommon.Localization;
using CommunityToolkit.Maui.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Networking;
using Microsoft.Web.WebView2.Core;
using NLog;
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
using RabbitMQCommunication.Common;

namespace NortaNor
{
    public static class MauiProgram
    {
        /// <summary>
        /// Starts as the culture of the thread that first touches this class and changes only
        /// through ChangeProgramCulture, so GetProgramCulture gives the chosen culture even on a
        /// thread whose own CurrentCulture was set separately.
        /// </summary>
        private static CultureInfo _programCulture = CultureInfo.CurrentCulture;

        /// <summary>
        /// The portal address found at sign-in; the main page opens it in its first tab.
        /// </summary>
        public static string HotelOnlineUrl { get; private set; }

        /// <summary>
        /// The web view's cookies, sent along when a document is fetched outside the web view.
        /// The tabs keep those of each page they load here.
        /// </summary>
        public static List<CoreWebView2Cookie> WindowsCookies { get; } = new List<CoreWebView2Cookie>();

        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .UseViewServices();

            // appsettings.json lies next to the program; environment variables (Section__Key) override it.
            builder.Configuration
                .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: false)
                .AddEnvironmentVariables();

            // Logs go under the machine-wide application data folder, not the user's; ${logger}
            // and ${shortdate} are NLog layout values, so each logger name gets one file per day.
            var logsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxtaTra", "Logs");
            LogManager.Setup().LoadConfiguration(c => c.ForLogger().WriteToFile(Path.Combine(logsDirectory, "${logger}-${shortdate}.log")));

            var services = builder.Services;
            // Every service that asks for ILogger gets this same logger, so all their entries land
            // in the files named after NortaNor.
            services.AddSingleton<ILogger>(LogManager.GetLogger("NortaNor"));
            // Each section is found by its class name and bound once here; the bound object is
            // registered as an instance, so later configuration changes do not reach it.
            services.AddSingleton(builder.Configuration.GetSection(nameof(GatewayInternalApiSettigns)).Get<GatewayInternalApiSettigns>());
            services.AddSingleton(builder.Configuration.GetSection(nameof(HotelOnlineInternalApiSettings)).Get<HotelOnlineInternalApiSettings>());
            services.AddSingleton(builder.Configuration.GetSection(nameof(IxtaTraInternalApiSettings)).Get<IxtaTraInternalApiSettings>());
            // This is a static set here rather than a registration. It reads the key
            // StarterInstallHelper:BaseUrl and is null when that key is absent.
            StarterInstallHelper.BaseUrl = builder.Configuration[$"{nameof(StarterInstallHelper)}:{nameof(StarterInstallHelper.BaseUrl)}"];

            services.AddSingleton<GatewayInternalApiClient>();
            services.AddSingleton<HotelOnlineInternalApiClient>();
            services.AddSingleton<IxtaTraInternalApiClient>();
            services.AddSingleton<IFileSaver>(FileSaver.Default);

            services.AddSingleton<ITranslationScopedService, TranslationScopedService>();
            services.AddSingleton<ICustomStringLocalizer, CustomStringLocalizer>();
            services.AddSingleton<ISystemLanguageService, SystemLanguageService>();
            services.AddSingleton<ISynchronizationService, SynchronizationService>();

            services.AddSingleton<RabbitMqConnectionProvider>();
            services.AddSingleton<StarterConfigurationService>();
            services.AddSingleton<VatRatesService>();
            services.AddSingleton<StatusBarService>();
            services.AddSingleton<FiscalPrint>();
            services.AddSingleton<MainDeviceLoopManager>();
            services.AddSingleton<DeviceConfigurationUpdateService>();
            services.AddSingleton<ConfigurationService>();
            services.AddSingleton<PdfPrinterService>();
            services.AddSingleton<TerminalService>();
            services.AddSingleton<RabbitMQService>();
            services.AddSingleton<ContextMenuService>();
            services.AddSingleton<WebViewTabService>();

            // Registered as transient, so each resolution builds a new sign-in page with fresh
            // state.
            services.AddTransient<LoginPage>();

            return builder.Build();
        }

        /// <summary>
        /// The portal's address for the signed-in client, or empty when there is no network or
        /// no client configuration, which the sign-in page reports as no connection.
        /// </summary>
        public static Task<string> InitHotelOnlineUrl(StarterConfigurationService starterConfigurationService, IConfiguration configuration,
            GatewayInternalApiClient gatewayInternalApiClient, GatewayInternalApiSettigns gatewayInternalApiSettigns, HotelOnlineInternalApiSettings hotelOnlineInternalApiSettings)
        {
            // Reset first, so a failed check does not leave the address from an earlier sign-in in
            // place.
            HotelOnlineUrl = string.Empty;
            // Any network access other than None, even limited access, passes the first test. With
            // no network the check stops there and never reads the client configuration.
            if (Connectivity.NetworkAccess != NetworkAccess.None && starterConfigurationService.GetClientConfiguration().AreDefinded())
            {
                HotelOnlineUrl = hotelOnlineInternalApiSettings.PortalUrl ?? string.Empty;
            }

            return Task.FromResult(HotelOnlineUrl);
        }

        /// <summary>
        /// Sets the culture of the whole program, threads started later included.
        /// </summary>
        public static void ChangeProgramCulture(CultureInfo cultureInfo)
        {
            _programCulture = cultureInfo;
            // The current thread and the defaults for threads without their own culture are set
            // together, so formatting matches across threads.
            CultureInfo.CurrentCulture = cultureInfo;
            CultureInfo.CurrentUICulture = cultureInfo;
            CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
            CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
        }

        public static CultureInfo GetProgramCulture()
        {
            return _programCulture;
        }
    }
}
