/*
 * Command carrying configuration text in Data. The id must be passed, but a 0 is still replaced by
 * a random non-negative int.
 */
using RabbitMQCommunication.DTOs;

namespace RabbitMQCommunication.Commands
{
    public class UpdateConfigurationCommand : BaseDTO, ICommandObjectDecorator
    {
        public UpdateConfigurationCommand(int commandId, string data = null) : base(data)
        {
            if (commandId == 0)
                commandId = new System.Random().Next();

            CommandId = commandId;
        }

        public int CommandId { get; set; }
    }
}
