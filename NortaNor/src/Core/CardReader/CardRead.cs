/*
 * Answers a card-read command from the message bus. ReadAsync deserializes the command, subscribes
 * Instance_OnReadedByCardReader to the reader loop's event, and polls three fields that the
 * handler fills when the reader delivers bytes. The outcome is wrapped in a ReadCardResult message
 * carrying the sender's client and position tokens and returned serialized. The handler is removed
 * on every return path, including the exception path.
 */
using System.Runtime.CompilerServices;
using CommonDeviceCommunication.CardReader;
using Newtonsoft.Json;
using NLog;
using RabbitMQCommunication.Commands;
using RabbitMQCommunication.Common;
using RabbitMQCommunication.DTOs;

namespace NortaNor.Core.CardReader
{
    public class CardRead
    {
        private readonly Logger _cardReaderLogger;
        /// <summary>
        /// Shared between the polling loop and the event handler, which may run on another thread;
        /// ReadAsync resets all three at the start of each read.
        /// </summary>
        private string? _data;
        private string? _errorMessage;
        private bool? _isSuccess;

        public CardRead()
        {
            _cardReaderLogger = LogManager.GetLogger("CardReaderLogger");

            RepeatCount = 3;  
            TimeOutInSeconds = 30;
        }



        private int RepeatCount { get; set; }
        private int TimeOutInSeconds { get; set; }
        internal async Task<byte[]> ReadAsync(RabbitMQMessage<object> message)
        {
            try
            {
                _data = null;
                _errorMessage = null;
                _isSuccess = null;

                var clientToken = message.Value.ClientToken;
                var positionToken = message.Value.PositionToken;
                // The payload's string form is parsed again as JSON; if it does not yield a
                // CardReadCommand, the failure lands in the catch, which reports command id 0.
                CardReadCommand cardReadCommand = JsonConvert.DeserializeObject<CardReadCommand>(message.Value.Object.ToString());

                _cardReaderLogger.Info("Rozkaz odczytania karty");
               
                // With no reader loop the command fails at once with its own id, and no handler is
                // attached.
                if(CardReaderLoop.Instance == null)
                {
                    var result = new RabbitMQMessage<ResultDTO>(clientToken,positionToken ,RabbitMQCommandType.ReadCardResult, new ResultDTO(cardReadCommand.CommandId, false, "Czytnik kart nie dziala", null, null)).Serialize();
                    return result;
                }

                
                CardReaderLoop.Instance._onOdebranoCzytnikRS += Instance_OnReadedByCardReader;

                for (int i = 0; i < RepeatCount; i++)
                {
                    var now = DateTime.Now;
                    // Polls every 100 ms until the handler sets a result or data, or until
                    // TimeOutInSeconds have passed since this attempt began; with 30 seconds that
                    // is about 300 checks.
                    while (!_isSuccess.HasValue && string.IsNullOrEmpty(_data)
                        && DateTime.Now.Subtract(now).Ticks < TimeOutInSeconds * TimeSpan.TicksPerSecond)
                    {
                        Thread.Sleep(100);
                    }

                    // A timeout with no event leaves _isSuccess null; it becomes false here, so
                    // the checks below and the result carry a definite flag.
                    _isSuccess ??= false;
            
                    if (!string.IsNullOrEmpty(_data) && _isSuccess.Value)
                    {
                        _cardReaderLogger.Info("karta odczytana | Id : " + cardReadCommand.CommandId + " data : " + cardReadCommand.Data);
                        CardReaderLoop.Instance._onOdebranoCzytnikRS -= Instance_OnReadedByCardReader;

                        return new RabbitMQMessage<ResultDTO>(clientToken, positionToken, RabbitMQCommandType.ReadCardResult, new ResultDTO(cardReadCommand.CommandId, _isSuccess.Value, _errorMessage, null, _data)).Serialize();
                    }
                    else
                    {
                        // Before the last attempt a failure is only logged; on the last one the
                        // handler is removed and the failure is returned.
                        if (!_isSuccess.Value && i < RepeatCount - 1)
                        {
                            _cardReaderLogger.Info("Nieudało się odczytać kartę | Id : " + cardReadCommand.CommandId);
                            continue;
                        }
                        else
                        {
                            _cardReaderLogger.Info("Nieudało się odczytać kartę | Id : " + cardReadCommand.CommandId);
                            CardReaderLoop.Instance._onOdebranoCzytnikRS -= Instance_OnReadedByCardReader;
                            return new RabbitMQMessage<ResultDTO>(clientToken, positionToken, RabbitMQCommandType.ReadCardResult, new ResultDTO(cardReadCommand.CommandId, _isSuccess.Value, _errorMessage, null, _data)).Serialize();
                        }
                    }

                }
                CardReaderLoop.Instance._onOdebranoCzytnikRS -= Instance_OnReadedByCardReader;
                return new RabbitMQMessage<ResultDTO>(clientToken, positionToken, RabbitMQCommandType.ReadCardResult, new ResultDTO(cardReadCommand.CommandId, _isSuccess.Value, _errorMessage, _data, null)).Serialize();

            }
            catch (Exception ex)
            {
                _cardReaderLogger.Error(ex);
                CardReaderLoop.Instance?._onOdebranoCzytnikRS -= Instance_OnReadedByCardReader;
                var clientToken = message.Value.ClientToken;
                var positionToken = message.Value.PositionToken;
                // The command may not have been parsed, so the result uses id 0 and a fixed error
                // text.
                var result = new RabbitMQMessage<ResultDTO>(clientToken, positionToken, RabbitMQCommandType.ReadCardResult, new ResultDTO(0, false, "Exception", _data, null)).Serialize();
                return result;
            }
        }

        /// <summary>
        /// Runs when the reader delivers bytes; an empty array is ignored, so the wait goes on.
        /// </summary>
        private void Instance_OnReadedByCardReader(object? sender, byte[] e)
        {
            try
            {
                if (e.Length > 0)
                {
                    // Base64 turns the raw bytes into text that fits the JSON result; _data is set
                    // before _isSuccess, and either one ends the wait.
                    _data = Convert.ToBase64String(e);
                    _errorMessage = string.Empty;
                    _isSuccess = true;
                }
            }
            catch (Exception ex)
            {
                _cardReaderLogger.Error(ex);                
            }
        }

    }

}
