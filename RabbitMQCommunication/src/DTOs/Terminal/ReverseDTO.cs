/*
 * Names the transaction to reverse by its id. No amount is carried.
 */
namespace RabbitMQCommunication.DTOs.Terminal
{
    public class ReverseDTO
    {
        public ReverseDTO(string transactionId)
        {
            TransactionId = transactionId;
        }

        public string TransactionId { get; set; }
    }
}
