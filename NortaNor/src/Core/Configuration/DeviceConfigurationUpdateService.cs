namespace NortaNor.Core.Configuration
{
    /// <summary>
    /// Fetches the position's starter configuration again and restarts the device loops with it.
    /// </summary>
    public class DeviceConfigurationUpdateService
    {
        private readonly StarterConfigurationService _starterConfigurationService;
        private readonly MainDeviceLoopManager _mainDeviceLoopManager;
        private readonly NLog.ILogger _logger;

        public DeviceConfigurationUpdateService(StarterConfigurationService starterConfigurationService, MainDeviceLoopManager mainDeviceLoopManager, NLog.ILogger logger)
        {
            _starterConfigurationService = starterConfigurationService ?? throw new ArgumentNullException(nameof(starterConfigurationService));
            _mainDeviceLoopManager = mainDeviceLoopManager ?? throw new ArgumentNullException(nameof(mainDeviceLoopManager));
            _logger = logger;
        }

        /// <summary>
        /// False when the configuration could not be fetched; the loops then keep running as they
        /// were.
        /// </summary>
        public Task<bool> UpdateConfiguration()
        {
            // InitializeStarterConfiguration waits for the server synchronously, so it runs off the
            // caller's thread.
            return Task.Run(() =>
            {
                if (!_starterConfigurationService.InitializeStarterConfiguration())
                {
                    _logger.Warn("Nie udało się pobrać konfiguracji stanowiska");
                    return false;
                }

                _mainDeviceLoopManager.Stop();
                _mainDeviceLoopManager.Start();
                return true;
            });
        }
    }
}
