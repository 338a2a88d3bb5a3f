// Stand-in for Syncfusion.Pdf.Graphics (PdfGraphics, PdfFont, PdfTrueTypeFont, PdfFontStyle, PdfBrush, PdfBrushes, PdfBitmap): drawing handed on to PdfSharpCore's XGraphics.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using PointF = Syncfusion.Drawing.PointF;

namespace Syncfusion.Pdf.Graphics
{
    /// <summary>
    /// Draws on one page; coordinates start at the top-left of the page's client area.
    /// </summary>
    public class PdfGraphics
    {
        private readonly PdfSharpCore.Pdf.PdfPage _page;
        private XGraphics _graphics;

        internal PdfGraphics(PdfSharpCore.Pdf.PdfPage page, SizeF clientSize)
        {
            _page = page;
            ClientSize = clientSize;
        }

        public SizeF ClientSize { get; }

        /// <summary>
        /// Draws the text with its top-left at the point. Nothing is drawn for null text.
        /// </summary>
        public void DrawString(string s, PdfFont font, PdfBrush brush, PointF point)
        {
            if (s == null)
            {
                return;
            }
            Graphics.DrawString(s, font.Font, brush.Brush, point.X, point.Y, XStringFormats.TopLeft);
        }

        public void DrawImage(PdfBitmap image, float x, float y, float width, float height)
        {
            Graphics.DrawImage(image.Image, x, y, width, height);
        }

        internal void DrawRectangle(float x, float y, float width, float height)
        {
            Graphics.DrawRectangle(new XPen(XColors.Black, 0.5), x, y, width, height);
        }

        /// <summary>
        /// Finishes the page's content; the document calls this before it is saved.
        /// </summary>
        internal void EndDrawing()
        {
            _graphics?.Dispose();
            _graphics = null;
        }

        private XGraphics Graphics
        {
            get
            {
                if (_graphics == null)
                {
                    _graphics = XGraphics.FromPdfPage(_page);
                    _graphics.TranslateTransform(PdfPage.Margin, PdfPage.Margin);
                }
                return _graphics;
            }
        }
    }

    public abstract class PdfFont
    {
        private static readonly XGraphics MeasureContext = XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);

        internal XFont Font { get; set; }

        /// <summary>
        /// Width of the text and the font's line height, in points.
        /// </summary>
        public SizeF MeasureString(string text)
        {
            XSize size = MeasureContext.MeasureString(text ?? "", Font);
            return new SizeF((float)size.Width, (float)size.Height);
        }
    }

    /// <summary>
    /// A font read from TrueType font data. Fonts made from the same stream share one face.
    /// </summary>
    public class PdfTrueTypeFont : PdfFont
    {
        static PdfTrueTypeFont()
        {
            GlobalFontSettings.FontResolver = StreamFontResolver.Instance;
        }

        public PdfTrueTypeFont(Stream fontStream, float size)
            : this(fontStream, size, PdfFontStyle.Regular)
        {
        }

        public PdfTrueTypeFont(Stream fontStream, float size, PdfFontStyle style)
        {
            string family = StreamFontResolver.Instance.Register(fontStream);
            XFontStyle xstyle = style.HasFlag(PdfFontStyle.Bold) ? XFontStyle.Bold : XFontStyle.Regular;
            Font = new XFont(family, size, xstyle, new XPdfFontOptions(PdfFontEncoding.Unicode));
        }
    }

    [Flags]
    public enum PdfFontStyle
    {
        Regular = 0,
        Bold = 1
    }

    /// <summary>
    /// Gives PdfSharpCore the font data read from the streams; bold is simulated from the one face.
    /// </summary>
    internal class StreamFontResolver : IFontResolver
    {
        internal static readonly StreamFontResolver Instance = new StreamFontResolver();

        private readonly Dictionary<string, byte[]> _faces = new Dictionary<string, byte[]>();
        private readonly ConditionalWeakTable<Stream, string> _families = new ConditionalWeakTable<Stream, string>();

        public string DefaultFontName
        {
            get { lock (_faces) return _faces.Keys.FirstOrDefault(); }
        }

        public byte[] GetFont(string faceName)
        {
            lock (_faces) return _faces[faceName];
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            return new FontResolverInfo(familyName, isBold, isItalic);
        }

        internal string Register(Stream fontStream)
        {
            lock (_faces)
            {
                if (!_families.TryGetValue(fontStream, out string family))
                {
                    MemoryStream data = new MemoryStream();
                    fontStream.CopyTo(data);
                    family = "TrueTypeFont" + _faces.Count;
                    _faces[family] = data.ToArray();
                    _families.Add(fontStream, family);
                }
                return family;
            }
        }
    }

    public class PdfBrush
    {
        internal PdfBrush(XBrush brush)
        {
            Brush = brush;
        }

        internal XBrush Brush { get; }
    }

    public static class PdfBrushes
    {
        public static PdfBrush Black { get; } = new PdfBrush(XBrushes.Black);

        public static PdfBrush Green { get; } = new PdfBrush(XBrushes.Green);

        public static PdfBrush Red { get; } = new PdfBrush(XBrushes.Red);
    }

    /// <summary>
    /// An image read from a stream (PNG, JPEG, ...); Width and Height are in pixels.
    /// </summary>
    public class PdfBitmap
    {
        public PdfBitmap(Stream stream)
        {
            MemoryStream data = new MemoryStream();
            stream.CopyTo(data);
            byte[] bytes = data.ToArray();
            Image = XImage.FromStream(() => new MemoryStream(bytes));
        }

        internal XImage Image { get; }

        public float Width
        {
            get { return Image.PixelWidth; }
        }

        public float Height
        {
            get { return Image.PixelHeight; }
        }
    }
}
