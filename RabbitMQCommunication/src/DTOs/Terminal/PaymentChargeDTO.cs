/*
 * Transaction id and amount for a payment charge. The parameterless constructor leaves them null
 * and 0.
 */
namespace RabbitMQCommunication.DTOs.Terminal
{
    public class PaymentChargeDTO
    {
        public PaymentChargeDTO()
        {
        }

        public PaymentChargeDTO(string transactionId, decimal amount)
        {
            TransactionId = transactionId;
            Amount = amount;
        }

        public string TransactionId { get; set; }
        public decimal Amount { get; set; }
    }
}
