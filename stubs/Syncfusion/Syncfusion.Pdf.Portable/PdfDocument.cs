// Stand-in for Syncfusion.Pdf's PdfDocument, page collection and PdfPage: a PdfSharpCore document whose pages keep a margin round their client area.
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Syncfusion.Pdf
{
    /// <summary>
    /// Pages are added through Pages; Save writes the document, with all that was drawn, to a stream.
    /// </summary>
    public class PdfDocument
    {
        private readonly PdfSharpCore.Pdf.PdfDocument _document = new PdfSharpCore.Pdf.PdfDocument();

        public PdfDocument()
        {
            Pages = new PdfPageCollection(_document);
        }

        public PdfPageCollection Pages { get; }

        /// <summary>
        /// Ends the drawing on every page and writes the PDF to the stream, leaving it open.
        /// </summary>
        public void Save(Stream stream)
        {
            foreach (PdfPage page in Pages.Added)
            {
                page.Graphics.EndDrawing();
            }
            _document.Save(stream, false);
        }

        public void Close(bool completely)
        {
            _document.Dispose();
        }
    }

    public class PdfPageCollection
    {
        private readonly PdfSharpCore.Pdf.PdfDocument _document;

        internal PdfPageCollection(PdfSharpCore.Pdf.PdfDocument document)
        {
            _document = document;
        }

        internal List<PdfPage> Added { get; } = new List<PdfPage>();

        /// <summary>
        /// Adds an A4 page at the end of the document.
        /// </summary>
        public PdfPage Add()
        {
            PdfPage page = new PdfPage(_document.AddPage());
            Added.Add(page);
            return page;
        }
    }

    /// <summary>
    /// A page whose drawing area (the client area) lies inside a margin of 40 points on each side.
    /// </summary>
    public class PdfPage
    {
        internal const double Margin = 40;

        internal PdfPage(PdfSharpCore.Pdf.PdfPage page)
        {
            Graphics = new Graphics.PdfGraphics(page, GetClientSize(page));
        }

        public Graphics.PdfGraphics Graphics { get; }

        public SizeF GetClientSize()
        {
            return Graphics.ClientSize;
        }

        private static SizeF GetClientSize(PdfSharpCore.Pdf.PdfPage page)
        {
            return new SizeF((float)(page.Width.Point - 2 * Margin), (float)(page.Height.Point - 2 * Margin));
        }
    }
}
