/*
 * Command with no payload besides its id. Passing 0, or nothing, makes the constructor pick a
 * random non-negative id.
 */
namespace RabbitMQCommunication.Commands.FiscalDevice
{
    public class FiscalDeviceConfigurationUpdatedCommand : ICommandObjectDecorator
    {
        public FiscalDeviceConfigurationUpdatedCommand(int commandId = 0)
        {
            if (commandId == 0)
                commandId = new System.Random().Next();
            CommandId = commandId;
        }

        public int CommandId { get; set; }
    }
}
