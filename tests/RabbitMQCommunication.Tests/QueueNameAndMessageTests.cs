/*
 * xUnit tests for queue naming and for message encoding. QueueNameCompositor joins a client token
 * and a position token with underscores, and adds a device suffix for reply queues. A
 * RabbitMQMessage built from a typed command serializes to bytes. Reading those bytes back with
 * object as the type argument gives a Value whose Object, as a string, is JSON for either the
 * device-side RozkazDF or the original command.
 */
using CommonDeviceCommunication.DrukarkaFiskalna;
using Newtonsoft.Json;
using RabbitMQCommunication.Commands.FiscalDevice;
using RabbitMQCommunication.Common;

namespace RabbitMQCommunication.Tests;

public class QueueNameCompositorTests
{
    [Fact]
    public void Composes_the_positions_queue_and_its_reply_queues()
    {
        // The third argument is a parent position, but PrintFiscal still resolves to "pos", unlike
        // the control command in the next test.
        var compositor = new QueueNameCompositor("client", "pos", "parent");

        Assert.Equal("client_pos", compositor.ComposeQueueName(RabbitMQCommandType.PrintFiscal));
        Assert.Equal("client_pos_fiscalPrinter", compositor.ComposeFiscalReplyQueueName());
        Assert.Equal("client_pos_printer", compositor.ComposePrinterReplyQueueName());
        Assert.Equal("client_pos_cardReader", compositor.ComposeCardReaderReplyQueueName());
        Assert.Equal("client_pos_terminal", compositor.ComposeTerminalReplyQueueName());
        // The static overloads take the tokens directly and must produce the same names as the
        // instance methods.
        Assert.Equal("client_pos_fiscalPrinter", QueueNameCompositor.ComposeFiscalReplyQueueName("client", "pos"));
        Assert.Equal("client_pos_cardReader", QueueNameCompositor.ComposeCardReaderReplyQueueName("client", "pos"));
        Assert.Equal("client_pos_terminal", QueueNameCompositor.ComposeTerminalReplyQueueName("client", "pos"));
        // An empty position token gives null rather than a name like "client_".
        Assert.Null(new QueueNameCompositor("client", "").ComposeQueueName(RabbitMQCommandType.PrintFiscal));
    }

    [Fact]
    public void Control_commands_go_to_the_parent_position_when_there_is_one()
    {
        Assert.Equal("client_parent", new QueueNameCompositor("client", "pos", "parent").ComposeQueueName(RabbitMQCommandType.TurnOn));
        // Without a parent, TurnOn falls back to the position's own queue.
        Assert.Equal("client_pos", new QueueNameCompositor("client", "pos").ComposeQueueName(RabbitMQCommandType.TurnOn));
    }

    [Fact]
    public void Decomposes_a_queue_name_into_client_and_position()
    {
        var compositor = new QueueNameCompositor("client", "pos");

        // The reply-queue suffix is expected to be dropped, leaving only the first two
        // underscore-separated parts.
        Assert.True(compositor.DecomposeQueueName("client_pos_fiscalPrinter", out string client, out string position));
        Assert.Equal(("client", "pos"), (client, position));
        // With no underscore the parse fails, and both out values are expected to be reset to
        // null.
        Assert.False(compositor.DecomposeQueueName("clientpos", out client, out position));
        Assert.Equal((null, null), (client, position));
    }
}

public class RabbitMQMessageTests
{
    [Fact]
    public void A_receipt_survives_the_bson_round_trip_as_the_app_reads_it()
    {
        var command = new PrintFiscalDocumentCommand(EnumRodzajOperacji.Paragon, 7) { NumerRachunku = "R/1/2025", FiscalDocumentId = 11, TransactionId = 12 };
        command.Linijki.Add(new RozkazDFLinijka { NazwaTowaru = "Nocleg", Ilosc = 2, CenaBrutto = 150.50m, Wartosc = 301m, StawkaVAT = 8 });
        command.Payments.Add(new PrintFiscalDocumentPayment { PaymentType = "Cash", Value = 301m, CurrencyIsoCode = "PLN" });
        byte[] body = new RabbitMQMessage<PrintFiscalDocumentCommand>("client", "pos", RabbitMQCommandType.PrintFiscal, command).Serialize();

        // The type argument object lets the receiver read a body whose command type it does not
        // know yet.
        var message = new RabbitMQMessage<object>(body);
        // The same JSON must parse as both RozkazDF and the command, so their shared property
        // names have to match.
        RozkazDF rozkaz = JsonConvert.DeserializeObject<RozkazDF>(message.Value.Object.ToString());
        var back = JsonConvert.DeserializeObject<PrintFiscalDocumentCommand>(message.Value.Object.ToString());

        Assert.Equal((RabbitMQCommandType.PrintFiscal, "client", "pos"), (message.Value.CommandType, message.Value.ClientToken, message.Value.PositionToken));
        Assert.Equal((EnumRodzajOperacji.Paragon, "R/1/2025", 11, 12), (rozkaz.Rozkaz, rozkaz.NumerRachunku, rozkaz.FiscalDocumentId, rozkaz.TransactionId));
        var line = Assert.Single(rozkaz.Linijki);
        // Ilosc 2 times CenaBrutto 150.50 gives Wartosc 301, which equals the payment value.
        Assert.Equal(("Nocleg", 2m, 150.50m, 301m, 8m), (line.NazwaTowaru, line.Ilosc, line.CenaBrutto, line.Wartosc, line.StawkaVAT));
        Assert.Equal(7, back.CommandId);
        Assert.Equal(301m, Assert.Single(back.Payments).Value);
    }

    [Fact]
    public void A_garbled_body_gives_no_value()
    {
        // Both a malformed body and an empty one leave Value null instead of throwing.
        Assert.Null(new RabbitMQMessage<object>(new byte[] { 0x2A, 0, 0, 0, 0x10, 0x41 }).Value);
        Assert.Null(new RabbitMQMessage<object>(new byte[0]).Value);
    }
}
