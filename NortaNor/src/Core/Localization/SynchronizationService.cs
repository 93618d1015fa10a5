/*
 * Starts background downloads of translation languages and texts at most once per twenty-minute
 * window. Synchronize checks the static last-run time and the in-progress flag, then asks the
 * language service whether either table has newer server data. If so, it hands the downloads to a
 * fire-and-forget task, which stamps the time and clears the flag when it finishes. The static
 * fields are shared by every instance, so one running task turns away callers from any instance.
 */
using ApplicationCommon.InternalApi.Gateway;
using ApplicationCommon.InternalApi.Gateway.DTO.Synchronization;
using ApplicationCommon.Localization;
using ApplicationCommon.Translations;
using NLog;

namespace NortaNor.Core.Localization
{
    public class SynchronizationService : ISynchronizationService
    {
        private readonly ISystemLanguageService _systemLanguageService;
        private readonly GatewayInternalApiClient _gatewayInternalApiClient;
        private readonly ILogger _logger;

        /// <summary>
        /// Defaults to DateTime.MinValue, so the first call passes the twenty-minute check.
        /// </summary>
        private static DateTime lastSynchronizationDatetime = new DateTime();
        private static bool synchronizationInProgressStatus = false;

        private static long lastTimeStampTranslationsLanguages = 0;
        private static long lastTimeStampTranslationsTexts = 0;
        public SynchronizationService(GatewayInternalApiClient gatewayInternalApiClient, ILogger logger, ISystemLanguageService systemLanguageService)
        {
            _gatewayInternalApiClient = gatewayInternalApiClient;
            _logger = logger;
            _systemLanguageService = systemLanguageService;
        }

        public async Task Synchronize()
        {
            // Example: with a last run at 10:00 and now 10:15, the cutoff is 10:15 minus 20
            // minutes, which is 9:55. That is not after 10:00, so nothing happens until after
            // 10:20.
            if (lastSynchronizationDatetime < DateTime.Now.AddMinutes(-20) && synchronizationInProgressStatus == false)
            {
                // The language service keeps the timestamps of what it last stored, so only newer
                // data on the server starts a download.
                bool languagesShouldBeUpdated = await _systemLanguageService.TranslationsLanguagesShouldBeUpdated();
                bool textsShouldBeUpdated = await _systemLanguageService.TranslationsTextsShouldBeUpdated();

                if (languagesShouldBeUpdated || textsShouldBeUpdated)
                {
                    // Set before the task starts, so a call that arrives while downloads run is
                    // turned away by the flag check.
                    synchronizationInProgressStatus = true;

                    _ = Task.Run(async () =>
                      {
                          // Languages are synced before texts because the text sync walks the
                          // stored language list.
                          if (languagesShouldBeUpdated)
                          {
                              await _systemLanguageService.SynchronizeTranlsationsLanguages();
                          }

                          if (textsShouldBeUpdated)
                          {
                              await _systemLanguageService.SynchronizeTranlsationsTexts();
                          }

                          lastSynchronizationDatetime = DateTime.Now;
                          synchronizationInProgressStatus = false;
                      }
                    );
                }

            }
        }
        public async Task<bool> TranslationsLanguagesShouldBeUpdated()
        {
            long lastTimeStamp = await getRemoteLastTimestamp(SynchronizableTableNames.TranslationsLanguages);

            if (lastTimeStampTranslationsLanguages < lastTimeStamp)
            {
                return true;
            }
            return false;
        }
        public async Task<bool> TranslationsTextsShouldBeUpdated()
        {
            long lastTimeStamp = await getRemoteLastTimestamp(SynchronizableTableNames.TranslatedTextsTables);

            if (lastTimeStampTranslationsTexts < lastTimeStamp)
            {
                return true;
            }
            return false;
        }

        private async Task<long> getRemoteLastTimestamp(SynchronizableTableNames tableName)
        {
            // Only full Internet access counts here. Any other state yields 0, which is not
            // greater than the counters, so no update is reported.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                return 0;

            return await _gatewayInternalApiClient.GetLastTimestampAsync(tableName);
        }

    }
}
