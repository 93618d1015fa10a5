/*
 * Lists print states for fiscal documents, their copies, invoices and bills, stored as a byte;
 * numbering skips 11 to 14 and has no zero member.
 */
namespace RabbitMQCommunication.DTOs;

public enum FiscalDocumentStatus : byte
{
    SentToPrint = 1,
    Printed = 2,
    CanceledByAccounting = 3,
    PrintError = 4,

    FiscalDocumentCopyPrinting = 5,
    FiscalDocumentCopyPrinted = 6,
    FiscalDocumentCopyPrintedError = 7,

    FiscalInvoiceSentToPrint = 8,
    FiscalInvoicePrinted = 9,
    FiscalInvoiceCopyPrinted = 10,

    FiscalBillSentToPrint = 15,
    FiscalBillPrinted = 16,
    FiscalBillCopyPrinted = 17,

    /// <summary>
    /// Uses 255, the largest byte value.
    /// </summary>
    None = 255
}
