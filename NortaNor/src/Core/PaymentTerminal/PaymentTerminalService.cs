namespace NortaNor.Core.PaymentTerminal
{
    /// <summary>
    /// Payment terminal operations; none is called yet.
    /// </summary>
    public static class PaymentTerminalService
    {
    }
}
