namespace ApplicationCommon.InternalApi.Gateway
{
    /// <summary>
    /// Bound from the configuration section of the same name.
    /// </summary>
    public class GatewayInternalApiSettigns
    {
        public string BaseUrl { get; set; }
    }
}
