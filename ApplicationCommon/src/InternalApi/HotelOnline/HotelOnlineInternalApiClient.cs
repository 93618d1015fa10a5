using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using ApplicationCommon.InternalApi.Gateway.DTO;
using ApplicationCommon.StarterConfiguration;

namespace ApplicationCommon.InternalApi.HotelOnline
{
    /// <summary>
    /// HotelOnline: the configuration of a workstation and the VAT rates of a client. Both need
    /// the client's API token; an answer other than success throws.
    /// </summary>
    public class HotelOnlineInternalApiClient
    {
        private readonly HttpClient _httpClient;

        public HotelOnlineInternalApiClient(HotelOnlineInternalApiSettings settings)
        {
            _httpClient = new HttpClient { BaseAddress = InternalApiAddress.ToBaseAddress(settings.BaseUrl) };
        }

        /// <summary>
        /// The devices of the client's position, asked for with the token given.
        /// </summary>
        public async Task<StarterConfiguration.StarterConfiguration> GetStarterConfigurationAsync(string clientApiToken, string positionToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "starter-configuration/" + System.Uri.EscapeDataString(positionToken ?? string.Empty));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", clientApiToken);
            var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<StarterConfiguration.StarterConfiguration>();
        }

        /// <summary>
        /// The VAT rates of the client, asked for with the token set by UpdateClientApiToken.
        /// </summary>
        public async Task<VATRatesDTO> GetVatRatesAsync(string clientToken)
        {
            return await _httpClient.GetFromJsonAsync<VATRatesDTO>("vat-rates/" + System.Uri.EscapeDataString(clientToken ?? string.Empty));
        }

        /// <summary>
        /// Sends the client API token of the stored client configuration with every later request;
        /// with none stored, requests go without one.
        /// </summary>
        public void UpdateClientApiToken()
        {
            InternalApiAddress.SetClientApiToken(_httpClient, ClientConfigurationStore.Load());
        }
    }
}
