/*
 * Base for messages carrying one free-form Data string.
 */
namespace RabbitMQCommunication.DTOs
{
    public class BaseDTO
    {
        public string Data { get; set; } = string.Empty;

        public BaseDTO()
        {
        }

        /// <summary>
        /// Assigns even null, replacing the empty default.
        /// </summary>
        public BaseDTO(string data = null)
        {
            Data = data;
        }

        public BaseDTO(BaseDTO baseDTO)
        {
            Data = baseDTO.Data;
        }
    }
}
