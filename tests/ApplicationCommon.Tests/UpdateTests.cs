using ApplicationCommon.InstallHelper;
using Xunit;

namespace ApplicationCommon.Tests
{
    public class UpdateTests
    {
        [Fact]
        public async Task TheLatestOrANewerVersionIsNotOfferedAnUpdate()
        {
            StarterInstallHelper.BaseUrl = Servers.Address;

            Assert.False(await StarterInstallHelper.IsUpdateAvailable(new Version(1, 1, 0, 0)));
            Assert.False(await StarterInstallHelper.IsUpdateAvailable(new Version(1, 1)));
            Assert.False(await StarterInstallHelper.IsUpdateAvailable(new Version(1, 2, 0)));
        }
    }
}
