using ApplicationCommon.InternalApi.HotelOnline;
using ApplicationCommon.StarterConfiguration;
using LiteDB;
using Xunit;

namespace ApplicationCommon.Tests
{
    public class StarterConfigurationTests : IDisposable
    {
        /// <summary>
        /// A new name per instance, and xUnit builds one instance per test, so no test sees
        /// another's stored configuration.
        /// </summary>
        private readonly string _databaseFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private readonly HotelOnlineInternalApiClient _client = new(new HotelOnlineInternalApiSettings { BaseUrl = Servers.HotelOnline });

        public StarterConfigurationTests()
        {
            ClientConfigurationStore.DatabaseFile = _databaseFile;
        }

        public void Dispose()
        {
            File.Delete(_databaseFile);
        }

        /// <summary>
        /// Stores the client configuration the way the program does after a sign-in.
        /// </summary>
        private void signIn(string clientToken, string clientApiToken, string positionToken)
        {
            // Connection=Shared makes LiteDB open the file only for each operation, so the store
            // can open the same file too.
            using var db = new LiteDatabase("Filename=" + _databaseFile + ";Connection=Shared;");
            var collection = db.GetCollection<ClientConfiguration>();
            // Clearing first leaves exactly one configuration, as a repeated sign-in would.
            collection.DeleteAll();
            collection.Insert(new ClientConfiguration(clientToken, clientApiToken, positionToken, "", "", "Recepcja-Laser", "pl"));
        }

        [Fact]
        public async Task TheStarterConfigurationAndTheVatRatesOfTheSignedInClient()
        {
            signIn("HPL01", "hpl-api-5f2c9e71", "RECEPCJA1");
            _client.UpdateClientApiToken();

            var starter = await _client.GetStarterConfigurationAsync("hpl-api-5f2c9e71", "RECEPCJA1");
            var vatRates = await _client.GetVatRatesAsync("HPL01");

            Assert.Equal(("NovitusHDe", "127.0.0.1:6001", (byte)7), (starter.FiscalPrinterConnectionsSettings.PrinterType,
                starter.FiscalPrinterConnectionsSettings.ConnectionParameters, starter.FiscalPrinterConnectionsSettings.ExemptVatRateNumber));
            Assert.Equal("127.0.0.1:6002", starter.CardReaderSettings.ConnectionParameters);
            // Each rate is written as symbol and percent, so five rates give "A23 B8 C5 D0 G0", in
            // the order the server returns them.
            Assert.Equal("A23 B8 C5 D0 G0", string.Join(" ", vatRates.VATRates.Select(x => x.VAT_Symbol + x.VAT_Procent)));
            Assert.Equal(new[] { "G" }, vatRates.VATRates.Where(x => x.VAT_CzyZwolniona).Select(x => x.VAT_Symbol));
            Assert.Equal(new DateTime(2011, 1, 1), vatRates.VATRates[0].VAT_DataOd);
        }
    }
}
