using System.Drawing.Printing;

namespace NortaNor.Core.Printer
{
    /// <summary>
    /// Prints without the page-progress window, since pages are printed from a background command;
    /// the progress goes to the status bar instead.
    /// </summary>
    public class CustomPrinterController : StandardPrintController
    {
    }
}
