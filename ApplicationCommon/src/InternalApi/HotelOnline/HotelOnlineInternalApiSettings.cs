namespace ApplicationCommon.InternalApi.HotelOnline
{
    /// <summary>
    /// Bound from the configuration section of the same name.
    /// </summary>
    public class HotelOnlineInternalApiSettings
    {
        public string BaseUrl { get; set; }

        /// <summary>
        /// The address of the hotel portal that the main page shows.
        /// </summary>
        public string PortalUrl { get; set; }
    }
}
