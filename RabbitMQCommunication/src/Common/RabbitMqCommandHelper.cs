/*
 * Sends commands to RabbitMQ queues in two ways. sendCommandAndWait blocks: it opens a channel per
 * call, declares a private reply queue, publishes with a correlation id and polls until the
 * matching reply arrives or the provider's CommandTimeout, linked with the caller's token, runs
 * out. sendCommandAndCallback publishes over one cached channel held in _channel, in
 * publisher-confirm mode, names the shared _replyChannel as ReplyTo, and reports only whether the
 * broker confirmed. Both build a RabbitMQMessage from the client and position tokens and route it
 * to the queue that QueueNameCompositor composes for the command type.
 */
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace RabbitMQCommunication.Common
{
    public abstract class RabbitMqCommandHelper : IDisposable
    {
        protected ILogger _logger;
        protected QueueNameCompositor _queueNameCompositor;
        protected RabbitMqConnectionProvider _rabbitMqConnectionProvider;
        /// <summary>
        /// Channel shared by all sendCommandAndCallback calls; it is created lazily, replaced when
        /// found closed, and closed by Dispose.
        /// </summary>
        protected IModel _channel;

        protected string _replyChannel;
        protected string _syncReplyChannel;
        protected ConcurrentDictionary<string, TaskCompletionSource<RabbitMQCommandType>> callbackMapper = new ConcurrentDictionary<string, TaskCompletionSource<RabbitMQCommandType>>();

        /// <summary>
        /// Only stores settings; no connection or channel is opened until a send method runs.
        /// </summary>
        public RabbitMqCommandHelper(ILogger logger, string clientToken, string positionToken, string parentPositionToken, RabbitMqConnectionProvider rabbitMqConnectionProvider, string replyChannel)
        {
            _logger = logger;
            _queueNameCompositor = new QueueNameCompositor(clientToken, positionToken, parentPositionToken);
            _rabbitMqConnectionProvider = rabbitMqConnectionProvider;
            _replyChannel = replyChannel;
            // Blocking replies use a separate "_sync" queue so they never mix with replies on the
            // async reply channel.
            _syncReplyChannel = _replyChannel + "_sync";
        }

        /// <summary>
        /// Releases only the cached callback channel; sendCommandAndWait closes its own per-call
        /// channels itself.
        /// </summary>
        public void Dispose()
        {
            _channel?.Close();
            _channel?.Dispose();
        }

        /// <summary>
        /// Returns the decoded reply's Value.Object, or the plain placeholder object if decoding
        /// failed or no reply came before the timeout, or null if any step threw, such as
        /// connecting, declaring or publishing.
        /// </summary>
        public object sendCommandAndWait<T>(RabbitMQCommandType commandType, T commandObject, CancellationToken cancellationToken = default(CancellationToken)) where T : RabbitMQCommunication.Commands.ICommandObjectDecorator
        {
            TimeSpan responseTimeout = _rabbitMqConnectionProvider.CommandTimeout;

            using CancellationTokenSource timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The token fires after CommandTimeout or when the caller cancels, whichever comes
            // first, and it bounds both connecting and the poll loop.
            timeoutCancellation.CancelAfter(responseTimeout);

            try
            {
                _logger.Info($"sendCommandAndWait with commandType: {commandType}");
                // Blocks this thread on the async connect; any exception from it is caught below
                // and the method returns null.
                var conn = _rabbitMqConnectionProvider.GetConnectionAsync(timeoutCancellation.Token).GetAwaiter().GetResult();
                // Each call gets its own channel, so calls do not share consumer state; it is
                // disposed on every path, an exception included.
                using var channel = conn.CreateModel();

                // Declared non-durable, exclusive and auto-delete, so the queue goes away when its
                // channel closes. Each call has its own reply queue, so concurrent calls never
                // consume each other's replies.
                string replyQueue = channel.QueueDeclare(_syncReplyChannel + "_" + Guid.NewGuid().ToString("N"), false, true, true, null).QueueName;

                var msg = new RabbitMQMessage<T>(_queueNameCompositor.ClientToken, _queueNameCompositor.PositionToken, commandType, commandObject);

                var props = channel.CreateBasicProperties();
                // The handler below ignores replies carrying any other correlation id.
                props.CorrelationId = Guid.NewGuid().ToString();
                props.ReplyTo = replyQueue;

                byte[] messageBytes = msg.Serialize();

                var consumer = new EventingBasicConsumer(channel);

                bool isReceived = false;
                // Returned unchanged when no reply is decoded; a matching reply replaces it,
                // possibly with null when the message has no Value.
                object resultDto = new object();

                // Runs on the client's consumer thread and sets the captured isReceived and
                // resultDto that the loop below reads.
                consumer.Received += (model, arg) =>
                {
                    try
                    {
                        if (arg.BasicProperties.CorrelationId == props.CorrelationId)
                        {
                            var m = new RabbitMQMessage<object>(arg.Body.ToArray());
                            isReceived = true;
                            resultDto = m.Value?.Object;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                        // A failed decode still ends the wait, so the caller gets the default
                        // object at once instead of waiting out the timeout.
                        isReceived = true;
                    }
                };
                // The consumer starts before publishing, so a fast reply cannot arrive before
                // anyone is listening.
                channel.BasicConsume(replyQueue, true, consumer);
                // The empty exchange name is the default exchange, which routes to the queue named
                // by the routing key.
                channel.BasicPublish(string.Empty, _queueNameCompositor.ComposeQueueName(commandType), props, messageBytes);

                // Polls every 100 ms, so a reply is noticed at most about 0.1 s late.
                while (!isReceived && !timeoutCancellation.IsCancellationRequested)
                {
                    Thread.Sleep(100);
                }

                // A timeout is only logged; the placeholder object is still returned, not null.
                if (!isReceived)
                {
                    _logger.Error($"RabbitMQ response timeout after {responseTimeout.TotalSeconds} seconds. commandType: {commandType}, replyChannel: {replyQueue}");
                }

                // Closing the channel cancels the consumer, which lets the broker delete the
                // auto-delete reply queue.
                channel.Close();
                Thread.Sleep(100);
                channel.Dispose();

                return resultDto;
            }
            catch (Exception exc)
            {
                _logger.Error(exc);
            }
            return null;
        }

        /// <summary>
        /// Returns true only when the broker acknowledges the publish within what remains of
        /// CommandTimeout, and false on timeout, nack or any exception. The reply itself is not
        /// awaited here; it arrives on _replyChannel.
        /// </summary>
        protected async Task<bool> sendCommandAndCallback<T>(RabbitMQCommandType commandType, T commandObject, CancellationToken cancellationToken = default(CancellationToken)) where T : RabbitMQCommunication.Commands.ICommandObjectDecorator
        {
            // The start time lets the confirm wait use only the time left after connecting and
            // publishing.
            DateTime timeoutStartedAt = DateTime.UtcNow;
            TimeSpan commandTimeout = _rabbitMqConnectionProvider.CommandTimeout;

            using CancellationTokenSource timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCancellation.CancelAfter(commandTimeout);

            try
            {
                _logger.Info($"sendCommandAndCallback with commandType: {commandType}");
                var msg = new RabbitMQMessage<T>(_queueNameCompositor.ClientToken, _queueNameCompositor.PositionToken, commandType, commandObject);

                string correlationId = Guid.NewGuid().ToString();
                byte[] messageBytes = msg.Serialize();
                string queueName = _queueNameCompositor.ComposeQueueName(commandType);

                if (_channel == null || !_channel.IsOpen)
                {
                    _channel = (await _rabbitMqConnectionProvider.GetConnectionAsync(timeoutCancellation.Token, commandTimeout)).CreateModel();
                    // Confirm mode must be on before the first publish, or WaitForConfirms cannot
                    // be used.
                    _channel.ConfirmSelect();
                    // The target queue is declared durable, non-exclusive and not auto-deleted
                    // only when the channel is created or replaced, so calls that reuse this
                    // channel do not declare the queue for their command type here.
                    _channel.QueueDeclare(queueName, true, false, false, null);

                    if (_channel == null || !_channel.IsOpen)
                        return false;
                }

                var props = _channel.CreateBasicProperties();
                props.CorrelationId = correlationId;
                props.ReplyTo = _replyChannel;

                _channel.BasicPublish(string.Empty, queueName, props, messageBytes);

                // Example: with a 30 s timeout and 28 s spent connecting, only 2 s are left to
                // wait for the confirm.
                TimeSpan remainingTimeout = commandTimeout - (DateTime.UtcNow - timeoutStartedAt);
                if (remainingTimeout <= TimeSpan.Zero)
                {
                    _logger.Error($"RabbitMQ command timeout after {commandTimeout.TotalSeconds} seconds before broker confirmation. commandType: {commandType}, queueName: {queueName}, replyChannel: {_replyChannel}");
                    return false;
                }

                // WaitForConfirms covers every publish still outstanding on this shared channel,
                // so true means all of them were acked and the wait did not time out.
                if (_channel.WaitForConfirms(remainingTimeout, out bool timedOut) && !timedOut)
                {
                    return true;
                }

                _logger.Error($"Message was not confirmed by the broker. commandType: {commandType}, queueName: {queueName}, replyChannel: {_replyChannel}, timedOut: {timedOut}");
            }
            catch (OperationCanceledException exc)
            {
                // Cancellation by the linked token, whether it came from CommandTimeout or from
                // the caller, is logged as a timeout.
                _logger.Error($"RabbitMQ command timeout after {commandTimeout.TotalSeconds} seconds. commandType: {commandType}");
                _logger.Error(exc);
            }
            catch (Exception exc)
            {
                _logger.Error(exc);
            }
            return false;
        }
    }
}
