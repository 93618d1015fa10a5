using System.Net.Http;

namespace ApplicationCommon.InternalApi.IxtaTra
{
    /// <summary>
    /// The HTTP client for the IxtaTra server; callers send their requests through httpClient.
    /// </summary>
    public class IxtaTraInternalApiClient
    {
        public HttpClient httpClient { get; }

        public IxtaTraInternalApiClient(IxtaTraInternalApiSettings settings)
        {
            httpClient = new HttpClient { BaseAddress = InternalApiAddress.ToBaseAddress(settings.BaseUrl) };
        }
    }
}
