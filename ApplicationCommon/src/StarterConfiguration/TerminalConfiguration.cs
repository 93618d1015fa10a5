/*
 * Payment terminal settings carried inside the StarterConfiguration that HotelOnline returns; the
 * parameterless constructor lets JSON deserialization build it, while the other sets every
 * property at once.
 */
namespace ApplicationCommon.StarterConfiguration
{
    /// <summary>
    /// The payment terminal of the workstation.
    /// </summary>
    public class TerminalConfiguration
    {
        public TerminalConfiguration()
        {
        }

        public TerminalConfiguration(int terminalType, string connectionParameters, string password, bool? printMerchantReceipt, bool? printCustomerReceipt, bool isActive)
        {
            TerminalType = terminalType;
            ConnectionParameters = connectionParameters;
            Password = password;
            PrintMerchantReceipt = printMerchantReceipt;
            PrintCustomerReceipt = printCustomerReceipt;
            IsActive = isActive;
        }

        public int TerminalType { get; set; }
        public string ConnectionParameters { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Nullable, so when JSON carries no value for either receipt flag it stays null rather
        /// than becoming false.
        /// </summary>
        public bool? PrintMerchantReceipt { get; set; }
        public bool? PrintCustomerReceipt { get; set; }
        public bool IsActive { get; set; }
    }
}
