/*
 * Payment charge with an extra IsOnSign flag. The transaction id and amount go to
 * PaymentChargeDTO.
 */
namespace RabbitMQCommunication.DTOs.Terminal
{
    public class TestPaymentChargeDTO : PaymentChargeDTO
    {
        public TestPaymentChargeDTO(string transactionId, decimal amount, bool isOnSign) : base(transactionId, amount)
        {
            IsOnSign = isOnSign;
        }

        public bool IsOnSign { get; set; }
    }
}
