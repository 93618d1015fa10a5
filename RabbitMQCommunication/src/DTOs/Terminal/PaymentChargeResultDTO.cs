/*
 * Payment charge result that adds a payment id, authentication type and extra information to
 * ResultDTO. The base constructor handles the rest, so an empty transaction id still becomes "0".
 */
namespace RabbitMQCommunication.DTOs.Terminal
{
    public class PaymentChargeResultDTO : ResultDTO
    {
        public PaymentChargeResultDTO(int commandId, bool isSucces, int paymentId, string authenticationType, string additionalInformation, string errorMessag = null, string transactionId = null, string data = null) : base(commandId, isSucces, errorMessag, transactionId, data)
        {
            PaymentId = paymentId;
            AuthenticationType = authenticationType;
            AdditionalInformation = additionalInformation;
        }

        public int PaymentId { get; set; }
        public string AuthenticationType { get; set; }
        public string AdditionalInformation { get; set; }
    }
}
