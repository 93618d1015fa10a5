/*
 * Wraps the device operation that sets fiscal printer hours with a command id, drawing a random id
 * whenever the caller passes zero.
 */
using CommonDeviceCommunication.DrukarkaFiskalna;
using System;

namespace RabbitMQCommunication.Commands.FiscalDevice;

public class SetFiscalPrinterHoursCommand : RozkazDF, ICommandObjectDecorator
{
    public SetFiscalPrinterHoursCommand()
    {
    }

    public SetFiscalPrinterHoursCommand(EnumRodzajOperacji p_Rozkaz, int commandId = 0) : base(p_Rozkaz)
    {
        commandId = commandId == 0 ? new Random().Next() : commandId;

        CommandId = commandId;
    }

    public int CommandId { get; set; }
}
