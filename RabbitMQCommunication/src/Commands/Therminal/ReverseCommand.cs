/*
 * Adds a command id to the transaction id set by ReverseDTO. A zero or omitted id is replaced by
 * Random.Next.
 */
using RabbitMQCommunication.DTOs.Terminal;

namespace RabbitMQCommunication.Commands.Therminal
{
    public class ReverseCommand : ReverseDTO, ICommandObjectDecorator
    {
        public ReverseCommand(string transactionId, int commandId = 0) : base(transactionId)
        {
            if (commandId == 0)
                commandId = new System.Random().Next();
            CommandId = commandId;
        }

        public int CommandId { get; set; }
    }
}
