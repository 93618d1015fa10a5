namespace ApplicationCommon.StarterConfiguration
{
    /// <summary>
    /// Which fiscal printer the workstation has and how it is reached.
    /// </summary>
    public class FiscalPrinterConnectionsSettings
    {
        /// <summary>
        /// "NovitusHDe" or "Virtual"; empty when there is no fiscal printer.
        /// </summary>
        public string PrinterType { get; set; } = string.Empty;

        /// <summary>
        /// "host:port" for TCP or "PORT,baud" for a serial port.
        /// </summary>
        public string ConnectionParameters { get; set; } = string.Empty;

        /// <summary>
        /// The printer's number of the VAT rate that is exempt.
        /// </summary>
        public byte ExemptVatRateNumber { get; set; }
    }
}
