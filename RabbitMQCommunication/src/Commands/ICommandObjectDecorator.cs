/*
 * Defines the command-id contract shared by the fiscal device commands.
 */
namespace RabbitMQCommunication.Commands;

public interface ICommandObjectDecorator
{
    int CommandId { get; set; }
}
