/*
 * Command naming a fiscal document to cancel. The argument constructor draws a random id, while
 * the empty constructor leaves both numbers at 0.
 */
using System;

namespace RabbitMQCommunication.Commands.FiscalDevice
{
    public class CancelFiscalPrintCommand : ICommandObjectDecorator
    {
        public int CommandId { get; set; }
        public int FiscalDocumentId { get; set; }
        public CancelFiscalPrintCommand()
        {
        }
        public CancelFiscalPrintCommand(int fiscalDocumentId)
        {
            FiscalDocumentId = fiscalDocumentId;
            CommandId = new Random().Next();
        }
    }
}
