/*
 * Carries a PDF print request: the content sits in the inherited Data string, alongside a command
 * id, a Base64 flag, an optional paper width and an optional idempotency key.
 */
using RabbitMQCommunication.DTOs;

namespace RabbitMQCommunication.Commands
{
    public class PrintPdfCommand : BaseDTO, ICommandObjectDecorator
    {
        public PrintPdfCommand(string data, int commandId = 0, bool isBase64Encoded = false, int? paperWidthMillimeters = null, string idempotencyKey = null) : base(data)
        {
            // Zero means no id was given, so an explicit 0 is always replaced by a random
            // non-negative id.
            if (commandId == 0)
                commandId = System.Random.Shared.Next();

            CommandId = commandId;
            IsBase64Encoded = isBase64Encoded;
            PaperWidthMillimeters = paperWidthMillimeters;
            IdempotencyKey = idempotencyKey;
        }

        public int CommandId { get; set; }
        public bool IsBase64Encoded { get; set; }
        public int? PaperWidthMillimeters { get; set; }
        public string IdempotencyKey { get; set; }
    }
}
