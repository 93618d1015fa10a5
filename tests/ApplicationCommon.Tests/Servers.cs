using ServerStandIn;

namespace ApplicationCommon.Tests
{
    /// <summary>
    /// The server stand-in with the data it ships with, started once for all tests.
    /// </summary>
    internal static class Servers
    {
        private static readonly Lazy<string> _address = new(() => StandInServer.Start());

        internal static string Address => _address.Value;
        internal static string Gateway => Address + "gateway";
        internal static string HotelOnline => Address + "hotelonline";
    }
}
