/*
 * Commands arrive as RabbitMQ deliveries on the position's queue and leave as replies on the
 * sender's ReplyTo queue. Start opens a channel, creates an in-memory command buffer with a single
 * worker, and starts consuming. OnReceived only copies each delivery into that buffer, and
 * ProcessCommands answers the buffered commands strictly one after another. Answer turns any
 * handler exception into an error reply, then publishes and acknowledges under _channelLock. Stop
 * completes the buffer and closes the channel under the same lock, so a reply is never sent on a
 * channel that is half closed.
 */
using System.Threading.Channels;
using NortaNor.Core.CardReader;
using NortaNor.Core.Configuration;
using NortaNor.Core.FiscalPrinter;
using NortaNor.Core.Printer;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQCommunication.Commands;
using RabbitMQCommunication.Commands.FiscalDevice;
using RabbitMQCommunication.Common;

namespace NortaNor.Core.RabbitMQ
{
    /// <summary>
    /// Consumes the position's queue ("ClientToken_PositionToken"), hands each command to its
    /// handler and publishes the handler's reply to the message's ReplyTo with its CorrelationId.
    /// FiscalPrint keeps the state of a request in its fields, so the commands run one at a time,
    /// in the order they arrive, on a worker of their own rather than on the client's delivery
    /// thread.
    /// </summary>
    public class RabbitMQService
    {
        private readonly RabbitMqConnectionProvider _rabbitMqConnectionProvider;
        private readonly StarterConfigurationService _starterConfigurationService;
        private readonly FiscalPrint _fiscalPrint;
        private readonly PdfPrinterService _pdfPrinterService;
        private readonly ConfigurationService _configurationService;
        private readonly CardRead _cardRead = new();
        private readonly NLog.ILogger _logger;

        /// <summary>
        /// Serializes Start and Stop. Start waits on it asynchronously, while Stop blocks its
        /// caller until a running Start has finished.
        /// </summary>
        private readonly SemaphoreSlim _startLock = new(1, 1);
        /// <summary>
        /// IModel is not thread-safe: the worker answers while Stop may close the channel.
        /// </summary>
        private readonly object _channelLock = new();
        /// <summary>
        /// A non-null value means the queue is being consumed. It is set only after BasicConsume
        /// succeeds and is cleared by Stop.
        /// </summary>
        private IModel _channel;
        /// <summary>
        /// The hand-off between the client's delivery thread and the worker. Each successful Start
        /// replaces it with a new buffer.
        /// </summary>
        private Channel<ReceivedCommand> _commands;

        /// <summary>
        /// The delivery tag can only be acknowledged on the channel that delivered it, which is why
        /// ProcessCommands passes that channel along with the command.
        /// </summary>
        private record ReceivedCommand(byte[] Body, IBasicProperties Properties, ulong DeliveryTag);

        public RabbitMQService(RabbitMqConnectionProvider rabbitMqConnectionProvider, StarterConfigurationService starterConfigurationService,
            FiscalPrint fiscalPrint, PdfPrinterService pdfPrinterService, ConfigurationService configurationService, NLog.ILogger logger)
        {
            _rabbitMqConnectionProvider = rabbitMqConnectionProvider ?? throw new ArgumentNullException(nameof(rabbitMqConnectionProvider));
            _starterConfigurationService = starterConfigurationService ?? throw new ArgumentNullException(nameof(starterConfigurationService));
            _fiscalPrint = fiscalPrint ?? throw new ArgumentNullException(nameof(fiscalPrint));
            _pdfPrinterService = pdfPrinterService ?? throw new ArgumentNullException(nameof(pdfPrinterService));
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _logger = logger;
        }

