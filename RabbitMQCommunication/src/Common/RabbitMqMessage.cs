/*
 * Wraps a payload of type T, together with client token, position token and command type, in a
 * Message. It converts that Message to and from BSON bytes with Newtonsoft.Json. One constructor
 * builds a message to send, and the other decodes received bytes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using System;
using System.IO;

namespace RabbitMQCommunication.Common
{
    public class RabbitMQMessage<T>
    {
        public RabbitMQMessage(string clientToken, string positionToken, RabbitMQCommandType rabbitMQCommandType, T value = default)
            => Value = new Message(clientToken, positionToken, rabbitMQCommandType, value);

        public RabbitMQMessage(byte[] bytes)
            => Value = Deserialize(bytes);

        public Message Value { get; set; }

        /// <summary>
        /// Any failure, including null or malformed bytes, yields a null Value instead of an
        /// exception.
        /// </summary>
        private Message Deserialize(byte[] bytes)
        {
            try
            {
                using var stream = new MemoryStream(bytes);
                using var reader = new BsonDataReader(stream);
                if (reader != null)
                {
                    return new JsonSerializer().Deserialize<Message>(reader);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        public byte[] Serialize()
        {
            using var stream = new MemoryStream();
            // The writer is disposed before ToArray so the BSON document is fully written. ToArray
            // still works after the writer closes the stream.
            using (var writer = new BsonDataWriter(stream))
                new JsonSerializer().Serialize(writer, Value);

            return stream.ToArray();
        }

        /// <summary>
        /// Envelope whose routing tokens sit beside the command type and payload.
        /// </summary>
        public class Message
        {
            public Message(string clientToken, string positionToken, RabbitMQCommandType commandType, T vobject = default)
            {
                ClientToken = clientToken;
                PositionToken = positionToken;
                CommandType = commandType;
                Object = vobject;
            }

            public RabbitMQCommandType CommandType { get; set; }
            public T Object { get; set; }
            public string ClientToken { get; set; }
            public string PositionToken { get; set; }
        }
    }
}
