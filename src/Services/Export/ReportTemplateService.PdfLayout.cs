using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Strings;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Models.Reporting;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace GartaTro.UI.Services.Export;

public partial class ReportTemplateService
{
    /// <summary>
    /// What the PDF report's sections share: the page cursor, the body font and brush, the crime
    /// date text, and the footer pass; the sections themselves are in ReportTemplateService.Pdf.cs.
    /// </summary>
    private sealed partial class PdfReportGenerator
    {
        private readonly PdfDocument pdfDoc;
        private readonly ReportTemplate template;
        private readonly CollectiveReportData data;
        // The cursor owns the current page and its graphics context and moves Y down as content is
        // drawn. It is disposed explicitly before the footer pass, so a second XGraphics is never
        // opened on a page that still has one.
        private readonly PageCursor writer;
        private readonly XFont serifBodyFont = new XFont(StringTable.CachedString677(), 11, XFontStyle.Regular);
        private readonly XSolidBrush slateBrush = new XSolidBrush(XColor.FromArgb(15, 23, 42));
        // crimeDateStr is reused by the cover and by every subscriber detail block, so it is
        // resolved here, before any section.
        private readonly string crimeDateStr;

        public PdfReportGenerator(PdfDocument pdfDoc, ReportTemplate template, CollectiveReportData data)
        {
            this.pdfDoc = pdfDoc;
            this.template = template;
            this.data = data;
            writer = new PageCursor(pdfDoc);
            crimeDateStr = !string.IsNullOrWhiteSpace(template.CrimeDateText) ? template.CrimeDateText : (data.EventDate.HasValue ? data.EventDate.Value.ToString(StringTable.CachedString496()) : StringTable.CachedString687());
        }

        /// <summary>
        /// Called once after the last section, whichever sections the template enables.
        /// </summary>
        public void ApplyPageFooters()
        {
            // Apply Footers (Page X/Y)
            writer.Dispose();
            // Footers are drawn only after the cursor is disposed, because "page X of Y" needs the
            // final page count, which is not known until every section has been laid out.
            for (int i = 0; i < pdfDoc.PageCount; i++)
            {
                var page = pdfDoc.Pages[i];
                using var gfx = XGraphics.FromPdfPage(page);
                // Page numbers are 1-based, and the total is the final page count of the document.
                string foot = $"{StringTable.CachedString1005()}{i + 1}{StringTable.CachedString741()}{pdfDoc.PageCount}";
                var footFont = new XFont(StringTable.CachedString677(), 9, XFontStyle.Regular);
                var footBrush = new XSolidBrush(XColor.FromArgb(148, 163, 184));
                // The footer is centred across the full page width, 28 points above the bottom edge,
                // regardless of the margins.
                gfx.DrawString(foot, footFont, footBrush, new XRect(0, page.Height.Point - 28, page.Width.Point, 18), PdfSharpCore.Drawing.XStringFormats.Center);
            }
        }
    }
}
