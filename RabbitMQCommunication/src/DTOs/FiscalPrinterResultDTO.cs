/*
 * Result of a fiscal printer operation, holding document and transaction identifiers, an error
 * flag and a message.
 */
namespace RabbitMQCommunication.DTOs
{
    public class FiscalPrinterResultDTO
    {
        public FiscalPrinterResultDTO(string transactionFiscalDocumentNumber, int fiscalDocumentId, int transactionId, string fiscalDocumentNumber, bool isError, string errorMessage)
        {
            FiscalDocumentNumber = fiscalDocumentNumber;
            IsError = isError;
            // A null message is stored as an empty string. Every other argument is stored as
            // given, null included.
            ErrorMessage = errorMessage ?? string.Empty;
            FiscalDocumentId = fiscalDocumentId;
            TransactionId = transactionId;
            TransactionFiscalDocumentNumber = transactionFiscalDocumentNumber;
        }

        public string FiscalDocumentNumber { get; set; }
        public bool IsError { get; set; }
        public string ErrorMessage { get; set; }
        public int FiscalDocumentId { get; set; }
        public int TransactionId { get; set; }
        public string TransactionFiscalDocumentNumber { get; set; }
    }
}
