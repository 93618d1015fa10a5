// Part of the stand-in for the sign-in service and the maker's servers: the data it answers from.
using System.Text.Json;

namespace ServerStandIn
{
    /// <summary>
    /// What the stand-in serves, as its data file holds it. Parts it only hands on stay JSON.
    /// </summary>
    public class ServerData
    {
        public List<Client> Clients { get; set; } = new();
        public List<JsonElement> Languages { get; set; } = new();
        public List<JsonElement> TranslatedTexts { get; set; } = new();
        public Dictionary<string, string> ReportSchemes { get; set; } = new();
        public InstallationPackage Installation { get; set; } = new();
        /// <summary>
        /// The hotel portal's page, served for every address under /portal/.
        /// </summary>
        public string Portal { get; set; }
        /// <summary>
        /// Documents under /portal/ by their path there, in base64.
        /// </summary>
        public Dictionary<string, string> PortalDocuments { get; set; } = new();

        public class Client
        {
            public string Name { get; set; }
            public string ClientToken { get; set; }
            public string ClientApiToken { get; set; }
            public List<JsonElement> VatRates { get; set; } = new();
            public List<Position> Positions { get; set; } = new();
            public List<Account> Accounts { get; set; } = new();
        }

        public class Position
        {
            public string PositionToken { get; set; }
            public string Name { get; set; }
            public string Printer { get; set; }
            public JsonElement StarterConfiguration { get; set; }
        }

        public class Account
        {
            public string Email { get; set; }
            public string Password { get; set; }
            /// <summary>
            /// False when the hotel does not let this account sign in at a workstation.
            /// </summary>
            public bool HotelConsent { get; set; }
            public string PositionToken { get; set; }
        }

        public class InstallationPackage
        {
            public string LatestVersion { get; set; }
            /// <summary>
            /// The package file, relative to the data file.
            /// </summary>
            public string PackageFile { get; set; }
        }
    }
}
