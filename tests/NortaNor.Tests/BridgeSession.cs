using System.Reflection;
using System.Text.Json.Nodes;
using CardReaderStandIn;
using FiscalPrinterStandIn;
using HeadlessHost;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using NLog;
using NortaNor.Core;
using NortaNor.Core.Configuration;
using NortaNor.Core.StatusBar;
using RabbitMQ.Client;
using RabbitMQCommunication.Commands;
using RabbitMQCommunication.Common;
using ServerStandIn;
using Xunit;

namespace NortaNor.Tests
{
    [CollectionDefinition("Bridge")]
    public class BridgeCollection : ICollectionFixture<BridgeSession>
    {
    }

    /// <summary>
    /// The app in the headless host, signed in at a position of its own (a client token new for each
    /// run, so its queue and its printed-documents records are new), with the server, fiscal printer
    /// and card reader stand-ins in-process on free ports. The tests play the back office: they send
    /// commands to the position's queue and read the replies.
    /// </summary>
    public sealed class BridgeSession : IDisposable
    {
        internal const string PositionToken = "RECEPCJA1";

        internal readonly FiscalPrinterServer Printer = new FiscalPrinterServer();
        internal readonly CardReaderDevice CardReader = new CardReaderDevice();
        internal readonly string ClientToken = "BRIDGE" + Guid.NewGuid().ToString("N")[..8];
        internal readonly string PrinterName;
        internal readonly string PortalUrl;
        internal string DataFile { get; private set; }
        internal readonly HeadlessPlatform Platform;
        private readonly RabbitMqConnectionProvider _broker;

        public BridgeSession()
        {
            PrinterName = "Bridge-" + ClientToken;
            var server = StartServer();
            PortalUrl = server + "portal/";
            var settings = new Dictionary<string, string>
            {
                ["GatewayInternalApiSettigns__BaseUrl"] = "gateway/", ["HotelOnlineInternalApiSettings__BaseUrl"] = "hotelonline/",
                ["HotelOnlineInternalApiSettings__PortalUrl"] = "portal/", ["IxtaTraInternalApiSettings__BaseUrl"] = "ixtatra/", ["StarterInstallHelper__BaseUrl"] = "",
            };
            foreach (var (name, path) in settings)
                Environment.SetEnvironmentVariable(name, server + path);

            // What an earlier app in this process left in static fields: its configurations and a
            // shutdown request from its closed window.
            foreach (var name in new[] { "_starterConfiguration", "_clientConfiguration" })
                typeof(StarterConfigurationService).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            ResetShutdown();

            Platform = HeadlessPlatform.Start(MauiProgram.CreateMauiApp);
            WaitFor(() => Platform.Screen().Contains("Picker"), "sign-in page");
            foreach (var command in new[] { "pick 4 English", "type 1 recepcja@podlipami.example", "type 2 Lipa2024!", "click 3" })
                Platform.Execute(command);

            _broker = new RabbitMqConnectionProvider(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["RabbitMq:HostName"] = "localhost", ["RabbitMq:UserName"] = "guest", ["RabbitMq:Password"] = "guest",
                ["RabbitMq:Port"] = "5672", ["RabbitMq:CommandTimeoutSeconds"] = "90",
            }).Build(), LogManager.GetLogger("BridgeTests"));
            // The main page starts the device loops and then consumes the queue.
            WaitFor(() => ConsumerCount() > 0, "consumer of " + QueueName, 60);
        }

        internal string QueueName => ClientToken + "_" + PositionToken;

        internal T Service<T>() => (T)Platform.MauiApp.Services.GetService(typeof(T));

        internal List<string> StatusMessages => Service<StatusBarService>().GetStatusList().Select(r => r.Text).ToList();

        /// <summary>
        /// Sends the command as the back office does and returns the reply's object.
        /// </summary>
        internal JObject Send<T>(RabbitMQCommandType commandType, T command) where T : ICommandObjectDecorator
        {
            using var backOffice = new BackOffice(_broker, ClientToken);
            var reply = backOffice.sendCommandAndWait(commandType, command) as JObject;
            Assert.True(reply != null, $"no reply to {commandType}");
            return reply;
        }

        internal BackOffice NewBackOffice() => new BackOffice(_broker, ClientToken);

        internal IModel NewChannel() => _broker.GetConnectionAsync().GetAwaiter().GetResult().CreateModel();

        internal static void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "waited in vain for " + what);
                Thread.Sleep(100);
            }
        }

        private uint ConsumerCount()
        {
            using var channel = NewChannel();
            try
            {
                return channel.QueueDeclarePassive(QueueName).ConsumerCount;
            }
            catch (RabbitMQ.Client.Exceptions.OperationInterruptedException)
            {
                return 0;
            }
        }

        private static void ResetShutdown()
        {
            typeof(ApplicationShutdown).GetField("_isShutdownRequested", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        public void Dispose()
        {
            Platform.Dispose();
            ResetShutdown();
            using (var channel = NewChannel())
                channel.QueueDelete(QueueName);
            _broker.Dispose();
            Printer.Dispose();
            CardReader.Dispose();
        }

        /// <summary>
        /// The stand-in's own data with the first client under this run's token: its first position
        /// prints to this run's printer name and reaches the tests' printer and card reader. Its VAT
        /// symbols for 23% and 8% are swapped, so a printed line shows whose table it was given.
        /// </summary>
        private string StartServer()
        {
            var data = JsonNode.Parse(File.ReadAllText(StandInServer.DefaultDataFile));
            var client = data["Clients"][0];
            client["ClientToken"] = ClientToken;
            foreach (var rate in client["VatRates"].AsArray())
            {
                if ((string)rate["VAT_Symbol"] is "A" or "B")
                    rate["VAT_Symbol"] = (string)rate["VAT_Symbol"] == "A" ? "B" : "A";
            }
            var position = client["Positions"][0];
            position["Printer"] = PrinterName;
            position["StarterConfiguration"]["FiscalPrinterConnectionsSettings"]["ConnectionParameters"] = "127.0.0.1:" + Printer.Port;
            position["StarterConfiguration"]["CardReaderSettings"]["ConnectionParameters"] = "127.0.0.1:" + CardReader.Port;
            data["Installation"]["LatestVersion"] = "1.0.0";

            DataFile = Path.Combine(Path.GetDirectoryName(StandInServer.DefaultDataFile), "bridge.json");
            File.WriteAllText(DataFile, data.ToJsonString());
            return StandInServer.Start(0, DataFile);
        }

        /// <summary>
        /// The back office's side of the position, as the messaging library's example has it.
        /// </summary>
        internal sealed class BackOffice : RabbitMqCommandHelper
        {
            internal BackOffice(RabbitMqConnectionProvider broker, string clientToken)
                : base(LogManager.GetLogger("BridgeTests"), clientToken, PositionToken, null, broker, clientToken + "_" + PositionToken + "_backOffice")
            {
            }

            internal string ReplyQueue => _replyChannel;

            internal Task<bool> SendAndForget<T>(RabbitMQCommandType commandType, T command) where T : ICommandObjectDecorator
                => sendCommandAndCallback(commandType, command);
        }
    }
}
