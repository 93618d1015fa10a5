namespace ApplicationCommon.InternalApi.IxtaTra
{
    /// <summary>
    /// Bound from the configuration section of the same name.
    /// </summary>
    public class IxtaTraInternalApiSettings
    {
        public string BaseUrl { get; set; }
    }
}
