/*
 * Refund result that adds a payment id and extra information to ResultDTO. The base constructor
 * handles the rest, so a missing transaction id becomes "0".
 */
namespace RabbitMQCommunication.DTOs.Terminal
{
    public class RefundResultDTO : ResultDTO
    {
        public RefundResultDTO(int commandId, bool isSucces, int paymentId, string additionalInformation, string errorMessag = null, string transactionId = null, string data = null) : base(commandId, isSucces, errorMessag, transactionId, data)
        {
            PaymentId = paymentId;
            AdditionalInformation = additionalInformation;
        }

        public int PaymentId { get; set; }
        public string AdditionalInformation { get; set; }
    }
}
