using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using ApplicationCommon.InternalApi;

namespace ApplicationCommon.InstallHelper
{
    /// <summary>
    /// Asks the update server for the latest version of the program and its installation package.
    /// </summary>
    public static class StarterInstallHelper
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// The update server's address; the program sets it at start from its configuration.
        /// </summary>
        public static string BaseUrl { get; set; }

        public static async Task<bool> IsUpdateAvailable(Version version)
        {
            var latest = await getLatestInstallation();
            return fourParts(Version.Parse(latest.Version)) > fourParts(version);
        }

        public static async Task<string> GetUrlToLastInstallationPackage()
        {
            return (await getLatestInstallation()).PackageUrl;
        }

        private static async Task<LatestInstallation> getLatestInstallation()
        {
            return await _httpClient.GetFromJsonAsync<LatestInstallation>(new Uri(InternalApiAddress.ToBaseAddress(BaseUrl), "install/latest"));
        }

        /// <summary>
        /// "1.1" and "1.1.0.0" are the same version.
        /// </summary>
        private static Version fourParts(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }

        private class LatestInstallation
        {
            public string Version { get; set; }
            public string PackageUrl { get; set; }
        }
    }
}
