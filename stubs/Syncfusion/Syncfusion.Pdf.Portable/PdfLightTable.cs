// Stand-in for Syncfusion.Pdf.Tables (PdfLightTable, its style, PdfCellStyle, PdfColumn, PdfLightTableDataSourceType, the layout result): a table of bordered, word-wrapped text cells.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Syncfusion.Pdf.Graphics;
using PointF = Syncfusion.Drawing.PointF;

namespace Syncfusion.Pdf.Tables
{
    /// <summary>
    /// Columns share the width from the drawing point to the right edge of the client area equally;
    /// each row is as high as its most wrapped cell. Cells missing from a row are left empty.
    /// </summary>
    public class PdfLightTable
    {
        private const float CellPadding = 2;

        public PdfLightTableStyle Style { get; } = new PdfLightTableStyle();

        public PdfLightTableDataSourceType DataSourceType { get; set; }

        public List<PdfColumn> Columns { get; } = new List<PdfColumn>();

        public List<object[]> Rows { get; } = new List<object[]>();

        /// <summary>
        /// Draws the header (when ShowHeader is set) and the rows on the page; Bounds covers the
        /// table drawn.
        /// </summary>
        public PdfLightTableLayoutResult Draw(PdfPage page, PointF location)
        {
            float width = page.GetClientSize().Width - location.X;
            float columnWidth = width / Columns.Count;
            float y = location.Y;
            if (Style.ShowHeader)
            {
                y += DrawRow(page.Graphics, Columns.Select(c => c.ColumnName).ToArray(), Style.HeaderStyle.Font, location.X, y, columnWidth);
            }
            foreach (object[] row in Rows)
            {
                y += DrawRow(page.Graphics, row, Style.DefaultStyle.Font, location.X, y, columnWidth);
            }
            return new PdfLightTableLayoutResult(new RectangleF(location.X, location.Y, width, y - location.Y));
        }

        /// <summary>
        /// Draws one row of cells and returns its height.
        /// </summary>
        private float DrawRow(PdfGraphics graphics, object[] cells, PdfFont font, float x, float y, float columnWidth)
        {
            float lineHeight = font.MeasureString("W").Height;
            List<List<string>> lines = new List<List<string>>();
            for (int c = 0; c < Columns.Count; c++)
            {
                lines.Add(Wrap(c < cells.Length ? cells[c]?.ToString() : "", font, columnWidth - 2 * CellPadding));
            }
            float height = lines.Max(l => l.Count) * lineHeight + 2 * CellPadding;
            for (int c = 0; c < Columns.Count; c++)
            {
                float left = x + c * columnWidth;
                graphics.DrawRectangle(left, y, columnWidth, height);
                for (int i = 0; i < lines[c].Count; i++)
                {
                    graphics.DrawString(lines[c][i], font, PdfBrushes.Black, new PointF(left + CellPadding, y + CellPadding + i * lineHeight));
                }
            }
            return height;
        }

        /// <summary>
        /// Breaks the text at spaces into lines that fit the width; a word wider than the width
        /// stands on a line of its own.
        /// </summary>
        private static List<string> Wrap(string text, PdfFont font, float width)
        {
            List<string> lines = new List<string>();
            string line = null;
            foreach (string word in (text ?? "").Split(' '))
            {
                string candidate = line == null ? word : line + " " + word;
                if (line != null && font.MeasureString(candidate).Width > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else
                {
                    line = candidate;
                }
            }
            lines.Add(line);
            return lines;
        }
    }

    public class PdfLightTableStyle
    {
        public PdfCellStyle DefaultStyle { get; set; }

        public PdfCellStyle HeaderStyle { get; set; }

        public bool ShowHeader { get; set; }
    }

    public class PdfCellStyle
    {
        public PdfFont Font { get; set; }
    }

    public class PdfColumn
    {
        public PdfColumn(string columnName)
        {
            ColumnName = columnName;
        }

        /// <summary>The text shown in the header.</summary>
        public string ColumnName { get; }
    }

    public enum PdfLightTableDataSourceType
    {
        /// <summary>Columns and rows are added to the table directly.</summary>
        TableDirect
    }

    public class PdfLightTableLayoutResult
    {
        internal PdfLightTableLayoutResult(RectangleF bounds)
        {
            Bounds = bounds;
        }

        public RectangleF Bounds { get; }
    }
}
