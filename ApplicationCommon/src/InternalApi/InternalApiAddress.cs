using System;
using System.Net.Http;
using System.Net.Http.Headers;
using ApplicationCommon.StarterConfiguration;

namespace ApplicationCommon.InternalApi
{
    internal static class InternalApiAddress
    {
        /// <summary>
        /// The server's address as a base for relative paths: with a closing slash, so the last
        /// segment of the address is kept. Null when no address is set.
        /// </summary>
        internal static Uri ToBaseAddress(string url)
        {
            if (string.IsNullOrEmpty(url))
                return null;

            return new Uri(url.EndsWith('/') ? url : url + "/");
        }

        internal static void SetClientApiToken(HttpClient httpClient, ClientConfiguration clientConfiguration)
        {
            string token = clientConfiguration?.ClientApiToken;
            httpClient.DefaultRequestHeaders.Authorization = string.IsNullOrEmpty(token) ? null : new AuthenticationHeaderValue("Bearer", token);
        }
    }
}
