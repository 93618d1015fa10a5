/*
 * Tests RabbitMqConnectionProvider and RabbitMqCommandHelper against a live local broker. Each
 * test plays the position by consuming the client_position queue on its own channel and publishing
 * replies to the request's ReplyTo queue with its correlation id. BackOffice exposes the helper's
 * callback send, while sendCommandAndWait is called directly. Fresh GUID tokens keep runs apart,
 * and tests that read the position's queue delete it in finally.
 */
using CommonDeviceCommunication.DrukarkaFiskalna;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using NLog;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQCommunication.Commands;
using RabbitMQCommunication.Commands.FiscalDevice;
using RabbitMQCommunication.Common;
using RabbitMQCommunication.DTOs;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace RabbitMQCommunication.Tests;

/// <summary>
/// Talks to the RabbitMQ broker on localhost:5672 (guest/guest); each test uses its own client and
/// position tokens and deletes the queues it leaves behind.
/// </summary>
public class BrokerTests
{
    /// <summary>
    /// A null logger keeps the helper's logging out of test output.
    /// </summary>
    private static readonly ILogger Logger = LogManager.CreateNullLogger();
    private readonly string _client = "c" + Guid.NewGuid().ToString("N");
    private readonly string _position = "p" + Guid.NewGuid().ToString("N");
    private string Queue => _client + "_" + _position;

