// Stands in for Spire.PDF's drawing types (Spire.Pdf.Graphics), which are not served here: only the
// members the app calls. A template is a page of a document, drawn scaled with PDFsharp's XPdfForm.
using System.Drawing;
using System.IO;
using PdfSharp.Drawing;

namespace Spire.Pdf.Graphics
{
    public class PdfCanvas
    {
        private readonly PdfSharp.Pdf.PdfPage _page;
        private readonly PdfMargins _margins;

        internal PdfCanvas(PdfSharp.Pdf.PdfPage page, PdfMargins margins)
        {
            _page = page;
            _margins = margins;
        }

        public void DrawTemplate(PdfTemplate template, PointF location, SizeF size)
        {
            using var graphics = XGraphics.FromPdfPage(_page, XGraphicsPdfPageOptions.Append);
            using var form = template.OpenForm();
            graphics.DrawImage(form, _margins.Left + location.X, _margins.Top + location.Y, size.Width, size.Height);
        }
    }

    public class PdfMargins
    {
        public PdfMargins(float margin)
        {
            Left = margin;
            Top = margin;
        }

        internal float Left { get; }
        internal float Top { get; }
    }

    public class PdfTemplate
    {
        private readonly PdfDocument _document;
        private readonly int _pageNumber;

        internal PdfTemplate(PdfDocument document, int pageNumber)
        {
            _document = document;
            _pageNumber = pageNumber;
        }

        internal XPdfForm OpenForm()
        {
            var form = XPdfForm.FromStream(new MemoryStream(_document.GetBytes()));
            form.PageNumber = _pageNumber;
            return form;
        }
    }
}
