/*
 * Command built on RozkazDF. The constructor forwards p_Rozkaz to the base and turns a zero or
 * omitted id into Random.Next. The parameterless form leaves CommandId at 0.
 */
using CommonDeviceCommunication.DrukarkaFiskalna;

namespace RabbitMQCommunication.Commands.FiscalDevice
{
    public class PrintCustomFiscalReportCommand : RozkazDF, ICommandObjectDecorator
    {
        public PrintCustomFiscalReportCommand()
        {
        }

        public PrintCustomFiscalReportCommand(EnumRodzajOperacji p_Rozkaz, int commandId = 0) : base(p_Rozkaz)
        {
            if (commandId == 0)
                commandId = new System.Random().Next();
            CommandId = commandId;
        }

        public int CommandId { get; set; }
    }
}
