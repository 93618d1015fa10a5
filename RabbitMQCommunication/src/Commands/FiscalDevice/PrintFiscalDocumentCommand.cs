/*
 * Holds a fiscal document print order: the device command base plus a payment list, a phone number
 * for the receipt, a currency code and an id from the command-id interface.
 */
using CommonDeviceCommunication.DrukarkaFiskalna;
using System;
using System.Collections.Generic;

namespace RabbitMQCommunication.Commands.FiscalDevice;

public class PrintFiscalDocumentCommand : RozkazDF, ICommandObjectDecorator
{
    public List<PrintFiscalDocumentPayment> Payments { get; set; } = new();

    public PrintFiscalDocumentCommand()
    {
    }

    public PrintFiscalDocumentCommand(EnumRodzajOperacji p_Rozkaz, int commandId = 0) : base(p_Rozkaz)
    {
        // A commandId of zero means none was given, so a random non-negative int replaces it.
        commandId = commandId == 0 ? new Random().Next() : commandId;

        CommandId = commandId;
    }

    public int CommandId { get; set; }
    public string PhoneNumberToSendReceipt { get; set; }
    public string FiscalCurrencyIsoCode { get; set; }
}
