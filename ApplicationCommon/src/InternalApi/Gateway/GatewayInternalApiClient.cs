using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using ApplicationCommon.Interfaces;
using ApplicationCommon.InternalApi.Gateway.DTO;
using ApplicationCommon.InternalApi.Gateway.DTO.Synchronization;
using ApplicationCommon.StarterConfiguration;

namespace ApplicationCommon.InternalApi.Gateway
{
    /// <summary>
    /// The gateway: sign-in and the translations tables.
    /// </summary>
    public class GatewayInternalApiClient
    {
        private readonly HttpClient _httpClient;

        public GatewayInternalApiClient(GatewayInternalApiSettigns settings)
        {
            _httpClient = new HttpClient { BaseAddress = InternalApiAddress.ToBaseAddress(settings.BaseUrl) };
        }

        /// <summary>
        /// A refusal comes back with its reason; a gateway that cannot be asked or answers with an
        /// error gives the Exception reason.
        /// </summary>
        public async Task<GatewwayCredentialValidationResultDTO> ValidateCredentialsAsync(string email, string password)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("credentials/validate", new { email, password });
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadFromJsonAsync<GatewwayCredentialValidationResultDTO>();
            }
            catch (Exception)
            {
                return new GatewwayCredentialValidationResultDTO { IsValid = false, FaliureReason = GatewwayCredentialValidationResultDTOFaliureReason.Exception };
            }
        }

        /// <summary>
        /// The newest timestamp among the records of the table.
        /// </summary>
        public async Task<long> GetLastTimestampAsync(SynchronizableTableNames tableName)
        {
            return await _httpClient.GetFromJsonAsync<long>("synchronization/" + tableName + "/last-timestamp");
        }

        /// <summary>
        /// The records that the gateway's action gives with a timestamp after startTimestamp and
        /// up to endTimestamp; parameters go along in the query.
        /// </summary>
        public async Task<List<T>> GetRemoteRecordsAsync<T>(long startTimestamp, long endTimestamp, string actionName, Dictionary<string, string> parameters = null) where T : ITranslationsEntityDecorator
        {
            var query = new Dictionary<string, string>
            {
                { "startTimestamp", startTimestamp.ToString() },
                { "endTimestamp", endTimestamp.ToString() },
            };
            foreach (var parameter in parameters ?? new Dictionary<string, string>())
            {
                query[parameter.Key] = parameter.Value;
            }
            string queryString = string.Join("&", query.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value ?? string.Empty)));

            return await _httpClient.GetFromJsonAsync<List<T>>("synchronization/" + Uri.EscapeDataString(actionName) + "?" + queryString);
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
