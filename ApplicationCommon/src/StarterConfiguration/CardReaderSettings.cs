namespace ApplicationCommon.StarterConfiguration
{
    /// <summary>
    /// How the card reader is reached.
    /// </summary>
    public class CardReaderSettings
    {
        /// <summary>
        /// "host:port" for TCP or "PORT,baud" for a serial port; empty when there is no reader.
        /// </summary>
        public string ConnectionParameters { get; set; } = string.Empty;
    }
}
