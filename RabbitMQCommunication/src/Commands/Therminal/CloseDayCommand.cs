/*
 * Command with only an id. A zero or omitted id becomes a random non-negative int.
 */
namespace RabbitMQCommunication.Commands.Therminal
{
    public class CloseDayCommand : ICommandObjectDecorator
    {
        public CloseDayCommand(int commandId = 0)
        {
            if (commandId == 0)
                commandId = new System.Random().Next();
            CommandId = commandId;
        }

        public int CommandId { get; set; }
    }
}