    /// <summary>
    /// Builds the provider from an in-memory RabbitMq section, so each test picks its command
    /// timeout and port; 5672 is the standard AMQP port.
    /// </summary>
    private static RabbitMqConnectionProvider Provider(int timeoutSeconds, int port = 5672)
        => new RabbitMqConnectionProvider(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["RabbitMq:HostName"] = "localhost",
            ["RabbitMq:UserName"] = "guest",
            ["RabbitMq:Password"] = "guest",
            ["RabbitMq:Port"] = port.ToString(),
            ["RabbitMq:SslEnabled"] = "false",
            ["RabbitMq:CommandTimeoutSeconds"] = timeoutSeconds.ToString(),
        }).Build(), Logger);

    private static int ClosedPort()
    {
        // Port 0 makes the OS choose a free port; stopping the listener at once leaves a port
        // nothing listens on, so connects are refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The reply queue name is the client token plus _backOffice, and the callback test expects
    /// exactly that as ReplyTo.
    /// </summary>
    private sealed class BackOffice : RabbitMqCommandHelper
    {
        public BackOffice(string client, string position, RabbitMqConnectionProvider provider)
            : base(Logger, client, position, null, provider, client + "_backOffice") { }

        /// <summary>
        /// Makes sendCommandAndCallback callable from the tests, which await its bool.
        /// </summary>
        public Task<bool> Send<T>(RabbitMQCommandType commandType, T command) where T : ICommandObjectDecorator
            => sendCommandAndCallback(commandType, command);
    }

    [Fact]
    public async Task Connection_provider_reads_its_section_and_connects()
    {
        using var provider = Provider(5);
        var connection = await provider.GetConnectionAsync();

        Assert.True(connection.IsOpen);
        // The provider keeps its open connection and returns the same instance again; a configured
        // timeout of 0 falls back to 30 seconds.
        Assert.Same(connection, await provider.GetConnectionAsync());
        Assert.Equal(TimeSpan.FromSeconds(5), provider.CommandTimeout);
        Assert.Equal(TimeSpan.FromSeconds(30), Provider(0).CommandTimeout);
    }

    [Fact]
    public async Task Connection_provider_retries_until_its_timeout_then_gives_up()
    {
        // With nothing listening, the provider retries until its 2-second timeout and then
        // cancels; the upper bound of 10 seconds only allows for slack.
        using var provider = Provider(2, ClosedPort());
        var watch = Stopwatch.StartNew();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => provider.GetConnectionAsync());
        Assert.InRange(watch.Elapsed, TimeSpan.FromSeconds(1.9), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task SendCommandAndWait_returns_the_reply_with_its_correlation_id()
    {
        using var provider = Provider(10);
        using var channel = (await provider.GetConnectionAsync()).CreateModel();
        channel.QueueDeclare(Queue, true, false, false, null);
        try
        {
            var consumer = new EventingBasicConsumer(channel);
            consumer.Received += (_, request) =>
            {
                // The request body is a RabbitMQMessage whose Value.Object holds the command as
                // JSON, read back as RozkazDF to reach its fields.
                RozkazDF rozkaz = JsonConvert.DeserializeObject<RozkazDF>(new RabbitMQMessage<object>(request.Body.ToArray()).Value.Object.ToString());
                // Each request gets two replies: first one with a foreign correlation id, then the
                // real one. For R/5 these carry "other:R/5" and "<id>:R/5", and the helper must
                // skip the first, as the asserts below check.
                foreach (string correlationId in new[] { "other", request.BasicProperties.CorrelationId })
                {
                    var props = channel.CreateBasicProperties();
                    props.CorrelationId = correlationId;
                    var result = new FiscalPrinterResultDTO("T" + rozkaz.TransactionId, rozkaz.FiscalDocumentId, rozkaz.TransactionId, correlationId + ":" + rozkaz.NumerRachunku, false, null);
                    channel.BasicPublish(string.Empty, request.BasicProperties.ReplyTo, props,
                        new RabbitMQMessage<FiscalPrinterResultDTO>(_client, _position, RabbitMQCommandType.PrintFiscalResult, result).Serialize());
                }
            };
            // Auto-ack removes each request from the queue as it is delivered.
            channel.BasicConsume(Queue, true, consumer);
            using var backOffice = new BackOffice(_client, _position, provider);

            object reply = backOffice.sendCommandAndWait(RabbitMQCommandType.PrintFiscal,
                new PrintFiscalDocumentCommand(EnumRodzajOperacji.Paragon) { NumerRachunku = "R/5", FiscalDocumentId = 5, TransactionId = 6 });

            // The reply's ToString gives the result as JSON.
            var dto = JsonConvert.DeserializeObject<FiscalPrinterResultDTO>(reply.ToString());
            Assert.EndsWith(":R/5", dto.FiscalDocumentNumber);
            Assert.DoesNotContain("other", dto.FiscalDocumentNumber);
            Assert.Equal((5, 6), (dto.FiscalDocumentId, dto.TransactionId));
        }
        finally
        {
            channel.QueueDelete(Queue);
        }
    }

    [Fact]
    public async Task SendCommandAndWait_called_twice_at_once_gives_each_call_its_own_reply()
    {
        using var provider = Provider(10);
        using var channel = (await provider.GetConnectionAsync()).CreateModel();
        channel.QueueDeclare(Queue, true, false, false, null);
        try
        {
            // The position answers once both commands have come, the later one first.
            var requests = new List<(IBasicProperties properties, byte[] body)>();
            var firstCame = new TaskCompletionSource();
            var consumer = new EventingBasicConsumer(channel);
            consumer.Received += (_, request) =>
            {
                // Requests are held until both have come, and the replies then go out in reverse
                // order. If the helper paired replies by arrival order, each call would get the
                // other's result.
                requests.Add((request.BasicProperties, request.Body.ToArray()));
                // The test starts the second send only after the first request is here, so the ids
                // arrive as 1 then 2.
                firstCame.TrySetResult();
                if (requests.Count < 2)
                    return;
                foreach (var (properties, body) in Enumerable.Reverse(requests))
                {
                    RozkazDF rozkaz = JsonConvert.DeserializeObject<RozkazDF>(new RabbitMQMessage<object>(body).Value.Object.ToString());
                    var props = channel.CreateBasicProperties();
                    props.CorrelationId = properties.CorrelationId;
                    var result = new FiscalPrinterResultDTO(null, rozkaz.FiscalDocumentId, 0, null, false, null);
                    channel.BasicPublish(string.Empty, properties.ReplyTo, props,
                        new RabbitMQMessage<FiscalPrinterResultDTO>(_client, _position, RabbitMQCommandType.PrintFiscalResult, result).Serialize());
                }
            };
            channel.BasicConsume(Queue, true, consumer);
            using var backOffice = new BackOffice(_client, _position, provider);

            // sendCommandAndWait blocks until its reply or the timeout, so each call runs on its
            // own thread.
            Task<object> send(int id) => Task.Run(() =>
                backOffice.sendCommandAndWait(RabbitMQCommandType.PrintFiscal, new PrintFiscalDocumentCommand(EnumRodzajOperacji.Paragon) { FiscalDocumentId = id }));
            var first = send(1);
            await firstCame.Task;
            object[] replies = await Task.WhenAll(first, send(2));

            // A bare object is what a timed-out call returns, as the timeout test shows, so both
            // calls must hold real replies with their own ids.
            Assert.All(replies, reply => Assert.IsNotType<object>(reply));
            Assert.Equal(new[] { 1, 2 }, replies.Select(reply => JsonConvert.DeserializeObject<FiscalPrinterResultDTO>(reply.ToString()).FiscalDocumentId));
        }
        finally
        {
            channel.QueueDelete(Queue);
        }
    }

    [Fact]
    public void SendCommandAndWait_gives_up_after_the_command_timeout()
    {
        // Nobody consumes the queue, so with a one-second timeout the call must return within one
        // to five seconds.
        using var provider = Provider(1);
        using var backOffice = new BackOffice(_client, _position, provider);
        var watch = Stopwatch.StartNew();

        object reply = backOffice.sendCommandAndWait(RabbitMQCommandType.OpenMoneyBox, new OpenMoneyBoxCommand(EnumRodzajOperacji.Status));

        Assert.InRange(watch.Elapsed, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5));
        // An instance of exactly object marks a call that got no reply.
        Assert.IsType<object>(reply);
    }

    [Fact]
    public async Task SendCommandAndCallback_is_confirmed_and_leaves_the_command_in_the_positions_queue()
    {
        using var provider = Provider(5);
        using var backOffice = new BackOffice(_client, _position, provider);

        // True means the send went through, and the command then waits in the position's queue for
        // BasicGet below.
        Assert.True(await backOffice.Send(RabbitMQCommandType.ReadCard, new CardReadCommand(3)));

        using var channel = (await provider.GetConnectionAsync()).CreateModel();
        try
        {
            BasicGetResult sent = channel.BasicGet(Queue, true);
            // Even a send that awaits no reply carries the back office's reply queue and a
            // correlation id, and its command type survives serialization.
            Assert.Equal(_client + "_backOffice", sent.BasicProperties.ReplyTo);
            Assert.False(string.IsNullOrEmpty(sent.BasicProperties.CorrelationId));
            Assert.Equal(RabbitMQCommandType.ReadCard, new RabbitMQMessage<object>(sent.Body.ToArray()).Value.CommandType);
        }
        finally
        {
            channel.QueueDelete(Queue);
        }
    }

    [Fact]
    public async Task SendCommandAndCallback_gives_false_when_the_broker_cannot_be_reached()
    {
        using var backOffice = new BackOffice(_client, _position, Provider(1, ClosedPort()));

        // With the broker unreachable, the send reports false instead of throwing.
        Assert.False(await backOffice.Send(RabbitMQCommandType.ReadCard, new CardReadCommand(3)));
    }
}
