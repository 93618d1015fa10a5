// Stands in for Spire.PDF's document and pages (Spire.Pdf), which are not served here: only the
// members the app calls. Reading, sizing and drawing of pages is handed on to PDFsharp.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using Spire.Pdf.Graphics;
using Spire.Pdf.Print;

namespace Spire.Pdf
{
    public class PdfDocument : IDisposable
    {
        private readonly PdfSharp.Pdf.PdfDocument _document;
        private byte[] _bytes;

        public PdfDocument()
        {
            _document = new PdfSharp.Pdf.PdfDocument();
            Pages = new PdfPageCollection(this, _document);
        }

        public PdfDocument(Stream stream)
        {
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            _bytes = copy.ToArray();
            _document = PdfReader.Open(new MemoryStream(_bytes), PdfDocumentOpenMode.Import);
            Pages = new PdfPageCollection(this, _document);
        }

        public PdfPageCollection Pages { get; }

        public PdfPageSettings PageSettings { get; } = new PdfPageSettings();

        /// <summary>
        /// Prints the selected pages to the printer's spool folder, each as a one-page PDF the size
        /// of the paper, between BeginPrint and EndPrint.
        /// </summary>
        public void Print(PdfPrintSettings settings)
        {
            // settings.PrintController is never read in this stub, unlike Spire.PDF, which runs
            // the print job through that controller (a StandardPrintController, for one, keeps the
            // printing dialog from showing).
            settings.OnBeginPrint(this);
            var last = Math.Min(settings.ToPage ?? Pages.Count, Pages.Count);
            for (var pageNumber = settings.FromPage ?? 1; pageNumber <= last; pageNumber++)
            {
                var page = Pages[pageNumber - 1];
                var paper = settings.PaperSize == null
                    ? page.Size
                    : new SizeF(settings.PaperSize.Width * 0.72f, settings.PaperSize.Height * 0.72f);
                var scale = Math.Min(paper.Width / page.Size.Width, paper.Height / page.Size.Height);

                var sheet = new PdfSharp.Pdf.PdfDocument();
                var sheetPage = sheet.AddPage();
                sheetPage.Width = XUnit.FromPoint(paper.Width);
                sheetPage.Height = XUnit.FromPoint(paper.Height);
                using (var graphics = XGraphics.FromPdfPage(sheetPage))
                using (var form = page.CreateTemplate().OpenForm())
                {
                    graphics.DrawImage(form, 0, 0, page.Size.Width * scale, page.Size.Height * scale);
                }

                using var spooled = new MemoryStream();
                sheet.Save(spooled);
                SpoolFolder.Write(settings.PrinterName, ".pdf", spooled.ToArray());
            }

            settings.OnEndPrint(this);
        }

        /// <summary>
        /// The document as PDF bytes, for drawing its pages elsewhere.
        /// </summary>
        internal byte[] GetBytes()
        {
            if (_bytes == null)
            {
                using var output = new MemoryStream();
                _document.Save(output);
                _bytes = output.ToArray();
            }

            return _bytes;
        }

        public void Dispose()
        {
            _document.Dispose();
        }
    }

    public class PdfPageCollection
    {
        private readonly PdfDocument _owner;
        private readonly PdfSharp.Pdf.PdfDocument _document;
        private readonly List<PdfPageBase> _pages = new List<PdfPageBase>();

        internal PdfPageCollection(PdfDocument owner, PdfSharp.Pdf.PdfDocument document)
        {
            _owner = owner;
            _document = document;
            for (var i = 0; i < document.PageCount; i++)
            {
                _pages.Add(new PdfPageBase(owner, document.Pages[i], i + 1, new PdfMargins(0)));
            }
        }

        public int Count => _pages.Count;

        public PdfPageBase this[int index] => _pages[index];

        public PdfPageBase Add(SizeF size, PdfMargins margins)
        {
            var page = _document.AddPage();
            page.Width = XUnit.FromPoint(size.Width);
            page.Height = XUnit.FromPoint(size.Height);
            var added = new PdfPageBase(_owner, page, _pages.Count + 1, margins);
            _pages.Add(added);
            return added;
        }
    }

    public class PdfPageBase
    {
        private readonly PdfDocument _owner;
        private readonly int _pageNumber;

        internal PdfPageBase(PdfDocument owner, PdfSharp.Pdf.PdfPage page, int pageNumber, PdfMargins margins)
        {
            _owner = owner;
            _pageNumber = pageNumber;
            Size = new SizeF((float)page.Width.Point, (float)page.Height.Point);
            Canvas = new PdfCanvas(page, margins);
        }

        public SizeF Size { get; }

        public PdfCanvas Canvas { get; }

        public PdfTemplate CreateTemplate()
        {
            return new PdfTemplate(_owner, _pageNumber);
        }
    }

    public class PdfPageSettings
    {
        internal PdfMargins Margins { get; private set; } = new PdfMargins(0);

        public void SetMargins(float margin)
        {
            Margins = new PdfMargins(margin);
        }
    }
}
