/*
 * Lays out the blocks of a PDF report on PdfSharpCore graphics: headings, wrapped paragraphs,
 * label/value cards, subscriber detail blocks, a generic table and a co-location table with merged
 * cells. Every routine draws at the shared PageCursor's Y, on its current graphics and inside its
 * left margin and content width, and then moves Y down by the height it used. Blocks therefore
 * stack in the order they are called. All text is fitted by first wrapping it into measured lines
 * with WrapTextLines and deriving box heights from the line counts. Before drawing, a block either
 * passes its height to EnsureSpace or compares Y plus that height with MaxY and calls NewPage. The
 * tables then redraw their header row through DrawHeader.
 */
using PdfSharpCore.Drawing;
using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services.Excel;

namespace GartaTro.UI.Services.Export
{
    public partial class ReportTemplateService
    {
        private static void DrawHeading(PageCursor cursor, string t)
        {
            // Asks for 32 units, which covers the 8-unit gap above plus the 22-unit advance below,
            // so the heading is checked as one block before anything moves.
            cursor.EnsureSpace(32);
            cursor.Y += 8;
            // The font family comes from the string table, the same entry every routine here uses,
            // so all blocks share one face and differ only in size and style.
            XFont f = new XFont(StringTable.CachedString677(), 13, XFontStyle.Bold);
            XSolidBrush b = new XSolidBrush(XColor.FromArgb(15, 23, 42)); // #0F172A
            // The rectangle is 18 high for a 13-point bold line, and Y then moves 22, which leaves
            // a small gap before the next block.
            cursor.CurrentGfx.DrawString(t, f, b, new XRect(cursor.MarginLeft, cursor.Y, cursor.ContentWidth, 18), XStringFormats.TopLeft);
            cursor.Y += 22;
        }

        /// <summary>
        /// Parameter s is the gap added after the block and l is the height given to each wrapped
        /// line. A null format falls back to top-left alignment.
        /// </summary>
        private static void DrawWrappedText(PageCursor cursor, string t, XFont f, XBrush b, double s = 6, XStringFormat? format = null, double l = 14)
        {
            // Blank or null text draws nothing but still adds the trailing gap, so callers get the
            // same spacing whether or not a value is present.
            if (string.IsNullOrWhiteSpace(t))
            {
                cursor.Y += s;
                return;
            }

            var lines = WrapTextLines(cursor.CurrentGfx, t, f, cursor.ContentWidth);
            foreach (string line in lines)
            {
                // Space is checked per line rather than for the whole paragraph, so a long
                // paragraph can continue on the next page mid-way. Example: 3 lines with the
                // defaults use 3 × 14 + 6 = 48 units.
                cursor.EnsureSpace(l);
                var r = new XRect(cursor.MarginLeft, cursor.Y, cursor.ContentWidth, l);
                cursor.CurrentGfx.DrawString(line, f, b, r, format ?? XStringFormats.TopLeft);
                cursor.Y += l;
            }

            cursor.Y += s;
        }

        /// <summary>
        /// Draws one row of two side-by-side boxes: a shaded label box 150 units wide on the left
        /// and a white value box filling the rest of the content width.
        /// </summary>
        private static void DrawLabeledValueBox(PageCursor cursor, string k, string v)
        {
            var labelFont = new XFont(StringTable.CachedString677(), 10, XFontStyle.Bold);
            var valueFont = new XFont(StringTable.CachedString677(), 10, XFontStyle.Regular);
            var labelBrush = new XSolidBrush(XColor.FromArgb(51, 65, 85));
            var valueBrush = new XSolidBrush(XColor.FromArgb(15, 23, 42));
            var cardBrush = new XSolidBrush(XColor.FromArgb(241, 245, 249));
            var cardPen = new XPen(XColor.FromArgb(203, 213, 225), 0.75);

            const double labelWidth = 150;
            double valueWidth = cursor.ContentWidth - labelWidth;
            // A null value is replaced with a fallback string before wrapping. The wrap width is
            // the value box minus 16, leaving 8 units of padding on each side.
            var valueLines = WrapTextLines(cursor.CurrentGfx, v ?? StringTable.CachedString674(), valueFont, valueWidth - 16);
            int lineCount = Math.Max(1, valueLines.Count);
            // Each value line takes 13 units plus 6 of padding, with a floor of 20. Example: 1
            // line gives max(20, 19) = 20 and 3 lines give 45. The label box takes the same height
            // so both halves line up.
            double rowHeight = Math.Max(20, lineCount * 13 + 6);

            cursor.EnsureSpace(rowHeight);
            cursor.CurrentGfx.DrawRectangle(cardPen, cardBrush, cursor.MarginLeft, cursor.Y, labelWidth, rowHeight);
            // The label stays a single 12-high line centred vertically. With a 45-high row it
            // starts 16.5 units down; a label longer than the box is not wrapped.
            cursor.CurrentGfx.DrawString(k, labelFont, labelBrush, new XRect(cursor.MarginLeft + 8, cursor.Y + (rowHeight - 12) / 2, labelWidth - 16, 12), XStringFormats.TopLeft);

            cursor.CurrentGfx.DrawRectangle(cardPen, XBrushes.White, cursor.MarginLeft + labelWidth, cursor.Y, valueWidth, rowHeight);
            // Value lines start 4 units below the top of the box and step by the same 13 units
            // used to size the row.
            double lineY = cursor.Y + 4;
            foreach (string line in valueLines)
            {
                cursor.CurrentGfx.DrawString(line, valueFont, valueBrush, new XRect(cursor.MarginLeft + labelWidth + 8, lineY, valueWidth - 16, 13), XStringFormats.TopLeft);
                lineY += 13;
            }

            cursor.Y += rowHeight;
        }

