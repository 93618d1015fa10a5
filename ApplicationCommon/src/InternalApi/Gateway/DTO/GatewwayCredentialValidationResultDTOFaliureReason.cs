namespace ApplicationCommon.InternalApi.Gateway.DTO
{
    public enum GatewwayCredentialValidationResultDTOFaliureReason
    {
        None,
        /// <summary>
        /// The gateway could not be asked or did not give an answer.
        /// </summary>
        Exception,
        EmailNotFound,
        PasswordIncorect,
        /// <summary>
        /// The hotel has not let this account sign in at a workstation.
        /// </summary>
        CredentialsUnvalidFromHotel,
    }
}
