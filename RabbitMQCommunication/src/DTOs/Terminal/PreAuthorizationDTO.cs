/*
 * Transaction id and amount for a pre-authorization, both set by the only constructor.
 */
namespace RabbitMQCommunication.DTOs.Terminal
{
    public class PreAuthorizationDTO
    {
        public PreAuthorizationDTO(string transactionId, decimal amount)
        {
            TransactionId = transactionId;
            Amount = amount;
        }

        public string TransactionId { get; set; }
        public decimal Amount { get; set; }
    }
}
