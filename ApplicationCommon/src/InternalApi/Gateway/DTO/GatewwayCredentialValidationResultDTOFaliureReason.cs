using System.Text.Json.Serialization;

namespace ApplicationCommon.InternalApi.Gateway.DTO
{
    /// <summary>
    /// Sent by the gateway by name.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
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
