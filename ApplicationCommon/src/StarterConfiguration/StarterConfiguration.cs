namespace ApplicationCommon.StarterConfiguration
{
    /// <summary>
    /// The devices of one workstation, as HotelOnline keeps them for its position.
    /// </summary>
    public class StarterConfiguration
    {
        public FiscalPrinterConnectionsSettings FiscalPrinterConnectionsSettings { get; set; }
        public CardReaderSettings CardReaderSettings { get; set; }
        public TerminalConfiguration TerminalConfiguration { get; set; }
    }
}
