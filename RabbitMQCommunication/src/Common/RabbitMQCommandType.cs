/*
 * Lists the kinds of message sent over the queues, stored as a byte. From PrintBill to CloseDay
 * each request has an odd value and its result the next even value. From UpdateConfiguration
 * onward that pattern breaks, and several requests have no result member.
 */
namespace RabbitMQCommunication.Common;

public enum RabbitMQCommandType : byte
{
    /// <summary>
    /// Zero is the byte default, so an unset command type reads as Error.
    /// </summary>
    Error = 0,
    PrintBill = 1,
    PrintBillResult = 2,
    PrintFiscal = 3,
    PrintFiscalResult = 4,
    PrintInvoice = 5,
    PrintInvoiceResult = 6,
    PrintInvoiceDuplicate = 7,
    PrintInvoiceDuplicateResult = 8,
    PrintFiscalDuplicate = 9,
    PrintFiscalDuplicateResult = 10,
    PrintPdf = 11,
    PrintPdfResult = 12,
    UpdateFiscalPrinterConnectionParametres = 13,
    UpdateFiscalPrinterConnectionParametresResult = 14,
    UpdateVatRates = 15,
    UpdateVatRatesResult = 16,
    ReadCard = 17,
    ReadCardResult = 18,
    PaymentCharge = 19,
    PaymentChargeResult = 20,
    TestPaymentCharge = 21,
    TestPaymentChargeResult = 22,
    Reverse = 23,
    ReverseResult = 24,
    ReverseTest = 25,
    ReverseTestResult = 26,
    Refund = 27,
    RefundResult = 28,
    PreAuthorization = 29,
    PreAuthorizationResult = 30,
    CloseDay = 31,
    CloseDayResult = 32,
    UpdateConfiguration = 33,
    PrintCustomFiscalReport = 34,
    PrintDayFiscalReport = 35,
    /// <summary>
    /// Its reply uses the suffix Response, not Result.
    /// </summary>
    SetFiscalPrinterHours = 36,
    SetFiscalPrinterHoursResponse = 37,
    OpenMoneyBox = 38,
    OpenMoneyBoxResponse = 39,
    CancelFiscalPrint = 40,
    CancelFiscalPrintResult = 41,
    PrintTextArray = 42,
    PrintTextArrayResult = 43,
    /// <summary>
    /// Control commands of a position's devices, routed to the parent position's queue.
    /// </summary>
    TurnOn = 44,
    TurnOff = 45,
    Reset = 46,
    StopReading = 47,
    DisableReading = 48,
    EnableReading = 49,
    GetTransactions = 50,
    /// <summary>
    /// Sits at 51, not next to UpdateConfiguration at 33, so matching request to result cannot rely
    /// on adjacent values.
    /// </summary>
    UpdateConfigurationResult = 51,
}
