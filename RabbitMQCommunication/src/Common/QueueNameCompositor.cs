/*
 * Builds and splits RabbitMQ queue names from a client token and a position token joined by an
 * underscore, so "c1" and "p2" give "c1_p2". Instance methods use the tokens fixed at
 * construction, while the static overloads take the tokens as arguments. Every reply queue name
 * appends a device suffix to that base name. Only ComposeQueueName can route to the parent
 * position instead.
 */
using Microsoft.Extensions.Configuration;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Collections.Concurrent;
using System.Security.Authentication;
namespace RabbitMQCommunication.Common
{
    public class QueueNameCompositor
    {
        private readonly string _clientToken;
        private readonly string _positionToken;
        private readonly string _parentPositionToken;

        public string ClientToken => _clientToken;
        public string PositionToken => _positionToken;
        public string ParentPositionToken => _parentPositionToken;

        public QueueNameCompositor(string clientToken, string positionToken, string parentPositionToken = null)
        {
            _clientToken = clientToken;
            _positionToken = positionToken;
            _parentPositionToken = parentPositionToken;
        }

        /// <summary>
        /// Returns null when either own token is null or empty. The listed command types go to the
        /// parent position when one is set. With tokens "c1", "p2" and parent "p1", TurnOn gives
        /// "c1_p1" and any other type gives "c1_p2". Without a parent, both give "c1_p2".
        /// </summary>
        public string ComposeQueueName(RabbitMQCommandType commandType)
        {
            if (string.IsNullOrEmpty(_clientToken) || string.IsNullOrEmpty(_positionToken))
                return null;

            if (commandType == RabbitMQCommandType.TurnOn
                || commandType == RabbitMQCommandType.TurnOff
                || commandType == RabbitMQCommandType.Reset
                || commandType == RabbitMQCommandType.StopReading
                || commandType == RabbitMQCommandType.DisableReading
                || commandType == RabbitMQCommandType.EnableReading
                || commandType == RabbitMQCommandType.GetTransactions
                || commandType == RabbitMQCommandType.CloseDay)
                return composeQueueName(_clientToken, string.IsNullOrEmpty(_parentPositionToken) ? _positionToken : _parentPositionToken);

            return composeQueueName(_clientToken, _positionToken);
        }

        /// <summary>
        /// Reply names always use the own position, never the parent, so "c1" and "p2" give
        /// "c1_p2_fiscalPrinter". These methods do not run the empty-token check above.
        /// </summary>
        public string ComposeFiscalReplyQueueName()
            => composeFiscalReplyQueueName(composeQueueName(_clientToken, _positionToken));

        public string ComposePrinterReplyQueueName()
            => composePrinterReplyQueueName(composeQueueName(_clientToken, _positionToken));

        public string ComposeCardReaderReplyQueueName()
            => composeCardReaderReplyQueueName(composeQueueName(_clientToken, _positionToken));

        public string ComposeTerminalReplyQueueName()
            => composeTerminalReplyQueueName(composeQueueName(_clientToken, _positionToken));

        /// <summary>
        /// Splits on every underscore and keeps only the first two parts, so "c1_p2_terminal"
        /// yields "c1" and "p2" and returns true. With fewer than two parts, as in "c1", both outs
        /// stay null and it returns false. The instance tokens are not read.
        /// </summary>
        public bool DecomposeQueueName(string queueName, out string localToken, out string posToken)
        {
            localToken = null;
            posToken = null;

            string[] arr = queueName.Split("_");
            if (arr.Length < 2)
                return false;

            localToken = arr[0];
            posToken = arr[1];

            return true;
        }

        /// <summary>
        /// Static counterparts for callers that hold only the two tokens. They build the same names
        /// as the instance forms.
        /// </summary>
        public static string ComposeFiscalReplyQueueName(string clientToken, string positionToken)
            => composeFiscalReplyQueueName(composeQueueName(clientToken, positionToken));

        public static string ComposeCardReaderReplyQueueName(string clientToken, string positionToken)
            => composeCardReaderReplyQueueName(composeQueueName(clientToken, positionToken));

        public static string ComposeTerminalReplyQueueName(string clientToken, string positionToken)
            => composeTerminalReplyQueueName(composeQueueName(clientToken, positionToken));

        /// <summary>
        /// Shared base of every queue name: client token, underscore, position token.
        /// </summary>
        private static string composeQueueName(string clientToken, string positionToken)
            => clientToken + "_" + positionToken;

        private static string composeFiscalReplyQueueName(string queueName)
            => queueName + "_fiscalPrinter";

        private static string composePrinterReplyQueueName(string queueName)
            => queueName + "_printer";

        private static string composeCardReaderReplyQueueName(string queueName)
            => queueName + "_cardReader";

        private static string composeTerminalReplyQueueName(string queueName)
            => queueName + "_terminal";
    }
}