        /// <summary>
        /// Builds up to four text blocks from one SubscriberDetailReport and then draws them in
        /// order: the name and phone line, the identity and personal details line, the traffic
        /// summary, and the IMEI list when there is one. A thin divider closes the block.
        /// </summary>
        private static void DrawSubscriberDetails(PageCursor cursor, SubscriberDetailReport rep, string? footerIpText)
        {
            // When IdentityNo is blank a fallback string is used as the lead-in; otherwise the
            // number is followed by a string-table suffix.
            string firstLine = string.IsNullOrWhiteSpace(rep.IdentityNo)
                ? StringTable.CachedString628()
                : rep.IdentityNo + StringTable.CachedString710();

            // When IsActualUserDifferent is set, the line names ActualUser and wraps the phone
            // number in extra text; otherwise it shows FullName.
            string npPart = !rep.IsActualUserDifferent
                ? StringTable.CachedString636() + rep.FullName + StringTable.CachedString711() + rep.PhoneNumber
                : StringTable.CachedString636() + rep.ActualUser + StringTable.CachedString712() + rep.PhoneNumber + StringTable.CachedString713();

            string addrPart = !string.IsNullOrWhiteSpace(rep.Address)
                ? StringTable.CachedString714() + rep.Address.Trim()
                : StringTable.CachedString628();

            // Null identity, birth date and birth place each become the same fallback string. The
            // address part is added only when the address is not blank, and it is trimmed first.
            string secondLine = StringTable.CachedString715() + firstLine + rep.FullName + StringTable.CachedString716() +
                                (rep.IdentityNo ?? StringTable.CachedString674()) + StringTable.CachedString717() +
                                (rep.BirthDate ?? StringTable.CachedString674()) + StringTable.CachedString718() +
                                (rep.BirthPlace ?? StringTable.CachedString674()) + addrPart;

            string thirdLine = rep.TrafficSummaryText;

            // One space check of 60 units is made up front for the start of the block; each
            // wrapped text call below still checks its own lines.
            cursor.EnsureSpace(60);

            var headerFont = new XFont(StringTable.CachedString677(), 11, XFontStyle.Bold);
            var headerBrush = new XSolidBrush(XColor.FromArgb(15, 23, 42));
            // The small trailing gap of 2 keeps the lines of the block tight together; the divider
            // adds the larger gap at the end.
            DrawWrappedText(cursor, npPart, headerFont, headerBrush, s: 2);

            var infoFont = new XFont(StringTable.CachedString677(), 10, XFontStyle.Regular);
            var infoBrush = new XSolidBrush(XColor.FromArgb(51, 65, 85));
            DrawWrappedText(cursor, secondLine, infoFont, infoBrush, s: 2, l: 13);

            // Italic marks a report flagged IsEmptyOrNoRecords, so an empty traffic summary reads
            // differently from a real one.
            var trafficFont = new XFont(StringTable.CachedString677(), 10, rep.IsEmptyOrNoRecords ? XFontStyle.Italic : XFontStyle.Regular);
            var trafficBrush = new XSolidBrush(XColor.FromArgb(71, 85, 105));
            DrawWrappedText(cursor, thirdLine, trafficFont, trafficBrush, s: 2, l: 13);

            // The IMEI line is skipped entirely when the list is empty, so no empty label is
            // printed.
            if (rep.UsedImeis.Any())
            {
                var imeiFont = new XFont(StringTable.CachedString677(), 10, XFontStyle.Regular);
                var imeiBrush = new XSolidBrush(XColor.FromArgb(30, 58, 138));
                DrawWrappedText(cursor, StringTable.CachedString722() + string.Join(StringTable.CachedString723(), rep.UsedImeis), imeiFont, imeiBrush, s: 2, l: 13);
            }

            var divPen = new XPen(XColor.FromArgb(226, 232, 240), 0.75);
            // The divider is drawn at the current Y without its own space check, right under the
            // last text line.
            cursor.CurrentGfx.DrawLine(divPen, cursor.MarginLeft, cursor.Y, cursor.MarginLeft + cursor.ContentWidth, cursor.Y);
            cursor.Y += 8;
        }

