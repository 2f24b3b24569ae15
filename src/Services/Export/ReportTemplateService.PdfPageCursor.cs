/*
 * Lays out PDF report pages top to bottom with a cursor that tracks the vertical position on the
 * current A4 portrait page and opens a fresh page when content won't fit. The table helpers draw
 * one header or data row at the cursor's Y, stepping left to right through the column widths from
 * the left margin, then move Y down by the row height. These helpers never break pages themselves,
 * so space must be reserved with EnsureSpace before a row is drawn. The cursor owns the current
 * page's XGraphics and disposes it on each page change and on Dispose.
 */
using GartaTro.UI.Helpers;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Models.ContactAnalysis;
using GartaTro.UI.Models.Reporting;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using System;
using System.Collections.Concurrent;
using System.Windows;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace GartaTro.UI.Services.Export;

public partial class ReportTemplateService
{
    private class PageCursor : IDisposable
    {
        public PdfDocument Document { get; }
        public PdfPage CurrentPage { get; set; } = null!;
        public XGraphics CurrentGfx { get; set; } = null!;

        public double MarginLeft => 40;
        public double MarginRight => 40;
        public double MarginTop => 40;
        public double MarginBottom => 45;
        public double ContentWidth => (double)CurrentPage.Width - MarginLeft - MarginRight;
        /// <summary>
        /// On A4 (842 points tall) this is 797, so the bottom margin is slightly larger than the
        /// top one.
        /// </summary>
        public double MaxY => (double)CurrentPage.Height - MarginBottom;

        private double _y;
        public double Y { get => _y; set => _y = value; }

        public PageCursor(PdfDocument doc)
        {
            Document = doc;
            CurrentPage = Document.AddPage();
            CurrentPage.Size = PdfSharpCore.PageSize.A4;
            CurrentPage.Orientation = PdfSharpCore.PageOrientation.Portrait;
            CurrentGfx = XGraphics.FromPdfPage(CurrentPage);
            Y = MarginTop;
        }

        public void EnsureSpace(double requiredHeight)
        {
            // A row that ends exactly at MaxY still fits. For example, Y 780 plus a height of 20
            // gives 800, which is over 797 and starts a new page.
            if (Y + requiredHeight > MaxY)
                NewPage();
        }

        public void NewPage()
        {
            // The old page's graphics are released before the new page gets its own.
            CurrentGfx?.Dispose();
            CurrentPage = Document.AddPage();
            CurrentPage.Size = PdfSharpCore.PageSize.A4;
            CurrentPage.Orientation = PdfSharpCore.PageOrientation.Portrait;
            CurrentGfx = XGraphics.FromPdfPage(CurrentPage);
            Y = MarginTop;
        }

        private bool _disposed;
        public void Dispose()
        {
            // Makes repeated Dispose calls harmless.
            if (!_disposed)
            {
                CurrentGfx?.Dispose();
                _disposed = true;
            }
        }
    }

    private static void DrawPdfTableHeader(ref PageCursor w, string[] headers, double[] colWidths,
        XFont headerFont, XBrush headerBrush, XBrush cellBrush, XPen borderPen, double rowHeight)
    {
        double x = w.MarginLeft;
        // The header count sets how many columns are drawn, so colWidths needs at least that many
        // entries.
        for (int i = 0; i < headers.Length; i++)
        {
            double cw = colWidths[i];
            w.CurrentGfx.DrawRectangle(borderPen, headerBrush, x, w.Y, cw, rowHeight);
            // Insets the text 3 points on each side so centred text stays clear of the cell
            // borders.
            var headerRect = new XRect(x + 3, w.Y, cw - 6, rowHeight);
            w.CurrentGfx.DrawString(headers[i], headerFont, cellBrush, headerRect, XStringFormats.Center);
            x += cw;
        }
        // Y moves only after every cell is drawn, so all cells share the same top edge.
        w.Y += rowHeight;
    }

    private static void DrawPdfTableRow(ref PageCursor w, string[] cells, double[] colWidths,
        XFont cellFont, XBrush fillBrush, XBrush cellBrush, XPen borderPen, double rowHeight)
    {
        double x = w.MarginLeft;
        for (int i = 0; i < cells.Length; i++)
        {
            double cw = colWidths[i];
            w.CurrentGfx.DrawRectangle(borderPen, fillBrush, x, w.Y, cw, rowHeight);
            // Data cells use a narrower 2-point inset than the header.
            var cellRect = new XRect(x + 2, w.Y, cw - 4, rowHeight);
            w.CurrentGfx.DrawString(cells[i], cellFont, cellBrush, cellRect, XStringFormats.Center);
            x += cw;
        }
        w.Y += rowHeight;
    }
}
