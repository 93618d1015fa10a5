/*
 * Carries an error message under a fresh random id, because the constructor takes no id argument.
 */
using System;

namespace RabbitMQCommunication.Commands
{
    public class ErrorCommand : ICommandObjectDecorator
    {
        public ErrorCommand(string errorMessage)
        {
            CommandId = new Random().Next();
            ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; set; }
        /// <summary>
        /// The constructor leaves this null until a caller assigns it.
        /// </summary>
        public byte[] Request_RabbitMQMessage { get; set; }
        public int CommandId { get; set; }
    }
}
