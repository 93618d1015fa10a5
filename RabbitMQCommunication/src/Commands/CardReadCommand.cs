/*
 * Command that carries optional text in the inherited Data field. A zero or omitted id is replaced
 * by a random non-negative int.
 */
using RabbitMQCommunication.DTOs;

namespace RabbitMQCommunication.Commands
{
    public class CardReadCommand : BaseDTO, ICommandObjectDecorator
    {
        public CardReadCommand(int commandId = 0, string data = null) : base(data)
        {
            if (commandId == 0)
                commandId = new System.Random().Next();

            CommandId = commandId;
        }

        public int CommandId { get; set; }
    }
}
