using ApplicationCommon.StarterConfiguration;

namespace NortaNor.Core
{
    internal static class QeueNameCompositor
    {
        private const string _separator = "_";

        /// <summary>
        /// Builds "ClientToken_PositionToken", giving one queue name per client and workstation;
        /// the _separator constant is not used here.
        /// </summary>
        internal static string Compose(ClientConfiguration parametry)
        {
            string nazevParovaciFronty = string.Format("{0}_{1}", parametry.ClientToken, parametry.PositionToken);

            return (nazevParovaciFronty);
        }
    }
}