        /// <summary>
        /// Does nothing while no client configuration is stored or once the queue is consumed, so
        /// it can be called again after sign-in.
        /// </summary>
        public async Task Start()
        {
            await _startLock.WaitAsync();
            try
            {
                // Already consuming, so a repeated call, for example after sign-in, does not
                // declare a second consumer.
                if (_channel != null)
                    return;

                var clientConfiguration = _starterConfigurationService.GetClientConfiguration();
                if (clientConfiguration == null || !clientConfiguration.AreDefinded())
                {
                    _logger.Info("RabbitMQ: brak zapisanej konfiguracji klienta, kolejka nie jest odczytywana");
                    return;
                }

                var queueName = QeueNameCompositor.Compose(clientConfiguration);
                // Stop closes the channel created here but not the provider's connection.
                var connection = await _rabbitMqConnectionProvider.GetConnectionAsync();
                var channel = connection.CreateModel();
                // Same flags as the sender's declare (durable, not exclusive, not auto-deleted),
                // otherwise the broker refuses the second declare.
                channel.QueueDeclare(queueName, true, false, false, null);

                // Unbounded, so TryWrite in OnReceived succeeds for as long as the writer is not
                // completed. SingleReader matches the one ProcessCommands loop that reads it.
                _commands = Channel.CreateUnbounded<ReceivedCommand>(new UnboundedChannelOptions { SingleReader = true });
                // The worker exists before BasicConsume, so the first delivery already finds a
                // reader. The task is not awaited; it ends once the writer is completed and the
                // buffer is drained.
                _ = Task.Run(() => ProcessCommands(channel, _commands.Reader));

                var consumer = new EventingBasicConsumer(channel);
                consumer.Received += OnReceived;
                // Automatic acknowledgement is off, because Answer acknowledges each command only
                // after its reply has been published.
                channel.BasicConsume(queueName, false, consumer);
                // Assigned last, so a failure in any earlier step leaves _channel null and a later
                // Start tries again.
                _channel = channel;
                _logger.Info($"RabbitMQ: odczytuję kolejkę {queueName}");
            }
            catch (Exception ex)
            {
                // Failures are logged rather than rethrown, so a caller that awaits Start never
                // sees them.
                _logger.Error(ex);
            }
            finally
            {
                _startLock.Release();
            }
        }