        /// <summary>
        /// Parameter h holds the header titles, r the rows, and rel the relative column weights.
        /// The optional alignments apply per column; columns without one use centre-left.
        /// </summary>
        private static void DrawTable(PageCursor cursor, string[] h, List<string[]> r, double[] rel, XStringFormat[]? columnAlignments = null)
        {
            var borderPen = new XPen(XColor.FromArgb(203, 213, 225), 0.75);
            var rowLinePen = new XPen(XColor.FromArgb(226, 232, 240), 0.5);
            var headerBrush = new XSolidBrush(XColor.FromArgb(241, 245, 249));
            var zebraBrush = new XSolidBrush(XColor.FromArgb(248, 250, 252));
            var whiteBrush = XBrushes.White;
            var headerFont = new XFont(StringTable.CachedString677(), 9, XFontStyle.Bold);
            var cellFont = new XFont(StringTable.CachedString677(), 8.5, XFontStyle.Regular);
            var cellBrush = new XSolidBrush(XColor.FromArgb(30, 41, 59));
            var darkBrush = new XSolidBrush(XColor.FromArgb(15, 23, 42));

            // Weights are scaled to absolute widths. Example: rel {1, 2, 1} with a content width
            // of 400 gives 100, 200 and 100.
            double totalRel = rel.Sum();
            double[] widthFor = new double[rel.Length];
            for (int i = 0; i < rel.Length; i++)
                widthFor[i] = rel[i] / totalRel * cursor.ContentWidth;

            double headerHeight = 22;
            var header = new PdfHeaderStyle
            {
                layout = cursor,
                headers = h,
                borderPen = borderPen,
                fillBrush = headerBrush,
                font = headerFont,
                textBrush = cellBrush,
                columnWidths = widthFor,
                rowHeight = headerHeight
            };
            // Space is reserved for the header plus 20, roughly one minimum row, so a header is
            // not left alone at the bottom of a page.
            cursor.EnsureSpace(headerHeight + 20);
            DrawHeader(ref header);

            for (int ri = 0; ri < r.Count; ri++)
            {
                string[] row = r[ri];
                var cellLines = new List<string>[rel.Length];
                int maxLines = 1;
                for (int ci = 0; ci < rel.Length; ci++)
                {
                    // A row with fewer cells than columns, or a null cell, gets a fallback string.
                    // Cells beyond the column count are ignored.
                    string txt = ci < row.Length ? (row[ci] ?? StringTable.CachedString628()) : StringTable.CachedString628();
                    // Each cell is wrapped to its column width minus 6, matching the 3-unit inset
                    // used when drawing.
                    var lines = WrapTextLines(cursor.CurrentGfx, txt, cellFont, widthFor[ci] - 6);
                    cellLines[ci] = lines;
                    if (lines.Count > maxLines) maxLines = lines.Count;
                }

                // The tallest cell sets the row height at 11.5 per line plus 5, with a floor of
                // 18. Example: 1 line gives 18 and 3 lines give 39.5.
                double rowH = Math.Max(18, maxLines * 11.5 + 5);
                // A row that does not fit moves whole to a new page, and the header is drawn again
                // there so each page starts with column titles.
                if (cursor.Y + rowH > cursor.MaxY)
                {
                    cursor.NewPage();
                    DrawHeader(ref header);
                }

                // Odd rows get the pale zebra fill and even rows are white, counted from the first
                // data row.
                var rowBrush = (ri % 2 == 1) ? zebraBrush : whiteBrush;
                double x = cursor.MarginLeft;
                for (int ci = 0; ci < rel.Length; ci++)
                {
                    double cw = widthFor[ci];

                    // Hücre arka planı
                    cursor.CurrentGfx.DrawRectangle(rowLinePen, rowBrush, x, cursor.Y, cw, rowH);

                    var align = columnAlignments != null && ci < columnAlignments.Length
                        ? columnAlignments[ci]
                        : XStringFormats.CenterLeft;
                    var lines = cellLines[ci];
                    // A single-line cell is drawn in a rectangle the height of the whole row, so a
                    // centred alignment centres it vertically within the row.
                    if (lines.Count <= 1)
                    {
                        string t = lines.Count == 1 ? lines[0] : StringTable.CachedString628();
                        var rect = new XRect(x + 3, cursor.Y, cw - 6, rowH);
                        cursor.CurrentGfx.DrawString(t, cellFont, darkBrush, rect, align);
                    }
                    else
                    {
                        // Multi-line cells start 3 units below the top and step 11.5 per line, the
                        // same step used to size the row.
                        double y = cursor.Y + 3;
                        foreach (string line in lines)
                        {
                            var rect = new XRect(x + 3, y, cw - 6, 11);
                            cursor.CurrentGfx.DrawString(line, cellFont, darkBrush, rect, align);
                            y += 11.5;
                        }
                    }
                    x += cw;
                }

                cursor.Y += rowH;
            }

            cursor.Y += 8;
        }

