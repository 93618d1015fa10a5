namespace NortaNor.Core.StatusBar
{
    /// <summary>
    /// Keeps the messages shown on the main page's status bar and the fiscal printer state. The
    /// services call it from any thread; the page listens to the events and draws on its own.
    /// </summary>
    public class StatusBarService
    {
        private readonly List<StatusBarRecord> _statusList = new();
        private readonly object _statusListLock = new();
        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public event EventHandler<StatusBarRecord> StatusMessageChanged;
        public event EventHandler<bool?> FiscalPrinterStatusChanged;

        /// <summary>
        /// Null until the printer loop has reported a state.
        /// </summary>
        public bool? FiscalPrinterActive { get; private set; }

        public Task ShowMessageOnStatusBar(string message, bool? isSuccess = null)
        {
            var record = new StatusBarRecord(message, isSuccess);
            lock (_statusListLock)
            {
                _statusList.Add(record);
            }
            _logger.Info("Status bar: " + message);
            StatusMessageChanged?.Invoke(this, record);
            return Task.CompletedTask;
        }

        public void SetFiscalPrinterStatus(object sender, bool? isActive)
        {
            FiscalPrinterActive = isActive;
            FiscalPrinterStatusChanged?.Invoke(sender, isActive);
        }

        /// <summary>
        /// A copy of the messages, newest first.
        /// </summary>
        public List<StatusBarRecord> GetStatusList()
        {
            lock (_statusListLock)
            {
                return Enumerable.Reverse(_statusList).ToList();
            }
        }
    }
}
