/*
 * Transaction id and amount to refund, both set by the only constructor.
 */
namespace RabbitMQCommunication.DTOs.Terminal
{
    public class RefundDTO
    {
        public RefundDTO(string transactionId, decimal amount)
        {
            TransactionId = transactionId;
            Amount = amount;
        }

        public string TransactionId { get; set; }
        public decimal Amount { get; set; }
    }
}
