// Stands in for Spire.PDF's print settings (Spire.Pdf.Print), which are not served here: only the
// members the app calls. The controller is kept as given: on Windows it drives the GDI spooler
// through System.Drawing's PrintDocument, which does not print on Linux; the spool folder
// (SpoolFolder) takes the printer's place.
using System.Drawing.Printing;

namespace Spire.Pdf.Print
{
    public class PdfPrintSettings
    {
        public string PrinterName { get; set; }

        public PrintController PrintController { get; set; }

        public PaperSize PaperSize { get; set; }

        public event PrintEventHandler BeginPrint;
        public event PrintEventHandler EndPrint;

        internal int? FromPage { get; private set; }
        internal int? ToPage { get; private set; }

        /// <summary>
        /// Pages are numbered from 1; both ends are printed.
        /// </summary>
        public void SelectPageRange(int fromPage, int toPage)
        {
            FromPage = fromPage;
            ToPage = toPage;
        }

        internal void OnBeginPrint(object document) => BeginPrint?.Invoke(document, new PrintEventArgs());

        internal void OnEndPrint(object document) => EndPrint?.Invoke(document, new PrintEventArgs());
    }
}
