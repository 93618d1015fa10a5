/*
 * Payment charge test command. isPaymentWithSign is stored as the inherited IsOnSign, and the
 * other values go to PaymentChargeDTO. A zero id becomes random.
 */
using RabbitMQCommunication.DTOs.Terminal;

namespace RabbitMQCommunication.Commands.Therminal
{
    public class TestPaymentChargeCommand : TestPaymentChargeDTO, ICommandObjectDecorator
    {
        public TestPaymentChargeCommand(string transactionId, decimal amount, bool isPaymentWithSign, int commandId = 0) : base(transactionId, amount, isPaymentWithSign)
        {
            if (commandId == 0)
                commandId = new System.Random().Next();
            CommandId = commandId;
        }

        public int CommandId { get; set; }
    }
}
