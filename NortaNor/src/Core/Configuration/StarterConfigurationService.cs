/*
 * Caches the starter and client configurations in static fields shared by every instance and fills
 * them lazily. The client configuration comes from the first local database record. The starter
 * configuration is fetched synchronously from the internal API once that record is loaded and the
 * network looks usable. Translation setup runs as one shared task that loads languages and texts
 * from the local database, discards either set when loading throws, and synchronizes from the
 * gateway when none is stored.
 */
using System;
using System.Threading.Tasks;
using ApplicationCommon.Localization;
using ApplicationCommon.StarterConfiguration;
using ApplicationCommon.Translations;
using NortaNor.Core.Logs;
using NortaNor.DB;
using Microsoft.Extensions.Configuration;
using NLog;
using SystemLogLevel = NLog.LogLevel;
using static Microsoft.Maui.ApplicationModel.Permissions;
using Microsoft.Maui.Platform;
using NortaNor.Core.Localization;
using ApplicationCommon.InternalApi.HotelOnline;
using System.Globalization;
using Microsoft.Maui.Networking;
using static Microsoft.Maui.ApplicationModel.AppActions;
using ApplicationCommon.InternalApi.Gateway;
using System.Collections.Concurrent;
using Environment = System.Environment;
using System.Text;

namespace NortaNor.Core.Configuration
{
    public class StarterConfigurationService
    {
        private readonly IConfiguration _configuration;
        readonly NLog.ILogger _logger;
        readonly ICustomStringLocalizer _customStringLocalizer;
        readonly HotelOnlineInternalApiClient _hotelOnlineInternalApiClient;
        /// <summary>
        /// Static, so every instance reads and replaces the same cached configurations, while the
        /// injected dependencies are per instance.
        /// </summary>
        private static StarterConfiguration _starterConfiguration;
        private static ClientConfiguration _clientConfiguration;
        private static readonly object translationsInitializationLock = new();
        private static Task? translationsInitializationTask;
        public StarterConfigurationService(IConfiguration configuration, NLog.ILogger logger,
            ICustomStringLocalizer customStringLocalizer, HotelOnlineInternalApiClient hotelOnlineInternalApiClient)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _customStringLocalizer = customStringLocalizer ?? throw new ArgumentNullException(nameof(customStringLocalizer));
            _hotelOnlineInternalApiClient = hotelOnlineInternalApiClient;
        }

        /// <summary>
        /// Setting a non-null value replaces the cache for all instances and stops
        /// GetClientConfiguration from reading the database.
        /// </summary>
        public ClientConfiguration clientConfiguration
        {
            get
            {
                return _clientConfiguration;
            }
            set
            {
                _clientConfiguration = value;
            }
        }

