/*
 * Carries a text print request as Base64-encoded rows, plus a command id, a code page name
 * (default "cp852") and an optional idempotency key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RabbitMQCommunication.Commands
{
    public sealed class PrintTextArrayCommand : ICommandObjectDecorator
    {
        /// <summary>
        /// Leaves every property at its default: rows and code page null, CommandId 0, and no
        /// random id drawn.
        /// </summary>
        public PrintTextArrayCommand()
        {
        }

        public PrintTextArrayCommand(IEnumerable<string> base64Rows, int commandId = 0, string codePage = "cp852", string idempotencyKey = null)
        {
            // The rows are copied into a list, so later changes to the caller's sequence are not
            // sent.
            Base64Rows = base64Rows?.ToList() ?? throw new ArgumentNullException(nameof(base64Rows));
            // Zero means no id was given, so it is replaced by a random non-negative id.
            CommandId = commandId == 0 ? System.Random.Shared.Next() : commandId;
            CodePage = codePage;
            IdempotencyKey = idempotencyKey;
        }

        public int CommandId { get; set; }
        public List<string> Base64Rows { get; set; }
        public string CodePage { get; set; }
        public string IdempotencyKey { get; set; }
    }
}
