/*
 * Base result of a command, matched to it by CommandId.
 */
namespace RabbitMQCommunication.DTOs
{
    public class ResultDTO
    {
        /// <summary>
        /// A null isSucces counts as failure, and a null or empty transactionId is stored as "0".
        /// ErrorMessage and Data may stay null.
        /// </summary>
        public ResultDTO(int commandId, bool? isSucces, string errorMessag = null, string transactionId = null, string data = null)
        {
            CommandId = commandId;
            IsSuccess = isSucces ?? false;

            if (string.IsNullOrEmpty(transactionId))
                transactionId = "0";

            TransactionId = transactionId;
            ErrorMessage = errorMessag;
            Data = data;
        }

        public int CommandId { get; set; }
        public bool IsSuccess { get; set; }
        public string TransactionId { get; set; }
        public string ErrorMessage { get; set; }
        public string Data { get; set; }
    }
}
