namespace ApplicationCommon.InternalApi.Gateway.DTO
{
    /// <summary>
    /// The gateway's answer to a sign-in: the reason when it is refused, else what the client
    /// configuration is made of.
    /// </summary>
    public class GatewwayCredentialValidationResultDTO
    {
        public bool IsValid { get; set; }
        public GatewwayCredentialValidationResultDTOFaliureReason FaliureReason { get; set; }
        public string ClientToken { get; set; }
        public string ClientApiToken { get; set; }
        public string PositionToken { get; set; }
        public string Email { get; set; }
        public string PositionName { get; set; }
        public string Printer { get; set; }
    }
}
