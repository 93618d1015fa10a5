using ApplicationCommon.InstallHelper;
using Xunit;

namespace ApplicationCommon.Tests
{
    public class UpdateTests
    {
        [Fact]
        public async Task AnOlderVersionIsOfferedThePackageOfTheLatest()
        {
            StarterInstallHelper.BaseUrl = Servers.Address;

            Assert.True(await StarterInstallHelper.IsUpdateAvailable(new Version(1, 0, 9, 9)));
            string url = await StarterInstallHelper.GetUrlToLastInstallationPackage();
            using var http = new HttpClient();
            Assert.Equal("NortaNor 1.1.0 installation package (stand-in)\n", await http.GetStringAsync(url));
        }

        [Fact]
        public async Task TheLatestOrANewerVersionIsNotOfferedAnUpdate()
        {
            StarterInstallHelper.BaseUrl = Servers.Address;

            Assert.False(await StarterInstallHelper.IsUpdateAvailable(new Version(1, 1, 0, 0)));
            Assert.False(await StarterInstallHelper.IsUpdateAvailable(new Version(1, 1)));
            Assert.False(await StarterInstallHelper.IsUpdateAvailable(new Version(1, 2, 0)));
        }

        [Fact]
        public async Task AnUpdateServerThatDoesNotAnswerThrows()
        {
            StarterInstallHelper.BaseUrl = Servers.Silent();

            await Assert.ThrowsAsync<HttpRequestException>(() => StarterInstallHelper.IsUpdateAvailable(new Version(1, 0)));
        }
    }
}
