/*
 * Downloads translation languages and texts from the gateway, puts them into
 * LanguagesTranslationsStore and persists them through TranslationsLiteDBOps. Static timestamps
 * record how far each table has been synced and are shared by all instances. The ShouldBeUpdated
 * checks compare these with the server's latest timestamp, and the Synchronize methods fetch the
 * range between the two. Languages must be synced before texts, because texts are fetched per
 * language already in the store. Network and gateway failures are logged and turned into 0
 * timestamps or null record lists rather than exceptions.
 */
using ApplicationCommon.InternalApi.Gateway;
using ApplicationCommon.InternalApi.Gateway.DTO.Synchronization;
using ApplicationCommon.Interfaces;
using ApplicationCommon.Localization;
using ApplicationCommon.Translations;
using NortaNor.DB;
using NLog;

namespace NortaNor.Core.Localization
{
    public class SystemLanguageService : ISystemLanguageService, IScopedServiceDecorator
    {
        private readonly ILogger _logger;
        private readonly GatewayInternalApiClient _starterInternalApiClient;
        private readonly TranslationsLiteDBOps _translationsLiteDBOps;

        /// <summary>
        /// Both start at 0, so the first check against any positive server timestamp asks for a
        /// full download.
        /// </summary>
        private static long lastTimeStampTranslationsLanguages = 0;
        private static long lastTimeStampTranslationsTexts = 0;

        public SystemLanguageService(ILogger logger, GatewayInternalApiClient starterInternalApiClient)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _starterInternalApiClient = starterInternalApiClient ?? throw new ArgumentNullException(nameof(starterInternalApiClient));
            _translationsLiteDBOps = new TranslationsLiteDBOps();
        }
        public async Task<bool> SynchronizeTranlsationsLanguages()
        {
            var translationsLiteDBOps = new TranslationsLiteDBOps();
            bool result = false;
            long lastTimeStamp = await getRemoteLastTimestamp(SynchronizableTableNames.TranslationsLanguages);

            // Fetches records between the stored timestamp and the server's latest. A null result
            // means the fetch failed, so the method returns false and keeps the timestamp.
            List<TranslationLanguage> records = await getRemoteRecords<TranslationLanguage>(lastTimeStampTranslationsLanguages, lastTimeStamp, "GetTranslationsLanguagesRecords");
            if (records != null)
            {
                try
                {
                    var languages = records.Select(x => (ITranslationLanguage)x).ToList();

                    LanguagesTranslationsStore.SetLanguages(languages);

                    translationsLiteDBOps.CreateMany(LanguagesTranslationsStore.Languages.Values.ToList());

                    // Advanced only after the store and database updates succeed, so an exception
                    // leaves this range to be fetched again.
                    lastTimeStampTranslationsLanguages = lastTimeStamp;

                    result = true;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                    result = false;
                }
            }
            return result;
        }

        public async Task<bool> SynchronizeTranlsationsTexts()
        {
            long lastTimeStamp = await getRemoteLastTimestamp(SynchronizableTableNames.TranslatedTextsTables);

            try
            {
                // Stays true when the store holds no languages, so an empty store still advances
                // the text timestamp.
                bool allLanguagesFetched = true;
                foreach (var trl in LanguagesTranslationsStore.Languages)
                {
                    // Each language is fetched on its own, keyed by its Symbol. An empty list
                    // means no changes, and that language is left as it is.
                    List<TranslatedText> records = await getRemoteRecords<TranslatedText>(lastTimeStampTranslationsTexts, lastTimeStamp, "GetTranslatedTexts", new Dictionary<string, string> { { "languageSymbol", trl.Value.Symbol } });
                    allLanguagesFetched &= records != null;
                    if (records != null && records.Count > 0)
                    {
                        LanguagesTranslationsStore.SetLanguageTranslations(trl.Value, records.Select(x => (ITranslatedText)x).ToList());
                        // Writes the store's whole translation set, not only this language's
                        // records.
                        _translationsLiteDBOps.CreateMany(LanguagesTranslationsStore.LanguageTranslations.Values.ToList());
                    }
                }
                // The timestamp moves only when every language's fetch answered, so the texts a
                // failed fetch missed in this range are asked for again next time.
                if (allLanguagesFetched)
                    lastTimeStampTranslationsTexts = lastTimeStamp;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
            return true;
        }

        public async Task<bool> TranslationsLanguagesShouldBeUpdated()
        {
            long lastTimeStamp = await getRemoteLastTimestamp(SynchronizableTableNames.TranslationsLanguages);
            // Example: a stored 0 and a server value of 1500 give true. Offline or failing reads
            // give 0, and 0 < 0 is false.
            return lastTimeStampTranslationsLanguages < lastTimeStamp;
        }
        public async Task<bool> TranslationsTextsShouldBeUpdated()
        {
            long lastTimeStamp = await getRemoteLastTimestamp(SynchronizableTableNames.TranslatedTextsTables);
            return lastTimeStampTranslationsTexts < lastTimeStamp;
        }

        private async Task<long> getRemoteLastTimestamp(SynchronizableTableNames tableName)
        {
            // Internet, ConstrainedInternet and Unknown all allow the request. Any other state
            // skips it and returns 0.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet && Connectivity.NetworkAccess != NetworkAccess.ConstrainedInternet && Connectivity.NetworkAccess != NetworkAccess.Unknown)
                return 0;
            try
            {
                return await _starterInternalApiClient.GetLastTimestampAsync(tableName);
            }
            catch (Exception ex)
            {
                _logger.Error("Error in getRemoteLastTimestamp: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns null when there is no network or the call throws, which keeps a failure distinct
        /// from an empty result.
        /// </summary>
        private async Task<List<T>?> getRemoteRecords<T>(long startTimestamp, long endTimestamp, string actionName, Dictionary<string, string>? parameters = null) where T : ITranslationsEntityDecorator
        {
            if (Connectivity.NetworkAccess != NetworkAccess.Internet && Connectivity.NetworkAccess != NetworkAccess.ConstrainedInternet && Connectivity.NetworkAccess != NetworkAccess.Unknown)
                return null;
            try
            {

                return await _starterInternalApiClient.GetRemoteRecordsAsync<T>(startTimestamp, endTimestamp, actionName, parameters);
            }
            catch (Exception ex)
            {
                _logger.Error("Error in getRemoteRecords: " + ex.Message);
                return null;
            }
        }

        [Obsolete]
        public string GetTranslationJS(string TwoLetterISOLanguageName)
        {
            throw new NotSupportedException();
        }
    }





}
