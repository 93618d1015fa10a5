namespace NortaNor.Core.Terminal
{
    /// <summary>
    /// The payment terminal of the position. The pages hold it; no terminal operation is run yet.
    /// </summary>
    public class TerminalService
    {
    }
}
