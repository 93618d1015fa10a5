/*
 * Holds one payment entry of a fiscal print order; the nullable ExchangeRate allows a payment with
 * no rate.
 */
namespace RabbitMQCommunication.Commands.FiscalDevice;

public sealed class PrintFiscalDocumentPayment
{
    public string PaymentType { get; set; }
    public decimal Value { get; set; }
    public string CurrencyIsoCode { get; set; }
    public decimal? ExchangeRate { get; set; }
    public string Description { get; set; }
    public string PaymentNumber { get; set; }
}
