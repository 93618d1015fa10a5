using ApplicationCommon.StarterConfiguration;

namespace NortaNor.Core
{
    internal static class QeueNameCompositor
    {
        private const string _separator = "_";

        /// <summary>
        /// Builds "ClientToken_PositionToken", giving one queue name per client and workstation.
        /// </summary>
        internal static string Compose(ClientConfiguration parametry)
        {
            return parametry.ClientToken + _separator + parametry.PositionToken;
        }
    }
}
