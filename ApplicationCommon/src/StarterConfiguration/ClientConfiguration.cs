using ApplicationCommon.InternalApi.Gateway.DTO;

namespace ApplicationCommon.StarterConfiguration
{
    /// <summary>
    /// Who is signed in at this workstation, kept in LiteDB (collection ClientConfiguration of
    /// liteDB.db) as its only record.
    /// </summary>
    public class ClientConfiguration
    {
        public ClientConfiguration()
        {
        }

        public ClientConfiguration(GatewwayCredentialValidationResultDTO credentialValidationResult, string currentCultureName)
            : this(credentialValidationResult.ClientToken, credentialValidationResult.ClientApiToken, credentialValidationResult.PositionToken,
                  credentialValidationResult.Email, credentialValidationResult.PositionName, credentialValidationResult.Printer, currentCultureName)
        {
        }

        public ClientConfiguration(string clientToken, string clientApiToken, string positionToken, string email, string positionName, string printer, string currentCultureName)
        {
            ClientToken = clientToken;
            ClientApiToken = clientApiToken;
            PositionToken = positionToken;
            Email = email;
            PositionName = positionName;
            Printer = printer;
            CurrentCultureName = currentCultureName;
        }

        public int Id { get; set; }
        public string ClientToken { get; set; }
        public string ClientApiToken { get; set; }
        public string PositionToken { get; set; }
        public string Email { get; set; }
        public string PositionName { get; set; }

        /// <summary>
        /// The name of the printer that PDFs and receipts go to.
        /// </summary>
        public string Printer { get; set; }
        public string CurrentCultureName { get; set; }

        /// <summary>
        /// True when the tokens the servers and the queue need are all there.
        /// </summary>
        public bool AreDefinded()
        {
            return !string.IsNullOrEmpty(ClientToken) && !string.IsNullOrEmpty(ClientApiToken) && !string.IsNullOrEmpty(PositionToken);
        }
    }
}
