/*
 * Reads the command line and turns the JSON body into the command class mapped to the type. It
 * then sends the command through a back-office helper and blocks until a reply comes or the
 * timeout passes. Everything meant for a person goes to standard error and only the reply JSON
 * goes to standard output, so the output can be piped. Exit code 0 means a reply was printed, 1
 * that sending failed or no reply came, and 2 a usage error.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using NLog;
using RabbitMQCommunication.Commands;
using RabbitMQCommunication.Commands.FiscalDevice;
using RabbitMQCommunication.Commands.Therminal;
using RabbitMQCommunication.Common;
using System;
using System.Collections.Generic;

namespace RabbitMQCommunication.Example
{
    /// <summary>
    /// Plays the back office: sends one command to a client's position and prints the reply.
    /// Arguments: the command type, its JSON body, the client token, the position token and
    /// optionally the reply timeout in seconds (else CommandTimeoutSeconds of appsettings.json).
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The command class each command type's JSON body is read into.
        /// </summary>
        private static readonly Dictionary<RabbitMQCommandType, Type> CommandClasses = new Dictionary<RabbitMQCommandType, Type>
        {
            [RabbitMQCommandType.PrintFiscal] = typeof(PrintFiscalDocumentCommand),
            [RabbitMQCommandType.PrintFiscalDuplicate] = typeof(PrintFiscalDocumentCommand),
            [RabbitMQCommandType.PrintBill] = typeof(PrintFiscalDocumentCommand),
            [RabbitMQCommandType.PrintInvoice] = typeof(PrintFiscalDocumentCommand),
            [RabbitMQCommandType.PrintInvoiceDuplicate] = typeof(PrintFiscalDocumentCommand),
            [RabbitMQCommandType.PrintCustomFiscalReport] = typeof(PrintCustomFiscalReportCommand),
            [RabbitMQCommandType.PrintDayFiscalReport] = typeof(PrintCustomFiscalReportCommand),
            [RabbitMQCommandType.SetFiscalPrinterHours] = typeof(SetFiscalPrinterHoursCommand),
            [RabbitMQCommandType.OpenMoneyBox] = typeof(OpenMoneyBoxCommand),
            [RabbitMQCommandType.CancelFiscalPrint] = typeof(CancelFiscalPrintCommand),
            [RabbitMQCommandType.PrintPdf] = typeof(PrintPdfCommand),
            [RabbitMQCommandType.PrintTextArray] = typeof(PrintTextArrayCommand),
            [RabbitMQCommandType.ReadCard] = typeof(CardReadCommand),
            [RabbitMQCommandType.UpdateConfiguration] = typeof(UpdateConfigurationCommand),
            [RabbitMQCommandType.PaymentCharge] = typeof(PaymentChargeCommand),
            [RabbitMQCommandType.TestPaymentCharge] = typeof(TestPaymentChargeCommand),
            [RabbitMQCommandType.Reverse] = typeof(ReverseCommand),
            [RabbitMQCommandType.Refund] = typeof(RefundCommand),
            [RabbitMQCommandType.PreAuthorization] = typeof(PreAuthorizationCommand),
            [RabbitMQCommandType.CloseDay] = typeof(CloseDayCommand),
        };

        public static int Main(string[] args)
        {
            // The checks run in order, so args[0] is read only when there are at least four
            // arguments. Enum.TryParse also accepts a number: a number outside the enum still
            // parses, but the dictionary lookup then rejects it, as it would a defined type with
            // no entry.
            if (args.Length < 4 || !Enum.TryParse(args[0], out RabbitMQCommandType commandType) || !CommandClasses.TryGetValue(commandType, out Type commandClass))
            {
                Console.Error.WriteLine("Usage: <CommandType> '<json body>' <clientToken> <positionToken> [timeoutSeconds]");
                Console.Error.WriteLine("CommandType: " + string.Join(", ", CommandClasses.Keys));
                return 2;
            }

            // Properties missing from the body keep their defaults. PrintBill and PrintInvoice
            // both read into PrintFiscalDocumentCommand, so only the command type passed along
            // tells them apart.
            var command = (ICommandObjectDecorator)JsonConvert.DeserializeObject(args[1], commandClass);

            var settings = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json");
            // The optional fifth argument is added after the JSON file, so it overrides
            // CommandTimeoutSeconds there; for example, 30 replaces the file's value.
            if (args.Length > 4)
                settings.AddInMemoryCollection(new Dictionary<string, string> { ["RabbitMq:CommandTimeoutSeconds"] = args[4] });
            IConfiguration configuration = settings.Build();

            // Writes Info and above to standard error, so standard output stays free for the
            // reply.
            LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().FilterMinLevel(LogLevel.Info).WriteToConsole(stderr: true));
            ILogger logger = LogManager.GetCurrentClassLogger();

            // using var disposes at the end of Main in reverse order: first the helper, then the
            // connection provider it uses.
            using var rabbitMqConnectionProvider = new RabbitMqConnectionProvider(configuration, logger);
            using var backOffice = new BackOfficeCommandHelper(logger, args[2], args[3], rabbitMqConnectionProvider);

            Console.Error.WriteLine($"Sending {commandType} ({commandClass.Name}, CommandId {command.CommandId}) to {args[2]}_{args[3]}, waiting up to {rabbitMqConnectionProvider.CommandTimeout.TotalSeconds} s");
            // Blocks the thread until a reply arrives or the timeout passes.
            object reply = backOffice.sendCommandAndWait(commandType, command);

            // sendCommandAndWait gives null when sending failed and a bare object when no reply came.
            if (reply == null || reply.GetType() == typeof(object))
            {
                Console.Error.WriteLine(reply == null ? "The command could not be sent." : "No reply came.");
                return 1;
            }

            Console.WriteLine(JsonConvert.SerializeObject(reply, Formatting.Indented));
            return 0;
        }
    }
}
