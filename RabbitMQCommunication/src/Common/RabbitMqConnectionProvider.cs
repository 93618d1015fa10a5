/*
 * Holds one RabbitMQ connection built from the "RabbitMq" configuration section and hands it out,
 * reconnecting whenever it is missing or closed. The constructor reads the command timeout first,
 * because that value is also the factory's connection timeout. GetConnectionAsync retries once per
 * second until it connects or a timeout or the caller's token fires. Dispose aborts and releases
 * whatever connection is held.
 */
using ApplicationCommon.Interfaces;
using Microsoft.Extensions.Configuration;
using NLog;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace RabbitMQCommunication.Common
{
    public class RabbitMqConnectionProvider : ISingletonServiceDecorator, IDisposable
    {
        private const int DefaultCommandTimeoutSeconds = 30;
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);
        private readonly IConfiguration _configuration;
        private readonly ILogger _logger;
        private readonly ConnectionFactory _cf;
        private IConnection _connection;

        /// <summary>
        /// Static, so all instances share it. It prefixes the connection name, and when unset the
        /// name starts with the underscore.
        /// </summary>
        public static string DomainName { get; set; }
        public TimeSpan CommandTimeout { get; }

        public RabbitMqConnectionProvider(IConfiguration configuration, ILogger logger)
        {
            _configuration = configuration;
            _logger = logger;
            CommandTimeout = GetCommandTimeout();

            // The path is relative to the application base directory. Only an
            // ASPNETCORE_ENVIRONMENT of exactly "Development" selects the development certificate.
            var certPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TLS\\production\\cert.p12");
            if (Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Development")
                certPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TLS\\development\\cert.p12");

            // GetRequiredSection throws if the "RabbitMq" section is absent. TLS 1.2 and 1.3 are
            // allowed, but TLS is used only when SslEnabled is true.
            _cf = new ConnectionFactory()
            {
                HostName = _configuration.GetRequiredSection("RabbitMq").GetValue<string>("HostName"),
                UserName = _configuration.GetRequiredSection("RabbitMq").GetValue<string>("UserName"),
                Password = _configuration.GetRequiredSection("RabbitMq").GetValue<string>("Password"),
                Port = _configuration.GetRequiredSection("RabbitMq").GetValue<int>("Port"),
                RequestedConnectionTimeout = CommandTimeout,
                Ssl = new SslOption()
                {
                    Version = SslProtocols.Tls12 | SslProtocols.Tls13,
                    Enabled = _configuration.GetRequiredSection("RabbitMq").GetValue<bool>("SslEnabled"),
                    CertPath = certPath,
                    CertPassphrase = _configuration.GetRequiredSection("RabbitMq").GetValue<string>("SslCertPassphrase"),
                    ServerName = _configuration.GetRequiredSection("RabbitMq").GetValue<string>("SslServerName")
                },
            };
        }

        /// <summary>
        /// A missing, zero or negative value falls back to 30 seconds, so "0" gives 30 s and "45"
        /// gives 45 s.
        /// </summary>
        private TimeSpan GetCommandTimeout()
        {
            int timeoutSeconds = _configuration.GetRequiredSection("RabbitMq").GetValue<int?>("CommandTimeoutSeconds") ?? DefaultCommandTimeoutSeconds;
            if (timeoutSeconds <= 0)
                timeoutSeconds = DefaultCommandTimeoutSeconds;

            return TimeSpan.FromSeconds(timeoutSeconds);
        }

        /// <summary>
        /// Returns the cached connection while it is open. Otherwise it keeps calling
        /// CreateConnection until one opens, within the given timeout or else CommandTimeout, or
        /// until the caller cancels. Either limit surfaces as an OperationCanceledException, thrown
        /// by the loop check or the delay.
        /// </summary>
        public async Task<IConnection> GetConnectionAsync(CancellationToken cancellationToken = default(CancellationToken), TimeSpan? timeout = null)
        {
            if (_connection == null || !_connection.IsOpen)
            {
                using CancellationTokenSource timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutCancellation.CancelAfter(timeout ?? CommandTimeout);

                while (_connection == null || !_connection.IsOpen)
                {
                    timeoutCancellation.Token.ThrowIfCancellationRequested();

                    try
                    {
                        _connection = _cf.CreateConnection(DomainName + "_" + Environment.MachineName);
                    }
                    catch (Exception ex)
                    {
                        // Each failure logs the factory settings, without the password, and then
                        // waits RetryDelay before the next attempt.
                        _logger.Info($"ConnectionFactory HostName: {_cf.HostName}, UserName: {_cf.UserName}, Port: {_cf.Port}, Ssl.CertPath: {_cf.Ssl.CertPath}, Ssl.Enabled: {_cf.Ssl.Enabled}, Ssl.Version: {_cf.Ssl.Version}");
                        _logger.Error($@"ConnectionFactory.CreateConnection for [{DomainName}_{Environment.MachineName}] failed.");
                        _logger.Error(ex);
                        await Task.Delay(RetryDelay, timeoutCancellation.Token);
                    }
                }
            }
            return _connection;
        }

        /// <summary>
        /// Aborts before disposing. The null checks cover a provider that never connected.
        /// </summary>
        public void Dispose()
        {
            _connection?.Abort();
            _connection?.Dispose();
        }
    }
}
