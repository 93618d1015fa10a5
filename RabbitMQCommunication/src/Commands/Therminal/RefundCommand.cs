/*
 * Adds a command id to the transaction id and amount set by RefundDTO. An id of 0 is replaced by a
 * random one.
 */
using RabbitMQCommunication.DTOs.Terminal;

namespace RabbitMQCommunication.Commands.Therminal
{
    public class RefundCommand : RefundDTO, ICommandObjectDecorator
    {
        public RefundCommand(string transactionId, decimal amount, int commandId = 0) : base(transactionId, amount)
        {
            if (commandId == 0)
                commandId = new System.Random().Next();
            CommandId = commandId;
        }

        public int CommandId { get; set; }
    }
}