        /// <summary>
        /// Splits text on the three line-break separators and then greedily packs space-separated
        /// words into lines that measure no wider than maxWidth. A single word wider than maxWidth is
        /// not broken; it goes on its own line and overflows. Null or blank input returns an empty
        /// list, and a blank paragraph inside the text adds an empty string so the vertical gap is
        /// kept.
        /// </summary>
        private static List<string> WrapTextLines(XGraphics gfx, string text, XFont font, double maxWidth)
        {
            var lines = new List<string>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return lines;
            }

            // Splitting on all three separators lets text with any of the line-break forms wrap
            // the same way.
            string[] paragraphs = text.Split(new[]{StringTable.CachedString954(), StringTable.CachedString955(), StringTable.CachedString840()}, StringSplitOptions.None);
            foreach (string paragraph in paragraphs)
            {
                if (string.IsNullOrWhiteSpace(paragraph))
                {
                    lines.Add(string.Empty);
                    continue;
                }

                // Words are split on single spaces only, and the whole growing candidate is
                // measured each time instead of adding up word widths.
                string[] words = paragraph.Split(' ');
                string currentLine = StringTable.CachedString628();
                foreach (string word in words)
                {
                    // The first word of a line is taken alone; after that, words are joined with a
                    // separator from the string table.
                    string candidate = string.IsNullOrEmpty(currentLine) ? word : currentLine + StringTable.CachedString1006() + word;
                    if (gfx.MeasureString(candidate, font).Width <= maxWidth)
                    {
                        currentLine = candidate;
                    }
                    else
                    {
                        // When the candidate is too wide, the line built so far is emitted and the
                        // word starts a new line. If the line is still empty, the word is kept
                        // alone even though it is wider than the limit.
                        if (!string.IsNullOrEmpty(currentLine))
                            lines.Add(currentLine);
                        currentLine = word;
                    }
                }

                // Flushes the last line of the paragraph, which the loop only holds in
                // currentLine.
                if (!string.IsNullOrEmpty(currentLine))
                    lines.Add(currentLine);
            }

            return lines;
        }

        /// <summary>
        /// Keeps only the digits and reduces them to at most 10. A two-digit prefix is dropped when
        /// it matches and the number is longer than 10. A one-digit prefix is then dropped under
        /// the same length rule. Any remaining extra is cut from the front. Blank input returns an
        /// empty string.
        /// </summary>
        private static string NormalizePhoneNumber(string number)
        {
            if (string.IsNullOrWhiteSpace(number))
            {
                return string.Empty;
            }

            string digits = new string(number.Where(char.IsDigit).ToArray());
            if (digits.StartsWith(StringTable.CachedString1007()) && digits.Length > 10)
            {
                digits = digits.Substring(2);
            }

            if (digits.StartsWith(StringTable.CachedString1008()) && digits.Length > 10)
            {
                digits = digits.Substring(1);
            }

            if (digits.Length <= 10)
            {
                return digits;
            }

            // Example: 13 digits that match neither prefix keep their last 10. Input with fewer
            // than 10 digits is returned as is.
            return digits.Substring(digits.Length - 10);
        }