        public void Stop()
        {
            _startLock.Wait();
            try
            {
                // Lets the worker finish the commands already buffered and then leave its loop.
                // Any delivery written after this point is refused.
                _commands?.Writer.TryComplete();
                // Taken so that Answer cannot publish or acknowledge between Close and Dispose.
                lock (_channelLock)
                {
                    // Commands not answered yet go back to the queue when the channel closes.
                    _channel?.Close();
                    _channel?.Dispose();
                    // Cleared so that the next Start builds a new channel, buffer and worker.
                    _channel = null;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                _startLock.Release();
            }
        }

        /// <summary>
        /// Runs on the client's delivery thread and only enqueues, so that thread returns at once
        /// while the worker handles the command.
        /// </summary>
        private void OnReceived(object sender, BasicDeliverEventArgs e)
        {
            // The body belongs to the client library only while this handler runs.
            _commands.Writer.TryWrite(new ReceivedCommand(e.Body.ToArray(), e.BasicProperties, e.DeliveryTag));
        }

        private async Task ProcessCommands(IModel channel, ChannelReader<ReceivedCommand> commands)
        {
            // Each Answer is awaited before the next command is read, which is what keeps the
            // commands one at a time and in arrival order. ReadAllAsync ends after Stop completes
            // the writer and the buffer is empty.
            await foreach (var command in commands.ReadAllAsync())
            {
                await Answer(channel, command);
            }
        }

        private async Task Answer(IModel channel, ReceivedCommand command)
        {
            // If the body cannot be read, Value is null. The log line tolerates that, and Handle
            // then throws, which produces an error reply.
            var message = new RabbitMQMessage<object>(command.Body);
            byte[] reply;
            try
            {
                _logger.Info($"RabbitMQ: polecenie {message.Value?.CommandType}, CorrelationId {command.Properties.CorrelationId}");
                // Handle may throw synchronously or return a faulted task. Both happen inside this
                // try, so both become the error reply.
                reply = await Handle(message);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // The error reply carries the original request bytes along with the exception
                // message.
                reply = CreateErrorReply(message, command.Body, ex.Message);
            }

            lock (_channelLock)
            {
                // After Stop the channel is closed, so this command's reply is dropped and its tag
                // is not acknowledged.
                if (!channel.IsOpen)
                    return;

                // Without ReplyTo no reply is sent, but the command is still acknowledged.
                if (!string.IsNullOrEmpty(command.Properties.ReplyTo))
                {
                    var properties = channel.CreateBasicProperties();
                    // The requester matches the reply to its request by this copied CorrelationId.
                    properties.CorrelationId = command.Properties.CorrelationId;
                    // The empty exchange is AMQP's default exchange, which routes directly to the
                    // queue whose name equals the routing key, here ReplyTo.
                    channel.BasicPublish(string.Empty, command.Properties.ReplyTo, properties, reply);
                }
                // Failed commands are acknowledged too, since they have an error reply. Only this
                // one delivery tag is acknowledged, not the ones before it.
                channel.BasicAck(command.DeliveryTag, false);
            }
        }

        /// <summary>
        /// Picks the handler by CommandType and returns its task without awaiting it, so Answer's
        /// await observes the handler's failure.
        /// </summary>
        private Task<byte[]> Handle(RabbitMQMessage<object> message)
        {
            if (message.Value == null)
                throw new InvalidDataException("Nie udało się odczytać wiadomości");

            switch (message.Value.CommandType)
            {
                case RabbitMQCommandType.PrintFiscal:
                    return _fiscalPrint.PrintFiscalEvent(message, _logger);
                case RabbitMQCommandType.PrintFiscalDuplicate:
                    return _fiscalPrint.PrintFiscalCopyEvent(message, _logger);
                case RabbitMQCommandType.PrintBill:
                    return _fiscalPrint.PrintBill(message, _logger);
                case RabbitMQCommandType.PrintInvoice:
                    return _fiscalPrint.PrintInvoice(message, _logger);
                case RabbitMQCommandType.PrintInvoiceDuplicate:
                    return _fiscalPrint.PrintInvoiceCopy(message, _logger);
                case RabbitMQCommandType.PrintCustomFiscalReport:
                // A custom and a day fiscal report share one handler; both get a
                // PrintCustomFiscalReportCommand object.
                case RabbitMQCommandType.PrintDayFiscalReport:
                    return _fiscalPrint.PrintFiscalReport(WithCommandObject<PrintCustomFiscalReportCommand>(message), _logger);
                case RabbitMQCommandType.SetFiscalPrinterHours:
                    return _fiscalPrint.SetFiscalPrinterHoursEvent(message, _logger);
                case RabbitMQCommandType.OpenMoneyBox:
                    return _fiscalPrint.OpenMoneyBoxEvent(WithCommandObject<OpenMoneyBoxCommand>(message), _logger);
                case RabbitMQCommandType.CancelFiscalPrint:
                    return _fiscalPrint.DeleteTransactionByDocument(message, _logger);
                case RabbitMQCommandType.PrintPdf:
                    return _pdfPrinterService.PrinPdf(message);
                case RabbitMQCommandType.PrintTextArray:
                    return _pdfPrinterService.PrintTextArray(message);
                case RabbitMQCommandType.ReadCard:
                    // ReadAsync waits for the card on the calling thread, bounded by its own timeout.
                    return Task.Run(() => _cardRead.ReadAsync(message));
                case RabbitMQCommandType.UpdateConfiguration:
                    return _configurationService.onUpdateConfiguration(message);
                default:
                    // An unknown command type also ends up in Answer's catch and is answered with
                    // an error reply.
                    throw new NotSupportedException($"Nieobsługiwane polecenie {message.Value.CommandType}");
            }
        }

        /// <summary>
        /// The handlers that cast message.Value.Object get the command object itself instead of the
        /// JSON the message carries.
        /// </summary>
        private static RabbitMQMessage<object> WithCommandObject<T>(RabbitMQMessage<object> message)
        {
            // A JToken, as the JSON library produces for an untyped object, is converted to T. Any
            // other value is passed through unchanged, for example an OpenMoneyBox payload
            // arriving as a JObject becomes an OpenMoneyBoxCommand.
            var commandObject = message.Value.Object is JToken token ? token.ToObject<T>() : message.Value.Object;
            // Copies the tokens and command type and replaces only the payload.
            return new RabbitMQMessage<object>(message.Value.ClientToken, message.Value.PositionToken, message.Value.CommandType, commandObject);
        }

        private static byte[] CreateErrorReply(RabbitMQMessage<object> message, byte[] request, string errorMessage)
        {
            // The null-conditionals cover a body that could not be read; the error reply then
            // carries null tokens.
            return new RabbitMQMessage<ErrorCommand>(message.Value?.ClientToken, message.Value?.PositionToken, RabbitMQCommandType.Error,
                new ErrorCommand(errorMessage) { Request_RabbitMQMessage = request }).Serialize();
        }
    }
}
