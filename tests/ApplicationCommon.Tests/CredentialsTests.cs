using ApplicationCommon.InternalApi.Gateway;
using ApplicationCommon.InternalApi.Gateway.DTO;
using ApplicationCommon.StarterConfiguration;
using Xunit;

namespace ApplicationCommon.Tests
{
    public class CredentialsTests
    {
        [Fact]
        public async Task ValidCredentialsGiveTheClientConfiguration()
        {
            var client = new GatewayInternalApiClient(new GatewayInternalApiSettigns { BaseUrl = Servers.Gateway });

            var result = await client.ValidateCredentialsAsync("Recepcja@PodLipami.example", "Lipa2024!");
            var configuration = new ClientConfiguration(result, "pl");

            Assert.True(result.IsValid);
            Assert.True(configuration.AreDefinded());
            Assert.Equal(("HPL01", "hpl-api-5f2c9e71", "RECEPCJA1", "Recepcja-Laser", "pl"),
                (configuration.ClientToken, configuration.ClientApiToken, configuration.PositionToken, configuration.Printer, configuration.CurrentCultureName));
        }

        [Theory]
        [InlineData("nikt@podlipami.example", "Lipa2024!", GatewwayCredentialValidationResultDTOFaliureReason.EmailNotFound)]
        [InlineData("recepcja@podlipami.example", "lipa2024!", GatewwayCredentialValidationResultDTOFaliureReason.PasswordIncorect)]
        [InlineData("nocna.zmiana@podlipami.example", "Nocna2024!", GatewwayCredentialValidationResultDTOFaliureReason.CredentialsUnvalidFromHotel)]
        public async Task RefusedCredentialsGiveTheirReason(string email, string password, GatewwayCredentialValidationResultDTOFaliureReason reason)
        {
            var client = new GatewayInternalApiClient(new GatewayInternalApiSettigns { BaseUrl = Servers.Gateway });

            var result = await client.ValidateCredentialsAsync(email, password);

            Assert.False(result.IsValid);
            Assert.Equal(reason, result.FaliureReason);
            Assert.False(new ClientConfiguration(result, "pl").AreDefinded());
        }

        [Fact]
        public async Task AGatewayThatDoesNotAnswerGivesTheExceptionReason()
        {
            var client = new GatewayInternalApiClient(new GatewayInternalApiSettigns { BaseUrl = Servers.Silent() });

            var result = await client.ValidateCredentialsAsync("recepcja@podlipami.example", "Lipa2024!");

            Assert.False(result.IsValid);
            Assert.Equal(GatewwayCredentialValidationResultDTOFaliureReason.Exception, result.FaliureReason);
        }
    }
}