        /// <summary>
        /// Each CoLocationResult becomes one group of rows in a 7-column table. Time and distance
        /// always span the whole group. Name, number and signal times get one sub-row per
        /// participant. Location and base number either span the group or split per participant,
        /// depending on how many distinct values there are.
        /// </summary>
        private static void DrawCoLocationTable(PageCursor cursor, List<CoLocationResult> data)
        {
            var borderPen = new XPen(XColor.FromArgb(100, 116, 139), 0.85);
            var rowLinePen = new XPen(XColor.FromArgb(203, 213, 225), 0.5);
            var headerBrush = new XSolidBrush(XColor.FromArgb(30, 41, 59));
            var zebraBrush = new XSolidBrush(XColor.FromArgb(248, 250, 252));
            var whiteBrush = XBrushes.White;
            var headerFont = new XFont(StringTable.CachedString677(), 8.5, XFontStyle.Bold);
            var cellFont = new XFont(StringTable.CachedString677(), 8.2, XFontStyle.Regular);
            var boldFont = new XFont(StringTable.CachedString677(), 8.2, XFontStyle.Bold);
            var cbrush = XBrushes.White;
            var darkBrush = new XSolidBrush(XColor.FromArgb(15, 23, 42));

            string[] h =
            {
                StringTable.CachedString880(), StringTable.CachedString881(), StringTable.CachedString882(),
                StringTable.CachedString883(), StringTable.CachedString855(), StringTable.CachedString884(),
                StringTable.CachedString885()
            };

            // The weights sum to 515, so with a content width of 515 each column gets exactly its
            // weight. colX below holds the running left edge of each column.
            double[] rel = { 65, 72, 55, 58, 42, 73, 150 };
            double totalRel = rel.Sum();
            double[] wf = new double[rel.Length];
            for (int i = 0; i < rel.Length; i++)
                wf[i] = rel[i] / totalRel * cursor.ContentWidth;

            double headerHeight = 22;
            var header = new PdfHeaderStyle
            {
                layout = cursor,
                headers = h,
                borderPen = borderPen,
                fillBrush = headerBrush,
                font = headerFont,
                textBrush = cbrush,
                columnWidths = wf,
                rowHeight = headerHeight
            };
            cursor.EnsureSpace(headerHeight + 20);
            DrawHeader(ref header);

            double[] colX = new double[wf.Length];
            colX[0] = cursor.MarginLeft;
            for (int i = 1; i < wf.Length; i++)
                colX[i] = colX[i - 1] + wf[i - 1];

            int zebra = 0;
            foreach (var rs in data)
            {
                int partCount = rs.Participants.Count;
                // Distinct known names are collected, case-insensitively, leaving out blanks and
                // the unknown-subscriber and unknown-base-station labels.
                var nameParts = rs.Participants
                    .Select(p => p.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n) &&
                                !n.Equals(UiTextService.SubscriberUnknown, StringComparison.OrdinalIgnoreCase) &&
                                !n.Equals(UiTextService.BaseStationUnknownShort, StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // The base column is merged across the group when there is at most one known name
                // and DisplayBaseNumber has no ↔ character.
                bool mergeBase = nameParts.Count <= 1 && !rs.DisplayBaseNumber.Contains('\u2194');

                // Locations are formatted the same way for every participant. Blanks, placeholder
                // and unknown or unsigned labels, and values that normalize to the unknown-date
                // fallback are dropped. The location column is merged when at most one distinct
                // usable location remains.
                var locationParts = rs.Participants
                    .Select(p => BaseStationParser.FormatCityDistrictMahalle(
                        p.City,
                        p.District,
                        p.Mahalle))
                    .Where(l => !string.IsNullOrWhiteSpace(l) &&
                                l.IndexOf(UiTextService.EmptyPlaceholder, StringComparison.OrdinalIgnoreCase) < 0 &&
                                !string.Equals(l, UiTextService.UnsignedCoordLabel, StringComparison.OrdinalIgnoreCase) &&
                                l.IndexOf(UiTextService.BsLocationUnknown, StringComparison.OrdinalIgnoreCase) < 0 &&
                                l.IndexOf(UiTextService.SurveyUnsigned, StringComparison.OrdinalIgnoreCase) < 0 &&
                                !string.Equals(ReportTimeFormatter.NormalizeLocationValue(l), UiTextService.DateFallbackUnknown, StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                bool mergeLocation = locationParts.Count <= 1;

                string timeText = FormatTimeWindow(rs.TimeWindow);
                string distanceText = NormalizeDistanceText(rs.DistanceDisplay);

                // A result with no participants becomes a single ordinary row. The name and number
                // cells show the fallback string, and the zone summary and base number fill the
                // last two columns.
                if (partCount == 0)
                {
                    string[] singleCells =
                    {
                        timeText,
                        rs.Matches,
                        StringTable.CachedString674(),
                        StringTable.CachedString674(),
                        distanceText,
                        rs.LocationSummary,
                        rs.DisplayBaseNumber
                    };

                    var lines = new List<string>[7];
                    int maxLines = 1;
                    for (int i = 0; i < 7; i++)
                    {
                        var txt = singleCells[i];
                        var ll = WrapTextLines(cursor.CurrentGfx, txt, cellFont, wf[i] - 6);
                        lines[i] = ll;
                        if (ll.Count > maxLines) maxLines = ll.Count;
                    }

                    double rowH = Math.Max(18, maxLines * 11.5 + 5);
                    if (cursor.Y + rowH > cursor.MaxY)
                    {
                        cursor.NewPage();
                        DrawHeader(ref header);
                    }

                    var rowBrush = (zebra % 2 == 1) ? zebraBrush : whiteBrush;
                    for (int i = 0; i < 7; i++)
                    {
                        cursor.CurrentGfx.DrawRectangle(rowLinePen, rowBrush, colX[i], cursor.Y, wf[i], rowH);
                        // Name and base columns are left-aligned and all others are centred, the
                        // same choice used in the participant branch.
                        var ali = (i == 1 || i == 6) ? XStringFormats.CenterLeft : XStringFormats.Center;
                        DrawCellText(cursor.CurrentGfx, lines[i], cellFont, darkBrush, colX[i] + 3, cursor.Y, wf[i] - 6, rowH, ali);
                    }

                    cursor.Y += rowH;
                    zebra++;
                }
                else
                {
                    double[] rowHeights = new double[partCount];
                    List<string>[] nameCells = new List<string>[partCount];
                    List<string>[] numberCells = new List<string>[partCount];
                    List<string>[] signalCells = new List<string>[partCount];
                    List<string>[] locationCells = new List<string>[partCount];
                    List<string>[] baseCells = new List<string>[partCount];

                    // The group's location summary is used unless it is blank or equals the
                    // fallback string. In that case it is rebuilt from the result's own city,
                    // district and Mahalle values.
                    string locationText = !string.IsNullOrWhiteSpace(rs.LocationSummary) && rs.LocationSummary != StringTable.CachedString674()
                        ? rs.LocationSummary
                        : BaseStationParser.FormatCityDistrictMahalle(rs.City, rs.District, rs.Mahalle);
                    for (int pi = 0; pi < partCount; pi++)
                    {
                        var participant = rs.Participants[pi];
                        nameCells[pi] = WrapTextLines(cursor.CurrentGfx, participant.Name, boldFont, wf[1] - 6);
                        numberCells[pi] = WrapTextLines(cursor.CurrentGfx, participant.Number, cellFont, wf[2] - 6);
                        signalCells[pi] = WrapTextLines(cursor.CurrentGfx, participant.GetReportSignalTimes(rs.TimeWindow), cellFont, wf[3] - 6);

                        int rowLines = Math.Max(nameCells[pi].Count, Math.Max(numberCells[pi].Count, signalCells[pi].Count));
                        if (!mergeLocation)
                        {
                            // Per-participant locations fall back field by field to the result's
                            // values when the participant's own value is null.
                            string participantLocationText = BaseStationParser.FormatCityDistrictMahalle(
                                participant.City ?? rs.City,
                                participant.District ?? rs.District,
                                participant.Mahalle ?? rs.Mahalle);
                            locationCells[pi] = WrapTextLines(cursor.CurrentGfx, participantLocationText, cellFont, wf[5] - 6);
                            rowLines = Math.Max(rowLines, locationCells[pi].Count);
                        }
                        if (!mergeBase)
                        {
                            // A participant without its own base number shows the group's
                            // DisplayBaseNumber.
                            string participantBaseText = !string.IsNullOrWhiteSpace(participant.BaseNumber)
                                ? participant.DisplayBaseNumber
                                : rs.DisplayBaseNumber;
                            baseCells[pi] = WrapTextLines(cursor.CurrentGfx, participantBaseText, cellFont, wf[6] - 6);
                            rowLines = Math.Max(rowLines, baseCells[pi].Count);
                        }

                        // Sub-row heights use 11.2 per line plus 5, with a floor of 18, taken from
                        // the tallest of the participant's cells.
                        rowHeights[pi] = Math.Max(18, rowLines * 11.2 + 5);
                    }

                    double totalRowH = rowHeights.Sum();

                    List<string> timeCells = WrapTextLines(cursor.CurrentGfx, timeText, boldFont, wf[0] - 6);
                    List<string> distanceCells = WrapTextLines(cursor.CurrentGfx, distanceText, boldFont, wf[4] - 6);
                    List<string>? locationCellsFull = null;
                    List<string>? baseCellsFull = null;

                    int rightLinesMax = Math.Max(timeCells.Count, distanceCells.Count);
                    if (mergeLocation)
                    {
                        locationCellsFull = WrapTextLines(cursor.CurrentGfx, locationText, cellFont, wf[5] - 6);
                        rightLinesMax = Math.Max(rightLinesMax, locationCellsFull.Count);
                    }
                    if (mergeBase)
                    {
                        // In a merged base column, exactly one known name is shown instead of the
                        // base number; with no known names, DisplayBaseNumber is shown.
                        string mergedBaseText = nameParts.Count == 1
                            ? nameParts[0]
                            : rs.DisplayBaseNumber;
                        baseCellsFull = WrapTextLines(cursor.CurrentGfx, mergedBaseText, cellFont, wf[6] - 6);
                        rightLinesMax = Math.Max(rightLinesMax, baseCellsFull.Count);
                    }

                    double rightH = Math.Max(18, rightLinesMax * 11.2 + 5);
                    // When the spanning cells need more height than the sub-rows add up to, the
                    // difference is shared equally. Example: two 18-unit sub-rows total 36, and a
                    // 4-line time cell needs 49.8, so each sub-row grows by 6.9 to 24.9.
                    if (rightH > totalRowH && partCount > 0)
                    {
                        double extra = (rightH - totalRowH) / partCount;
                        for (int pi = 0; pi < partCount; pi++) rowHeights[pi] += extra;
                        totalRowH = rightH;
                    }

                    // The whole group is measured before drawing, so it moves to a new page as one
                    // block and is never split between pages.
                    if (cursor.Y + totalRowH > cursor.MaxY)
                    {
                        cursor.NewPage();
                        DrawHeader(ref header);
                    }

                    var zebBrush = (zebra % 2 == 1) ? zebraBrush : whiteBrush;

                    // Spanning cells are drawn first at the group's full height; the
                    // per-participant sub-rows are then drawn below them.
                    cursor.CurrentGfx.DrawRectangle(rowLinePen, zebBrush, colX[0], cursor.Y, wf[0], totalRowH);
                    DrawCellText(cursor.CurrentGfx, timeCells, boldFont, darkBrush, colX[0] + 3, cursor.Y, wf[0] - 6, totalRowH, XStringFormats.Center);

                    cursor.CurrentGfx.DrawRectangle(rowLinePen, zebBrush, colX[4], cursor.Y, wf[4], totalRowH);
                    DrawCellText(cursor.CurrentGfx, distanceCells, boldFont, darkBrush, colX[4] + 3, cursor.Y, wf[4] - 6, totalRowH, XStringFormats.Center);

                    if (mergeLocation)
                    {
                        cursor.CurrentGfx.DrawRectangle(rowLinePen, zebBrush, colX[5], cursor.Y, wf[5], totalRowH);
                        DrawCellText(cursor.CurrentGfx, locationCellsFull!, cellFont, darkBrush, colX[5] + 3, cursor.Y, wf[5] - 6, totalRowH, XStringFormats.Center);
                    }
                    if (mergeBase)
                    {
                        cursor.CurrentGfx.DrawRectangle(rowLinePen, zebBrush, colX[6], cursor.Y, wf[6], totalRowH);
                        DrawCellText(cursor.CurrentGfx, baseCellsFull!, cellFont, darkBrush, colX[6] + 3, cursor.Y, wf[6] - 6, totalRowH, XStringFormats.CenterLeft);
                    }

                    double rowY = cursor.Y;
                    for (int pi = 0; pi < partCount; pi++)
                    {
                        double ph = rowHeights[pi];
                        cursor.CurrentGfx.DrawRectangle(rowLinePen, zebBrush, colX[1], rowY, wf[1], ph);
                        DrawCellText(cursor.CurrentGfx, nameCells[pi], boldFont, darkBrush, colX[1] + 3, rowY, wf[1] - 6, ph, XStringFormats.CenterLeft);
                        cursor.CurrentGfx.DrawRectangle(rowLinePen, zebBrush, colX[2], rowY, wf[2], ph);
                        DrawCellText(cursor.CurrentGfx, numberCells[pi], cellFont, darkBrush, colX[2] + 3, rowY, wf[2] - 6, ph, XStringFormats.Center);
                        cursor.CurrentGfx.DrawRectangle(rowLinePen, zebBrush, colX[3], rowY, wf[3], ph);
                        DrawCellText(cursor.CurrentGfx, signalCells[pi], cellFont, darkBrush, colX[3] + 3, rowY, wf[3] - 6, ph, XStringFormats.Center);

                        if (!mergeLocation)
                        {
                            cursor.CurrentGfx.DrawRectangle(rowLinePen, zebBrush, colX[5], rowY, wf[5], ph);
                            DrawCellText(cursor.CurrentGfx, locationCells[pi], cellFont, darkBrush, colX[5] + 3, rowY, wf[5] - 6, ph, XStringFormats.Center);
                        }
                        if (!mergeBase)
                        {
                            cursor.CurrentGfx.DrawRectangle(rowLinePen, zebBrush, colX[6], rowY, wf[6], ph);
                            DrawCellText(cursor.CurrentGfx, baseCells[pi], cellFont, darkBrush, colX[6] + 3, rowY, wf[6] - 6, ph, XStringFormats.CenterLeft);
                        }

                        rowY += ph;
                    }

                    // A darker border is drawn around the whole group last, on top of the thin
                    // cell lines, so each result stands out as one block.
                    cursor.CurrentGfx.DrawRectangle(borderPen, cursor.MarginLeft, cursor.Y, cursor.ContentWidth, totalRowH);
                    cursor.Y += totalRowH;
                    // The zebra counter advances once per group, so all sub-rows of a result share
                    // one fill.
                    zebra++;
                }
            }
        }

        /// <summary>
        /// Draws wrapped lines at a fixed 11.5 step inside a box. Null or empty input draws
        /// nothing. The format is passed to every line, and it also decides whether the block is
        /// centred vertically.
        /// </summary>
        private static void DrawCellText(XGraphics gfx, List<string>? lines, XFont font, XBrush brush, double x, double y, double w, double h, XStringFormat center)
        {
            if (lines == null || lines.Count == 0) return;
            double lineH = 11.5;
            double totalH = lines.Count * lineH;
            // A centred block starts half the spare height down, but never less than 3. Example: h
            // 40 with 2 lines (23) starts 8.5 down. Text taller than the box starts 3 down and
            // runs past the bottom.
            double startY = (center.LineAlignment == XLineAlignment.Center || center == XStringFormats.Center)
                ? y + Math.Max(3, (h - totalH) / 2)
                : y + 3;

            foreach (string l in lines)
            {
                var r = new XRect(x, startY, w, lineH);
                gfx.DrawString(l, font, brush, r, center);
                startY += lineH;
            }
        }

        /// <summary>
        /// Header row of a drawn table: the cursor to draw on, the column titles and widths, and
        /// the row's font, brushes, border and height.
        /// </summary>
        private struct PdfHeaderStyle
        {
            public PageCursor layout;
            public XFont font;
            /// <summary>
            /// These are absolute widths, already scaled to the content width, not relative
            /// weights.
            /// </summary>
            public double[] columnWidths;
            public string[] headers;
            public double rowHeight;
            public XSolidBrush fillBrush;
            public XSolidBrush textBrush;
            public XPen borderPen;
        }

        /// <summary>
        /// The struct is taken by ref, so the ref to its layout field reaches the caller's own
        /// header value rather than a copy of it.
        /// </summary>
        private static void DrawHeader(ref PdfHeaderStyle h)
        {
            DrawPdfTableHeader(ref h.layout, h.headers, h.columnWidths, h.font, h.fillBrush, h.textBrush, h.borderPen, h.rowHeight);
        }
    }
}