        /// <summary>
        /// A null cache triggers InitializeStarterConfiguration, and a false result gives null.
        /// After an offline attempt the cached placeholder is returned on later calls without
        /// contacting the server again.
        /// </summary>
        internal StarterConfiguration GetStarterConfiguration()
        {
            if (_starterConfiguration == null)
            {
                _logger.Info("on get starter Configuration");
                if (InitializeStarterConfiguration())
                {
                    return _starterConfiguration;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return _starterConfiguration;
            }
        }
        /// <summary>
        /// On failure returns a new configuration of seven empty strings without caching it, so
        /// each later call reads the database again.
        /// </summary>
        internal ClientConfiguration GetClientConfiguration()
        {
            if (_clientConfiguration == null)
            {
                _logger.Info("on get Client Configuration");
                if (InitializeClientConfiguration())
                {
                    return _clientConfiguration;
                }
                else
                {
                    return new ClientConfiguration(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
                }
            }
            else
            {
                return _clientConfiguration;
            }
        }
        /// <summary>
        /// Both settings getters return null when no starter configuration is available, through
        /// the null-conditional access.
        /// </summary>
        internal FiscalPrinterConnectionsSettings GetFicalPrinterConnetction()
        {
            return GetStarterConfiguration()?.FiscalPrinterConnectionsSettings;
        }

        internal CardReaderSettings GetReaderSettings()
        {
            return GetStarterConfiguration()?.CardReaderSettings;
        }

        internal void SetStarterConfiguration(StarterConfiguration starterConfiguration)
        {
            _starterConfiguration = starterConfiguration;
        }
        internal bool InitializeClientConfiguration()
        {
            try
            {
                var dBOps = new MainLiteDBOos();
                // Only the first stored record is used; an empty database gives false and leaves
                // the cache unchanged.
                ClientConfiguration clientConfiguration = dBOps.GetFirstOrDefault<ClientConfiguration>();

                if (clientConfiguration == null)
                {
                    return false;
                }

                // The stored culture is applied before the record is cached;
                // CultureInfo.GetCultureInfo throws for a null or unknown name, which lands in the
                // catch and leaves the configuration uncached.
                MauiProgram.ChangeProgramCulture(CultureInfo.GetCultureInfo(clientConfiguration.CurrentCultureName));

                _clientConfiguration = clientConfiguration;
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }

        }

        /// <summary>
        /// Goes through GetClientConfiguration, so an empty cache is loaded first; when AreDefinded
        /// reports false, the culture is neither stored nor applied and the result is false.
        /// </summary>
        internal bool UpdateClientConfigurationCulture(CultureInfo cultureInfo)
        {
            try
            {
                var dBOps = new MainLiteDBOos();
                var clientConfiguration = GetClientConfiguration();
                if (clientConfiguration != null && clientConfiguration.AreDefinded())
                {
                    clientConfiguration.CurrentCultureName = cultureInfo.Name;
                    // The record is written before the culture is switched, so a failing database
                    // update leaves the running culture untouched.
                    dBOps.Update<ClientConfiguration>(clientConfiguration);
                    MauiProgram.ChangeProgramCulture(cultureInfo);


                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }

            return false;
        }

        internal bool InitializeStarterConfiguration()
        {
            try
            {
                // Unknown counts as a working connection, so the request is tried when
                // connectivity cannot be determined.
                var networkAccess = Connectivity.NetworkAccess;
                if (networkAccess == NetworkAccess.Internet || networkAccess == NetworkAccess.Unknown || networkAccess == NetworkAccess.ConstrainedInternet)
                {

                    // The request below reads its tokens from the cached client configuration, so
                    // a failed load ends here with false before the starter cache is touched.
                    var clientConfigurationInitializationResult = InitializeClientConfiguration();

                    if (clientConfigurationInitializationResult == false)
                    {
                        return false;
                    }

                    _starterConfiguration = new StarterConfiguration();
                    _hotelOnlineInternalApiClient.UpdateClientApiToken();


                    // Running the awaited request inside Task.Run means its continuations do not
                    // need the caller's context, which Wait keeps blocked; a failure arrives as an
                    // AggregateException handled by the catch below.
                    Task.Run(async () =>
                    {
                        _starterConfiguration = await _hotelOnlineInternalApiClient.GetStarterConfigurationAsync(_clientConfiguration.ClientApiToken, _clientConfiguration.PositionToken);

                    }).Wait();
                    // The culture now in effect is applied again and its name copied into the
                    // cached client configuration in memory only; nothing is written to the
                    // database here.
                    var cultureName = CultureInfo.CurrentCulture.Name;
                    MauiProgram.ChangeProgramCulture(CultureInfo.GetCultureInfo(cultureName));
                    _clientConfiguration.CurrentCultureName = cultureName;

                    return true;
                }
                else
                {
                    _logger.Warn("Falied to connect with internet");
                    // Offline, a placeholder with empty card reader, fiscal printer and terminal
                    // settings is cached while false is returned, so the settings getters return
                    // these empty objects on later calls.
                    _starterConfiguration = new StarterConfiguration() { CardReaderSettings = new CardReaderSettings(), FiscalPrinterConnectionsSettings = new FiscalPrinterConnectionsSettings(), TerminalConfiguration = new TerminalConfiguration() };
                }

                return false;


            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // The empty configuration set before the request is not kept, so the next call
                // asks the server again.
                _starterConfiguration = null;
                return false;
            }
        }

        /// <summary>
        /// Falls back to a placeholder terminal configuration both when no starter configuration is
        /// available and when reading it throws.
        /// </summary>
        internal TerminalConfiguration GetTerminalConfiguration()
        {
            try
            {
                var starterConfiguration = GetStarterConfiguration();

                if (starterConfiguration != null)
                {
                    return starterConfiguration.TerminalConfiguration;
                }
                else
                {
                    return new TerminalConfiguration(0, null, null, null, null, false);

                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return new TerminalConfiguration(0, string.Empty, null, false, false, false);

            }

        }

        /// <summary>
        /// The lock makes the check and the assignment one step, so concurrent callers receive the
        /// same task. Arguments of later calls are ignored while the shared task is reused.
        /// </summary>
        internal Task InitializeTranslations(NLog.ILogger logger,
            ITranslationScopedService translationScopedService, GatewayInternalApiClient starterInternalApiClient)
        {
            lock (translationsInitializationLock)
            {
                // A failed initialization is started again; a running or finished one is shared.
                if (translationsInitializationTask == null || translationsInitializationTask.IsFaulted)
                    translationsInitializationTask = Task.Run(
                        () => InitializeTranslationsCore(logger, translationScopedService, starterInternalApiClient));

                return translationsInitializationTask;
            }
        }

        /// <summary>
        /// Runs two similar phases, languages then texts: load what the local database holds into
        /// LanguagesTranslationsStore, and if loading throws, delete that collection and fall
        /// through to synchronizing from the gateway.
        /// </summary>
        private async Task InitializeTranslationsCore(NLog.ILogger logger,
            ITranslationScopedService translationScopedService, GatewayInternalApiClient starterInternalApiClient)
        {
            var localDBOps = new TranslationsLiteDBOps();
            var systemLanguageService = new SystemLanguageService(logger, starterInternalApiClient);
            var languageCount = localDBOps.GetAll<ITranslationLanguage>().Count;
            // Repeats only while records remain after a delete; normally DeleteAll empties the
            // collection, the recount gives zero and the loop ends.
            while (languageCount > 0)
            {
                try
                {
                    LanguagesTranslationsStore.SetLanguages(localDBOps.GetAll<ITranslationLanguage>());
                    // The boolean result of this synchronization is not checked; only an exception
                    // discards the stored languages.
                    await systemLanguageService.SynchronizeTranlsationsLanguages();
                }
                catch (Exception ex)
                {
                    logger.Error(ex.ToString());
                    localDBOps.DeleteAll<ITranslationLanguage>();
                    languageCount = localDBOps.GetAll<ITranslationLanguage>().Count;
                    continue;
                }
                break;
            }

            if (languageCount <= 0)
            {
                // A failed language synchronization is only logged, and loading of texts
                // continues.
                if (!await systemLanguageService.SynchronizeTranlsationsLanguages())
                {
                    logger.Error("can't synchronize languages with gateway");
                }
            }

            var translationsCount = localDBOps.GetAll<Culture>().Count;
            var languagesCount = localDBOps.GetAll<ITranslationLanguage>().Count;
            while (translationsCount > 0)
            {
                try
                {
                    var translations = localDBOps.GetAll<Culture>();
                    LanguagesTranslationsStore.SetLanguageTranslations(translations);
                    foreach(var translation in translations)
                    {
                        LanguagesTranslationsStore.SetLanguageTranslations(translation);
                    }
                   
                    // The key is the lowercase two-letter language code, so a current culture of
                    // de-DE selects translations stored under de; a missing key gives an empty
                    // Culture.
                    var cultureName = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower();
                    MauiProgram.ChangeProgramCulture(CultureInfo.GetCultureInfo(cultureName));
                    if (LanguagesTranslationsStore.LanguageTranslations.ContainsKey(cultureName))
                    {
                        translationScopedService.Culture = LanguagesTranslationsStore.LanguageTranslations[cultureName];
                    }
                    else
                    {
                        translationScopedService.Culture = new Culture();
                    }
                }
                catch (Exception ex)
                {
                    // Errors in this phase go to the service's own logger, not the logger
                    // argument.
                    _logger.Error(ex);
                    localDBOps.DeleteAll<Culture>();
                    translationsCount = localDBOps.GetAll<Culture>().Count;
                    continue;
                }
                break;
            }

            if (translationsCount <= 0)
            {
                if (!await systemLanguageService.SynchronizeTranlsationsTexts())
                {
                    // This exception faults the shared task, so the next InitializeTranslations
                    // call starts a fresh attempt instead of returning the failed task.
                    throw new Exception("can't synchronize translations with gateway");
                }
            }

            // Makes legacy code-page encodings available through Encoding.GetEncoding on .NET;
            // reached only when texts were loaded or synchronized.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // The culture is resolved again after synchronization so the scoped service gets the
            // texts now in the store, with an empty Culture as fallback.
            var cultureNameAfterSynchronization = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower();
            MauiProgram.ChangeProgramCulture(CultureInfo.GetCultureInfo(cultureNameAfterSynchronization));
            
            translationScopedService.Culture = LanguagesTranslationsStore.LanguageTranslations.TryGetValue(cultureNameAfterSynchronization, out var translatedCulture) 
                ? translatedCulture 
                : new ApplicationCommon.Localization.Culture();

        }
    }
}
