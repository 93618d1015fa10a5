using NLog;
using RabbitMQCommunication.Common;

namespace RabbitMQCommunication.Example
{
    /// <summary>
    /// The back office's side of one position: sends its commands and waits for the replies on
    /// a reply queue named after the position.
    /// </summary>
    public class BackOfficeCommandHelper : RabbitMqCommandHelper
    {
        public BackOfficeCommandHelper(ILogger logger, string clientToken, string positionToken, RabbitMqConnectionProvider rabbitMqConnectionProvider)
            : base(logger, clientToken, positionToken, null, rabbitMqConnectionProvider, clientToken + "_" + positionToken + "_backOffice")
        {
        }
    }
}
