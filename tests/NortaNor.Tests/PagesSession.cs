using System.Reflection;
using System.Text.Json.Nodes;
using ApplicationCommon.StarterConfiguration;
using FiscalPrinterStandIn;
using HeadlessHost;
using LiteDB;
using NortaNor.Core.Configuration;
using ServerStandIn;
using Xunit;

namespace NortaNor.Tests
{
    /// <summary>
    /// The app in the headless host, as start.sh runs it, against the server stand-in and a fiscal
    /// printer stand-in of the tests' own (started once, on free ports).
    /// </summary>
    internal sealed class PagesSession : IDisposable
    {
        internal const string Email = "recepcja@podlipami.example";
        internal const string Password = "Lipa2024!";

        internal static readonly FiscalPrinterServer Printer = new FiscalPrinterServer();
        private static readonly Lazy<string> CurrentVersionServer = new(() => StartServer("1.0.0"));
        private static readonly Lazy<string> NewerVersionServer = new(() => StartServer(null));

        private readonly StringWriter _output = new StringWriter();

        private PagesSession(string server)
        {
            Server = server;
            Environment.SetEnvironmentVariable("GatewayInternalApiSettigns__BaseUrl", server + "gateway/");
            Environment.SetEnvironmentVariable("HotelOnlineInternalApiSettings__BaseUrl", server + "hotelonline/");
            Environment.SetEnvironmentVariable("HotelOnlineInternalApiSettings__PortalUrl", server + "portal/");
            Environment.SetEnvironmentVariable("IxtaTraInternalApiSettings__BaseUrl", server + "ixtatra/");
            Environment.SetEnvironmentVariable("StarterInstallHelper__BaseUrl", server);

            // The configurations read at an earlier sign-in in this process are not the ones to use.
            foreach (var name in new[] { "_starterConfiguration", "_clientConfiguration" })
                typeof(StarterConfigurationService).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

            Platform = HeadlessPlatform.Start(MauiProgram.CreateMauiApp, _output);
        }

        internal HeadlessPlatform Platform { get; }
        internal string Server { get; }
        internal string PortalUrl => Server + "portal/";

        /// <summary>
        /// The update server offers the app's own version unless offerUpdate.
        /// </summary>
        internal static PagesSession Start(bool offerUpdate = false, string server = null)
        {
            return new PagesSession(server ?? (offerUpdate ? NewerVersionServer.Value : CurrentVersionServer.Value));
        }

        internal T Service<T>() => (T)Platform.MauiApp.Services.GetService(typeof(T));

        /// <summary>
        /// Runs a host command and returns the screen; a command the host refuses fails the test.
        /// </summary>
        internal string Do(string command)
        {
            var screen = Platform.Execute(command);
            Assert.True(screen.StartsWith("=="), $"{command}: {screen}");
            return screen;
        }

        internal string WaitFor(string text, int seconds = 30)
        {
            string screen = null;
            Assert.True(Platform.WaitUntil(() => (screen = Platform.Screen()).Contains(text), TimeSpan.FromSeconds(seconds)), $"no \"{text}\" on:\n{screen}\n{Output}");
            return screen;
        }

        internal string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        /// <summary>
        /// Signs in in English, as a user of the stand-in's first account.
        /// </summary>
        internal string SignIn()
        {
            WaitFor("Picker");
            Do("pick 4 English");
            Do("type 1 " + Email);
            Do("type 2 " + Password);
            Do("click 3");
            // The portal's tab fades in before it shows.
            return WaitFor("Web view ");
        }

        internal static ClientConfiguration StoredClientConfiguration()
        {
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxtaTra", "liteDB.db");
            using var db = new LiteDatabase($"Filename={file};Connection=Shared;");
            return db.GetCollection<ClientConfiguration>().FindAll().FirstOrDefault();
        }

        public void Dispose()
        {
            Platform.Dispose();
        }

        internal static string DataFile(string name) => Path.Combine(Path.GetDirectoryName(StandInServer.DefaultDataFile), name);

        /// <summary>
        /// The stand-in's own data, with the fiscal printer at the tests' stand-in, no card reader
        /// and, when latestVersion is given, that version on offer; the server reads the file again
        /// for each request.
        /// </summary>
        internal static string StartServer(string latestVersion, string dataFileName = null)
        {
            var data = JsonNode.Parse(File.ReadAllText(StandInServer.DefaultDataFile));
            foreach (var position in data["Clients"].AsArray().SelectMany(client => client["Positions"].AsArray()))
            {
                var configuration = position["StarterConfiguration"];
                if ((string)configuration["FiscalPrinterConnectionsSettings"]["PrinterType"] == "NovitusHDe")
                    configuration["FiscalPrinterConnectionsSettings"]["ConnectionParameters"] = "127.0.0.1:" + Printer.Port;
                configuration["CardReaderSettings"]["ConnectionParameters"] = "";
            }
            data["Installation"]["LatestVersion"] = latestVersion ?? (string)data["Installation"]["LatestVersion"];

            var dataFile = DataFile(dataFileName ?? $"pages-{latestVersion ?? "newer"}.json");
            File.WriteAllText(dataFile, data.ToJsonString());
            return StandInServer.Start(0, dataFile);
        }
    }
}
