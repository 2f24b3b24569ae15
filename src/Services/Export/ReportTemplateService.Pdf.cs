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
    /// Draws the PDF report section by section on one running page cursor; each Add… call
    /// continues where the previous one stopped, and CreatePdfReportAsync picks the sections.
    /// Each section is RenderReport's own block; the cursor, the shared fonts and the footer pass
    /// are in ReportTemplateService.PdfLayout.cs.
    /// </summary>
    private sealed partial class PdfReportGenerator
    {
        public void AddCoverPage()
        {
            // Template values take priority over values from the analysed data, and the data values
            // take priority over fixed fallback strings. Court and city test only the template for
            // blank text, so a data value that is present but empty is still used as is.
            string court = string.IsNullOrWhiteSpace(template.CourtName) ? (data.CourtName ?? StringTable.CachedString673()) : template.CourtName;
            string city = string.IsNullOrWhiteSpace(template.CourtCity) ? (data.CourtCity ?? StringTable.CachedString628()) : template.CourtCity;
            // Unlike court and city, the case number also skips a blank data value and falls back to
            // the fixed placeholder.
            string caseNo = !string.IsNullOrWhiteSpace(template.CaseNo) ? template.CaseNo : 
                            (!string.IsNullOrWhiteSpace(data.CaseNo) ? data.CaseNo : StringTable.CachedString674());

            var serifCourtFont = new XFont(StringTable.CachedString677(), 16, XFontStyle.Bold);
            var serifCityFont = new XFont(StringTable.CachedString677(), 15, XFontStyle.Bold);
            var serifDateFont = new XFont(StringTable.CachedString677(), 13, XFontStyle.Bold);
            var serifTitleFont = new XFont(StringTable.CachedString677(), 16, XFontStyle.Bold);
            var blackBrush = XBrushes.Black;

            // Page 1 Header (Institution Details)
            DrawWrappedText(writer, StringTable.CachedString675(), serifCourtFont, blackBrush, 3, PdfSharpCore.Drawing.XStringFormats.TopCenter, 20);
            DrawWrappedText(writer, court.ToUpper(), serifCityFont, blackBrush, 3, PdfSharpCore.Drawing.XStringFormats.TopCenter, 18);
            if (!string.IsNullOrWhiteSpace(city))
                DrawWrappedText(writer, city.ToUpper(), serifDateFont, blackBrush, 6, PdfSharpCore.Drawing.XStringFormats.TopCenter, 16);

            string title = StringTable.CachedString676();
            // The title is measured so that the underline can be centred by hand. DrawString centres
            // the text inside the rect, but DrawLine needs explicit x coordinates.
            var titleSize = writer.CurrentGfx.MeasureString(title, serifTitleFont);
            // For example, with a content width of 515 and a title 200 wide, the underline starts
            // 157.5 points after the left margin.
            double titleX = writer.MarginLeft + (writer.ContentWidth - titleSize.Width) / 2;
        
            writer.CurrentGfx.DrawString(title, serifTitleFont, blackBrush, new XRect(writer.MarginLeft, writer.Y, writer.ContentWidth, 20), PdfSharpCore.Drawing.XStringFormats.TopCenter);
            // The underline sits 18 points below the top of the 20-point title box, just under the
            // text baseline. Y is only moved afterwards, on the next line.
            writer.CurrentGfx.DrawLine(new XPen(XBrushes.Black, 1.2), titleX, writer.Y + 18, titleX + titleSize.Width, writer.Y + 18);
            // The title bypasses DrawWrappedText, so Y has to be advanced here by hand: 20 for the box
            // plus 8 of spacing.
            writer.Y += 28;

            // Metadata Fields
            DrawLabeledValueBox(writer, StringTable.CachedString680(), caseNo);
            // If ExpertName or ExpertTitle is null, string concatenation treats it as empty, so the
            // separators still appear.
            DrawLabeledValueBox(writer, StringTable.CachedString681(), template.ExpertName + StringTable.CachedString682() + template.ExpertTitle + StringTable.CachedString683());
            DrawLabeledValueBox(writer, StringTable.CachedString684(), template.ExpertRegistrationNo);
            DrawLabeledValueBox(writer, StringTable.CachedString685(), template.ReportSubject);
            // The report date is the time the PDF is generated, not a date taken from the case data.
            DrawLabeledValueBox(writer, StringTable.CachedString686(), DateTime.Now.ToString(StringTable.CachedString496()));
        
            DrawLabeledValueBox(writer, StringTable.CachedString688(), crimeDateStr);
        
            string complainant = !string.IsNullOrWhiteSpace(template.Complainant) ? template.Complainant : data.Complainant;
            // Complainant, defendants and crime type are optional rows. They are left out entirely
            // when neither the template nor the data supplies text.
            if (!string.IsNullOrWhiteSpace(complainant))
                DrawLabeledValueBox(writer, StringTable.CachedString689(), complainant);
            
            string defendants = !string.IsNullOrWhiteSpace(template.DefendantsText) ? template.DefendantsText : data.DefendantsText;
            if (!string.IsNullOrWhiteSpace(defendants))
                DrawLabeledValueBox(writer, StringTable.CachedString690(), defendants);
            
            string crimeType = !string.IsNullOrWhiteSpace(template.CrimeType) ? template.CrimeType : data.CrimeType;
            if (!string.IsNullOrWhiteSpace(crimeType))
                DrawLabeledValueBox(writer, StringTable.CachedString691(), crimeType);

            writer.Y += 12;

            // Court Decree / Directive
            template.SyncLegacyBooleans();
            var decreeSection = template.Sections.FirstOrDefault(p => p.SectionType == BuiltInSectionKeys.CourtDecree);
            string decreeText = !string.IsNullOrWhiteSpace(template.CourtDecreeText) ? template.CourtDecreeText : data.CourtDecreeText;
            // If the section has no entry, it counts as enabled. The decree is drawn only when some
            // non-blank text exists.
            if ((decreeSection == null || decreeSection.IsEnabled) && !string.IsNullOrWhiteSpace(decreeText))
            {
                DrawHeading(writer, StringTable.CachedString692());
                DrawWrappedText(writer, decreeText.Trim(), serifBodyFont, slateBrush, 8, null, 14);
            }

            // Digital Materials Table
            var materialsSection = template.Sections.FirstOrDefault(p => p.SectionType == BuiltInSectionKeys.DigitalMaterials);
            // A missing section entry also means enabled here. A null or empty materials list produces
            // no heading at all.
            if ((materialsSection?.IsEnabled ?? true) && data.DigitalMaterials != null && data.DigitalMaterials.Any())
            {
                DrawHeading(writer, StringTable.CachedString693());
                string[] matHeaders = { StringTable.CachedString694(), StringTable.CachedString695(), StringTable.CachedString696(), StringTable.CachedString697(), StringTable.CachedString698() };
                // The column widths add up to 515 points. The other fixed tables in this method are
                // sized to roughly the same total width.
                double[] matWidths = { 65, 185, 85, 120, 60 };
                XStringFormat[] matFormats = { PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center };
            
                // Only the file name part of the original path is shown, so local directory paths are
                // never printed in the report.
                var matRows = data.DigitalMaterials.Select(m => new[] 
                { 
                    m.TableCategory, 
                    Path.GetFileName(m.FileName), 
                    m.FileSize, 
                    m.ModifiedDate, 
                    m.FileType 
                }).ToList();
                DrawTable(writer, matHeaders, matRows, matWidths, matFormats);
                writer.Y += 6;
            }
        }

        public void AddExecutiveSummary()
        {
            // Executive Summary & Subject Details
            if (template.IncludeExecutiveSummary)
            {
                DrawHeading(writer, StringTable.CachedString701());
                // Subscribers marked as target devices are excluded from the names list, but the count
                // printed below still uses every subscriber.
                var activeSubs = data.Subscribers.Where(s => !s.IsTargetDevice).ToList();
                string keywords = StringTable.CachedString628();
                if (activeSubs.Any())
                {
                    var topNames = activeSubs.Select(s => s.IsActualUserDifferent && !string.IsNullOrWhiteSpace(s.ActualUser) ? s.ActualUser : s.FullName);
                    string joinedNames = string.Join(StringTable.CachedString702(), topNames);
                    keywords = StringTable.CachedString703() + joinedNames + StringTable.CachedString704();
                }
            
                string summaryStr = StringTable.CachedString705() + StringTable.CachedString706() + data.Subscribers.Count + StringTable.CachedString707() + keywords;
                // The summary template is split on a separator string, so each part becomes its own
                // wrapped paragraph with its own spacing.
                string[] paragraphs = summaryStr.Split(new[] { StringTable.CachedString708() }, StringSplitOptions.None);
                foreach (var p in paragraphs)
                {
                    DrawWrappedText(writer, p.Trim(), serifBodyFont, slateBrush, 6, null, 14);
                }
                writer.Y += 6;
            }
        }

        public void AddSubscribersSection()
        {
            if (template.IncludeSubscriberDetails)
            {
                DrawHeading(writer, StringTable.CachedString709());
                foreach (var sub in data.Subscribers)
                {
                    DrawSubscriberDetails(writer, sub, crimeDateStr);
                }
                writer.Y += 6;
            }
        }

        public void AddPairwiseContactsSection()
        {
            if (template.IncludePairwiseContacts)
            {
                DrawHeading(writer, StringTable.CachedString725());
                // LayoutVariant is matched with Contains against several keywords. The order of the
                // else-if checks decides which layout wins when more than one keyword matches.
                string pairRenderMode = template.Sections.FirstOrDefault(p => p.SectionType == BuiltInSectionKeys.PairwiseContacts)?.LayoutVariant ?? StringTable.CachedString726();
                if (!data.PairwiseCommunications.Any())
                {
                    DrawWrappedText(writer, StringTable.CachedString727(), serifBodyFont, slateBrush, 10, null, 14);
                }
                else
                {
                    if (pairRenderMode.Contains(StringTable.CachedString728()) || pairRenderMode.Contains(StringTable.CachedString729()) || pairRenderMode.Contains(StringTable.CachedString730()))
                    {
                        DrawWrappedText(writer, StringTable.CachedString731(), serifBodyFont, slateBrush, 6, null, 14);
                        string[] pairHeaders = { StringTable.CachedString732(), StringTable.CachedString733(), StringTable.CachedString734(), StringTable.CachedString735(), StringTable.CachedString736(), StringTable.CachedString737(), StringTable.CachedString738(), StringTable.CachedString739(), StringTable.CachedString740() };
                        // This row array has ten cells but the table defines only nine headers and
                        // widths. How DrawTable deals with the extra cell is decided inside DrawTable.
                        double[] pairWidths = { 70, 55, 75, 32, 48, 32, 48, 45, 50 };
                        XStringFormat[] pairFormats = { PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center };
                        var pairRows = data.PairwiseCommunications.Select(p => new[]
                        {
                            p.NameA,
                            p.NumberA,
                            p.NameB,
                            p.NumberB,
                            p.TotalCalls.ToString(),
                            p.TotalDuration,
                            p.TotalSms.ToString(),
                            p.DaytimeSymbol,
                            p.NighttimeSymbol,
                            p.TotalContactSymbol
                        }).ToList();
                        DrawTable(writer, pairHeaders, pairRows, pairWidths, pairFormats);
                    }
                    else if (pairRenderMode.Contains(StringTable.CachedString742()))
                    {
                        DrawWrappedText(writer, StringTable.CachedString743(), serifBodyFont, slateBrush, 6, null, 14);
                        var subs = data.Subscribers.Where(s => !s.IsTargetDevice).ToList();
                    
                        // A matrix needs at least two non-target subscribers. With fewer than two,
                        // this falls back to the flat list table.
                        if (subs.Count < 2)
                        {
                            string[] pairHeaders = { StringTable.CachedString744(), StringTable.CachedString745(), StringTable.CachedString746(), StringTable.CachedString747(), StringTable.CachedString748(), StringTable.CachedString749(), StringTable.CachedString750() };
                            double[] pairWidths = { 75, 100, 75, 100, 45, 75, 45 };
                            XStringFormat[] pairFormats = { PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center };
                            var pairRows = data.PairwiseCommunications.Select(p => new[]
                            {
                                p.NameA,
                                p.NumberA,
                                p.NameB,
                                p.NumberB,
                                p.TotalCalls.ToString(),
                                p.TotalDuration,
                                p.TotalSms.ToString(),
                                p.DaytimeSymbol,
                                p.NighttimeSymbol,
                                p.TotalContactSymbol
                            }).ToList();
                            DrawTable(writer, pairHeaders, pairRows, pairWidths, pairFormats);
                        }
                        else
                        {
                            // Columns are one row label, one column per subscriber, and one row total.
                            int colCount = subs.Count + 2;
                            var headers = new string[colCount];
                            headers[0] = StringTable.CachedString751();
                            for (int i = 0; i < subs.Count; i++)
                            {
                                string n = subs[i].IsActualUserDifferent && !string.IsNullOrWhiteSpace(subs[i].ActualUser) ? subs[i].ActualUser : subs[i].FullName;
                                if (n == null) n = StringTable.CachedString628();
                                string shortName = n;
                                // Names longer than 10 characters are cut to 8 plus a suffix, which
                                // keeps the narrow matrix headers on one line.
                                if (shortName.Length > 10) shortName = shortName.Substring(0, 8) + StringTable.CachedString752();
                                headers[i + 1] = shortName + StringTable.CachedString753() + subs[i].PhoneNumber + StringTable.CachedString683();
                            }
                            headers[colCount - 1] = StringTable.CachedString754();
                        
                            double[] widths = new double[colCount];
                            widths[0] = 110;
                            // The subscriber columns and the total column share 405 points. For
                            // example, 4 subscribers get 405 / 5 = 81 points each, and together with
                            // the 110-point label column the table is 515 wide.
                            double matrixWidth = 405.0 / (subs.Count + 1);
                            for (int i = 1; i < colCount; i++) widths[i] = matrixWidth;
                        
                            XStringFormat[] formats = new XStringFormat[colCount];
                            formats[0] = PdfSharpCore.Drawing.XStringFormats.CenterLeft;
                            for (int i = 1; i < colCount; i++) formats[i] = PdfSharpCore.Drawing.XStringFormats.Center;

                            var rows = new List<string[]>();
                            for (int r = 0; r < subs.Count; r++)
                            {
                                var row = new string[colCount];
                                string n = subs[r].IsActualUserDifferent && !string.IsNullOrWhiteSpace(subs[r].ActualUser) ? subs[r].ActualUser : subs[r].FullName;
                                if (n == null) n = StringTable.CachedString628();
                                row[0] = n + StringTable.CachedString753() + subs[r].PhoneNumber + StringTable.CachedString683();
                            
                                int rowCalls = 0;
                                int rowSms = 0;
                                for (int c = 0; c < subs.Count; c++)
                                {
                                    // The diagonal cell, a subscriber against itself, is filled with a
                                    // marker, and no lookup is done for it.
                                    if (r == c) { row[c + 1] = StringTable.CachedString755(); continue; }
                                    var connection = subs[c];
                                    // The lookup goes one way only: row subscriber as target, column
                                    // subscriber's number as counterparty. So cell (r,c) can differ
                                    // from cell (c,r).
                                    var match = data.PairwiseCommunications.FirstOrDefault(p => p.NumberA == subs[r].PhoneNumber && p.NumberB == connection.PhoneNumber);
                                    if (match != null && (match.TotalCalls > 0 || match.TotalSms > 0))
                                    {
                                        row[c + 1] = $"{match.TotalCalls}{StringTable.CachedString756()}{match.TotalDuration}{StringTable.CachedString757()}{match.TotalSms}{StringTable.CachedString758()}";
                                        // The row totals add up only the cells that were shown, and
                                        // they skip the diagonal.
                                        rowCalls += match.TotalCalls;
                                        rowSms += match.TotalSms;
                                    }
                                    else
                                    {
                                        row[c + 1] = StringTable.CachedString674();
                                    }
                                }
                                row[colCount - 1] = $"{rowCalls}{StringTable.CachedString759()}{rowSms}{StringTable.CachedString758()}";
                                rows.Add(row);
                            }
                            DrawTable(writer, headers, rows, widths, formats);
                        }
                    }
                    else if (pairRenderMode.Contains(StringTable.CachedString760()))
                    {
                        DrawWrappedText(writer, StringTable.CachedString761(), serifBodyFont, slateBrush, 6, null, 14);
                        // Matched records from every pair are merged, sorted by time, and capped at
                        // 250 rows to keep the PDF size bounded.
                        var matchRows = data.DetailedPairwiseReports.SelectMany(p => p.Records, (p, m) => (Pair: p, Record: m)).OrderBy(m => m.Record.CallDateTime).Take(250).ToList();
                        if (matchRows.Any())
                        {
                            string[] matchHeaders = { StringTable.CachedString762(), StringTable.CachedString763(), StringTable.CachedString764(), StringTable.CachedString765(), StringTable.CachedString730(), StringTable.CachedString749(), StringTable.CachedString766() };
                            double[] matchWidths = { 65, 75, 95, 75, 95, 45, 35 };
                            XStringFormat[] matchFormats = { PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center };
                            var matRows = matchRows.Select(m => new[]
                            {
                                m.Record.DateTimeDisplay,
                                m.Pair.NumberA,
                                m.Pair.NameA,
                                m.Pair.NumberB,
                                m.Pair.NameB,
                                (m.Record.Record1 ?? m.Record.Record2)?.Type,
                                (m.Record.Record1 ?? m.Record.Record2)?.Duration
                            }).ToList();
                            DrawTable(writer, matchHeaders, matRows, matchWidths, matchFormats);
                        }
                        else
                        {
                            string[] pairHeaders = { StringTable.CachedString744(), StringTable.CachedString745(), StringTable.CachedString746(), StringTable.CachedString747(), StringTable.CachedString748(), StringTable.CachedString749(), StringTable.CachedString750() };
                            double[] pairWidths = { 75, 100, 75, 100, 45, 75, 45 };
                            XStringFormat[] pairFormats = { PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center };
                            var pairRows = data.PairwiseCommunications.Select(p => new[]
                            {
                                p.NameA,
                                p.NumberA,
                                p.NameB,
                                p.NumberB,
                                p.TotalCalls.ToString(),
                                p.TotalDuration,
                                p.TotalSms.ToString(),
                                p.DaytimeSymbol,
                                p.NighttimeSymbol,
                                p.TotalContactSymbol
                            }).ToList();
                            DrawTable(writer, pairHeaders, pairRows, pairWidths, pairFormats);
                        }
                    }
                    else
                    {
                        DrawWrappedText(writer, StringTable.CachedString768(), serifBodyFont, slateBrush, 6, null, 14);
                        string[] pairHeaders = { StringTable.CachedString744(), StringTable.CachedString745(), StringTable.CachedString746(), StringTable.CachedString747(), StringTable.CachedString748(), StringTable.CachedString749(), StringTable.CachedString750() };
                        double[] pairWidths = { 75, 100, 75, 100, 45, 75, 45 };
                        XStringFormat[] pairFormats = { PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center };
                        var pairRows = data.PairwiseCommunications.Select(p => new[]
                        {
                            p.NameA,
                            p.NumberA,
                            p.NameB,
                            p.NumberB,
                            p.TotalCalls.ToString(),
                            p.TotalDuration,
                            p.TotalSms.ToString(),
                            p.DaytimeSymbol,
                            p.NighttimeSymbol,
                            p.TotalContactSymbol
                        }).ToList();
                        DrawTable(writer, pairHeaders, pairRows, pairWidths, pairFormats);
                    }
                }
            }
        }

        public void AddCommonContactsSection()
        {
            if (template.IncludeCommonContacts)
            {
                DrawHeading(writer, StringTable.CachedString769());
                string commonRenderMode = template.Sections.FirstOrDefault(p => p.SectionType == BuiltInSectionKeys.CommonContacts)?.LayoutVariant ?? StringTable.CachedString770();
                // An empty contact list is reported with a message instead of an empty table, whatever
                // the layout.
                if (!data.CommonContacts.Any())
                {
                    DrawWrappedText(writer, StringTable.CachedString772(), serifBodyFont, slateBrush, 10, null, 14);
                }
                else if (commonRenderMode.Contains(StringTable.CachedString742()) || commonRenderMode.Contains(StringTable.CachedString773()))
                {
                    DrawWrappedText(writer, StringTable.CachedString774(), serifBodyFont, slateBrush, 6, null, 14);
                    var subs = data.Subscribers.Where(s => !s.IsTargetDevice).ToList();

                    if (subs.Count < 2)
                    {
                        string[] headers = { StringTable.CachedString775(), StringTable.CachedString776(), StringTable.CachedString777(), StringTable.CachedString778(), StringTable.CachedString779() };
                        double[] widths = { 110, 85, 60, 60, 200 };
                        XStringFormat[] formats = { PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft };

                        // The common-contact tables are capped at 60 rows in every layout.
                        var rows = data.CommonContacts.Take(60).Select(c => new[]
                        {
                            c.FullName,
                            c.PhoneNumber,
                            c.FirstTimestampFormatted,
                            c.LastTimestampFormatted,
                            c.ContactDetails
                        }).ToList();
                        DrawTable(writer, headers, rows, widths, formats);
                    }
                    else
                    {
                        int subCount = subs.Count;
                        int totalCols = subCount + 4;
                        var headers = new string[totalCols];
                        headers[0] = StringTable.CachedString775();
                        headers[1] = StringTable.CachedString776();
                        for (int i = 0; i < subCount; i++)
                        {
                            string n = subs[i].IsActualUserDifferent && !string.IsNullOrWhiteSpace(subs[i].ActualUser) ? subs[i].ActualUser : subs[i].FullName;
                            if (n == null) n = StringTable.CachedString628();
                            string shortName = n;
                            // Name headers are cut harder here than in the pairwise matrix, to 6
                            // characters plus a suffix, because more columns share the width.
                            if (shortName.Length > 8) shortName = shortName.Substring(0, 6) + StringTable.CachedString752();
                            headers[i + 2] = shortName + StringTable.CachedString753() + subs[i].PhoneNumber + StringTable.CachedString683();
                        }
                        headers[totalCols - 2] = StringTable.CachedString790();
                        headers[totalCols - 1] = StringTable.CachedString780();

                        double[] widths = new double[totalCols];
                        widths[0] = 100;
                        widths[1] = 65;
                        // The 255 points are split among the subscribers. For example, 3 subscribers
                        // get 85 points each, and the whole table is 100 + 65 + 255 + 45 + 50 = 515
                        // points.
                        double standardWidth = 255.0 / subCount;
                        for (int i = 0; i < subCount; i++) widths[i + 2] = standardWidth;
                        widths[totalCols - 2] = 45;
                        widths[totalCols - 1] = 50;

                        XStringFormat[] formats = new XStringFormat[totalCols];
                        formats[0] = PdfSharpCore.Drawing.XStringFormats.CenterLeft;
                        formats[1] = PdfSharpCore.Drawing.XStringFormats.Center;
                        for (int i = 0; i < subCount; i++) formats[i + 2] = PdfSharpCore.Drawing.XStringFormats.Center;
                        formats[totalCols - 2] = PdfSharpCore.Drawing.XStringFormats.Center;
                        formats[totalCols - 1] = PdfSharpCore.Drawing.XStringFormats.Center;

                        var rows = new List<string[]>();
                        foreach (var c in data.CommonContacts.Take(60))
                        {
                            var row = new string[totalCols];
                            row[0] = c.FullName;
                            row[1] = c.PhoneNumber;
                        
                            for (int i = 0; i < subCount; i++)
                            {
                                // The subscriber number is normalized before the lookup, because
                                // SubscriberCallCounts is keyed by normalized numbers. A raw number
                                // could miss a key that is really there.
                                string normNum = NormalizePhoneNumber(subs[i].PhoneNumber);
                                int count = 0;
                                if (c.SubscriberCallCounts.TryGetValue(normNum, out int cnt))
                                    count = cnt;
                            
                                row[i + 2] = count > 0 ? $"{count}{StringTable.CachedString781()}" : StringTable.CachedString674();
                            }
                        
                            row[totalCols - 2] = c.TotalCalls.ToString();
                            row[totalCols - 1] = $"{c.MatchingSubscriberCount}{StringTable.CachedString782()}";
                            rows.Add(row);
                        }
                        DrawTable(writer, headers, rows, widths, formats);
                    }
                }
                else if (commonRenderMode.Contains(StringTable.CachedString783()) || commonRenderMode.Contains(StringTable.CachedString784()) || commonRenderMode.Contains(StringTable.CachedString785()))
                {
                    DrawWrappedText(writer, StringTable.CachedString786(), serifBodyFont, slateBrush, 6, null, 14);
                    string[] headers = { StringTable.CachedString787(), StringTable.CachedString788(), StringTable.CachedString776(), StringTable.CachedString789(), StringTable.CachedString779(), StringTable.CachedString790() };
                    double[] widths = { 85, 105, 75, 60, 150, 40 };
                    XStringFormat[] formats = { PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center };
                
                    // This layout ranks contacts by how many subscribers share them, then by call
                    // volume, before the 60-row cap is applied.
                    var rows = data.CommonContacts
                        .OrderByDescending(c => c.MatchingSubscriberCount)
                        .ThenByDescending(c => c.TotalCalls)
                        .Take(60)
                        .Select(c => new[]
                        {
                            c.FullName,
                            c.PhoneNumber,
                            c.TotalCalls.ToString(),
                            c.CallHourDistributionSummary,
                            c.ContactDetails,
                            $"{c.MatchingSubscriberCount}{StringTable.CachedString782()}"
                        }).ToList();
                    DrawTable(writer, headers, rows, widths, formats);
                }
                else if (commonRenderMode.Contains(StringTable.CachedString791()) || commonRenderMode.Contains(StringTable.CachedString792()) || commonRenderMode.Contains(StringTable.CachedString793()))
                {
                    DrawWrappedText(writer, StringTable.CachedString794(), serifBodyFont, slateBrush, 6, null, 14);
                    string[] headers = { StringTable.CachedString795(), StringTable.CachedString776(), StringTable.CachedString777(), StringTable.CachedString748(), StringTable.CachedString796(), StringTable.CachedString797() };
                    double[] widths = { 95, 75, 55, 40, 180, 70 };
                    XStringFormat[] formats = { PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center };
                
                    var rows = data.CommonContacts.Take(60).Select(c => new[]
                    {
                        c.PriorityLevel,
                        c.FullName,
                        c.PhoneNumber,
                        c.TotalCalls.ToString(),
                        c.CallHourDistributionSummary,
                        c.LastTimestampFormatted
                    }).ToList();
                    DrawTable(writer, headers, rows, widths, formats);
                }
                else
                {
                    // Default List view
                    var cc = data.CommonContacts.Take(60).ToList();
                    DrawWrappedText(writer, StringTable.CachedString798(), serifBodyFont, slateBrush, 6, null, 14);
                    string[] headers = { StringTable.CachedString775(), StringTable.CachedString776(), StringTable.CachedString777(), StringTable.CachedString778(), StringTable.CachedString779() };
                    double[] widths = { 110, 85, 60, 60, 200 };
                    XStringFormat[] formats = { PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft };
                
                    var rows = cc.Select(c => new[]
                    {
                        c.FullName,
                        c.PhoneNumber,
                        c.FirstTimestampFormatted,
                        c.LastTimestampFormatted,
                        c.ContactDetails
                    }).ToList();
                    DrawTable(writer, headers, rows, widths, formats);
                }
            }
        }

        public void AddSharedImeisSection()
        {
            // Shared IMEIs Section
            if (template.IncludeSharedImei)
            {
                DrawHeading(writer, StringTable.CachedString799());
                string sharedRenderMode = template.Sections.FirstOrDefault(p => p.SectionType == BuiltInSectionKeys.SharedImei)?.LayoutVariant ?? StringTable.CachedString800();
                if (sharedRenderMode.Contains(StringTable.CachedString760()) || sharedRenderMode.Contains(StringTable.CachedString801()) || sharedRenderMode.Contains(StringTable.CachedString802()) || sharedRenderMode.Contains(StringTable.CachedString803()))
                {
                    DrawWrappedText(writer, StringTable.CachedString804(), serifBodyFont, slateBrush, 6, null, 14);
                    // Transitions from every shared IMEI are merged into one timeline, ordered by time
                    // and then by IMEI, and capped at 100 rows.
                    var transitionRows = data.SharedImeis.SelectMany(v => v.Transitions).OrderBy(v => v.FirstDate).ThenBy(v => v.IMEI).Take(100).ToList();
                    if (!transitionRows.Any())
                    {
                        DrawWrappedText(writer, StringTable.CachedString805(), serifBodyFont, slateBrush, 10, null, 14);
                    }
                    else
                    {
                        string[] headers = { StringTable.CachedString806(), StringTable.CachedString807(), StringTable.CachedString981(), StringTable.CachedString982(), StringTable.CachedString818(), StringTable.CachedString983() };
                        double[] widths = { 100, 135, 75, 75, 45, 85 };
                        XStringFormat[] formats = { PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center };
                        var rows = transitionRows.Select(t => new[]
                        {
                            t.FirstDate,
                            t.UserInfo,
                            t.LastDate,
                            t.IMEI,
                            t.StatusNote
                        }).ToList();
                        DrawTable(writer, headers, rows, widths, formats);
                    }
                }
                else if (sharedRenderMode.Contains(StringTable.CachedString742()) || sharedRenderMode.Contains(StringTable.CachedString812()))
                {
                    DrawWrappedText(writer, StringTable.CachedString813(), serifBodyFont, slateBrush, 6, null, 14);
                    var activeSubs = data.Subscribers.Where(s => !s.IsTargetDevice).ToList();
                    var usageRows = data.SharedImeis.Take(50).ToList();
                    if (!usageRows.Any())
                    {
                        DrawWrappedText(writer, StringTable.CachedString805(), serifBodyFont, slateBrush, 10, null, 14);
                    }
                    else
                    {
                        int subCount = activeSubs.Count;
                        int totalCols = subCount + 3;
                        var headers = new string[totalCols];
                        headers[0] = StringTable.CachedString806();
                        for (int i = 0; i < subCount; i++)
                        {
                            string n = activeSubs[i].IsActualUserDifferent && !string.IsNullOrWhiteSpace(activeSubs[i].ActualUser) ? activeSubs[i].ActualUser : activeSubs[i].FullName;
                            if (n == null) n = StringTable.CachedString628();
                            string shortName = n.Length > 8 ? n.Substring(0, 6) + StringTable.CachedString752() : n;
                            headers[i + 1] = shortName + StringTable.CachedString753() + activeSubs[i].PhoneNumber + StringTable.CachedString683();
                        }
                        headers[totalCols - 2] = StringTable.CachedString790();
                        headers[totalCols - 1] = StringTable.CachedString984();

                        double[] widths = new double[totalCols];
                        widths[0] = 110;
                        // Math.Max guards the division when there are no non-target subscribers. In
                        // that case the table has only the IMEI, total and scope columns.
                        double standardWidth = 290.0 / Math.Max(1, subCount);
                        for (int i = 0; i < subCount; i++) widths[i + 1] = standardWidth;
                        widths[totalCols - 2] = 45;
                        widths[totalCols - 1] = 70;

                        XStringFormat[] formats = new XStringFormat[totalCols];
                        formats[0] = PdfSharpCore.Drawing.XStringFormats.Center;
                        for (int i = 0; i < subCount; i++) formats[i + 1] = PdfSharpCore.Drawing.XStringFormats.Center;
                        formats[totalCols - 2] = PdfSharpCore.Drawing.XStringFormats.Center;
                        formats[totalCols - 1] = PdfSharpCore.Drawing.XStringFormats.Center;

                        var rows = new List<string[]>();
                        foreach (var overlap in usageRows)
                        {
                            var row = new string[totalCols];
                            row[0] = overlap.IMEI;
                            for (int i = 0; i < subCount; i++)
                            {
                                string key = NormalizePhoneNumber(activeSubs[i].PhoneNumber);
                                int c2 = 0;
                                if (overlap.UsageCountByNumber.TryGetValue(key, out int count)) c2 = count;
                                row[i + 1] = c2 > 0 ? $"{c2}{StringTable.CachedString985()}" : StringTable.CachedString674();
                            }
                            row[totalCols - 2] = overlap.TotalUsageCount.ToString();
                            row[totalCols - 1] = overlap.ScopeBadge;
                            rows.Add(row);
                        }
                        DrawTable(writer, headers, rows, widths, formats);
                    }
                }
                else if (sharedRenderMode.Contains(StringTable.CachedString816()) || sharedRenderMode.Contains(StringTable.CachedString817()) || sharedRenderMode.Contains(StringTable.CachedString818()))
                {
                    DrawWrappedText(writer, StringTable.CachedString819(), serifBodyFont, slateBrush, 6, null, 14);
                    // Detail rows are capped at 200, ordered by time and then by IMEI.
                    var eventRows = data.SharedImeis.SelectMany(v => v.UsageRecords).OrderBy(v => v.DateText).ThenBy(v => v.Imei).Take(200).ToList();
                    if (!eventRows.Any())
                    {
                        DrawWrappedText(writer, StringTable.CachedString820(), serifBodyFont, slateBrush, 10, null, 14);
                    }
                    else
                    {
                        string[] headers = { StringTable.CachedString762(), StringTable.CachedString821(), StringTable.CachedString822(), StringTable.CachedString806(), StringTable.CachedString823() };
                        double[] widths = { 90, 135, 85, 115, 90 };
                        XStringFormat[] formats = { PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center };
                        var rows = eventRows.Select(m => new[]
                        {
                            m.DateText,
                            m.PhoneNumber,
                            m.SubscriberInfo,
                            m.Imei
                        }).ToList();
                        DrawTable(writer, headers, rows, widths, formats);
                    }
                }
                else
                {
                    // The default layout shows two separate tables: IMEIs shared between subscribers,
                    // then IMEIs shared across all records.
                    var fontHeading = new XFont(StringTable.CachedString677(), 11, XFontStyle.Bold);
                    DrawWrappedText(writer, StringTable.CachedString825(), fontHeading, slateBrush, 4, null, 14);
                    var iosRows = data.InterSubscriberSharedImeis.ToList();
                    if (!iosRows.Any())
                    {
                        DrawWrappedText(writer, StringTable.CachedString826(), serifBodyFont, slateBrush, 8, null, 14);
                    }
                    else
                    {
                        string[] tableHeaders = { StringTable.CachedString806(), StringTable.CachedString810(), StringTable.CachedString827() };
                        double[] tableWidths = { 130, 85, 300 };
                        XStringFormat[] tableFormats = { PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft };
                        var rows = iosRows.Select(r => new[]
                        {
                            r.IMEI,
                            r.TotalUsageCount.ToString(),
                            r.UsingSubscribersSummary
                        }).ToList();
                        DrawTable(writer, tableHeaders, rows, tableWidths, tableFormats);
                    }

                    DrawWrappedText(writer, StringTable.CachedString828(), fontHeading, slateBrush, 4, null, 14);
                    var allRows = data.AllRecordsSharedImeis.ToList();
                    if (!allRows.Any())
                    {
                        DrawWrappedText(writer, StringTable.CachedString829(), serifBodyFont, slateBrush, 10, null, 14);
                    }
                    else
                    {
                        string[] tableHeaders = { StringTable.CachedString806(), StringTable.CachedString810(), StringTable.CachedString830() };
                        double[] tableWidths = { 130, 85, 300 };
                        XStringFormat[] tableFormats = { PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft };
                        var rows = allRows.Select(r => new[]
                        {
                            r.IMEI,
                            r.TotalUsageCount.ToString(),
                            r.UsingSubscribersSummary
                        }).ToList();
                        DrawTable(writer, tableHeaders, rows, tableWidths, tableFormats);
                    }
                }
            }
        }

        public void AddCoLocationsSection()
        {
            // Co-Location Analysis Section
            if (template.IncludeCoLocation)
            {
                DrawHeading(writer, StringTable.CachedString831());
                string coLocRenderMode = template.Sections.FirstOrDefault(p => p.SectionType == BuiltInSectionKeys.CoLocation)?.LayoutVariant ?? StringTable.CachedString832();
                // A date range is used only when both ends are set. Otherwise the crime date text or a
                // placeholder is shown.
                string scopeStr = (data.CoLocationStartDate.HasValue && data.CoLocationEndDate.HasValue)
                                  ? $"{data.CoLocationStartDate?.ToString(StringTable.CachedString496())}{StringTable.CachedString711()}{data.CoLocationEndDate?.ToString(StringTable.CachedString496())}"
                                  : (string.IsNullOrWhiteSpace(data.CrimeDateText) ? StringTable.CachedString687() : data.CrimeDateText);
                string toleranceStr = !string.IsNullOrWhiteSpace(data.CoLocationToleranceText) ? data.CoLocationToleranceText : StringTable.CachedString833();
                string distanceToleranceStr = !string.IsNullOrWhiteSpace(data.CoLocationDistanceToleranceText) ? data.CoLocationDistanceToleranceText : StringTable.CachedString834();

                if (!data.CoLocationResults.Any())
                {
                    DrawWrappedText(writer, $"{StringTable.CachedString835()}{scopeStr}{StringTable.CachedString836()}{toleranceStr}{StringTable.CachedString837()}{distanceToleranceStr}{StringTable.CachedString838()}", serifBodyFont, slateBrush, 10, null, 14);
                }
                else
                {
                    int totalWindows = data.CoLocationResults.Count;
                    int exactOverlaps = data.CoLocationResults.Count(r => r.IsExactMatch);
                    // Any window that is not an exact match counts as a near overlap, so exact plus
                    // near always equals the total.
                    int nearOverlaps = totalWindows - exactOverlaps;
                    // Windows with no transitions are counted separately, and that count is printed
                    // only when it is positive.
                    int coords = data.CoLocationResults.Count(r => r.TransitionCount == 0);
                    // Blank numbers and placeholder numbers are left out before distinct involved
                    // numbers are counted.
                    int involvedCount = data.CoLocationResults.SelectMany(r => r.Participants.Select(p => p.Number)).Where(n => !string.IsNullOrWhiteSpace(n) && n != StringTable.CachedString628()).Distinct().Count();

                    var metaFont = new XFont(StringTable.CachedString677(), 10, XFontStyle.Bold);
                    string scopeInfo = $"{StringTable.CachedString986()}{scopeStr}{StringTable.CachedString836()}{toleranceStr}{StringTable.CachedString987()}{distanceToleranceStr}{StringTable.CachedString988()}{totalWindows}{StringTable.CachedString989()}{exactOverlaps}{StringTable.CachedString990()}{nearOverlaps}{(coords <= 0 ? StringTable.CachedString628() : StringTable.CachedString991() + coords)}{StringTable.CachedString993()}{involvedCount}{StringTable.CachedString994()}";
                    DrawWrappedText(writer, scopeInfo, metaFont, slateBrush, 6, null, 14);

                    if (coLocRenderMode.Contains(StringTable.CachedString854()) || coLocRenderMode.Contains(StringTable.CachedString855()) || coLocRenderMode.Contains(StringTable.CachedString856()) || coLocRenderMode.Contains(StringTable.CachedString857()) || coLocRenderMode.Contains(StringTable.CachedString858()))
                    {
                        string[] headers = { StringTable.CachedString859(), StringTable.CachedString860(), StringTable.CachedString861(), StringTable.CachedString862(), StringTable.CachedString863() };
                        double[] widths = { 95, 125, 95, 125, 75 };
                        XStringFormat[] formats = { PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center };
                        var rows = new List<string[]>();
                        foreach (var r in data.CoLocationResults)
                        {
                            string matchType = r.IsExactMatch ? StringTable.CachedString865() : StringTable.CachedString864();
                            rows.Add(new[] { r.TimeWindow, r.Matches, r.DistanceDisplay, r.DisplayBaseNumber, matchType });
                        }
                        DrawTable(writer, headers, rows, widths, formats);
                    }
                    else if (!coLocRenderMode.Contains(StringTable.CachedString866()) && !coLocRenderMode.Contains(StringTable.CachedString867())
                             && (coLocRenderMode.Contains(StringTable.CachedString742()) || coLocRenderMode.Contains(StringTable.CachedString868()) || coLocRenderMode.Contains(StringTable.CachedString869()) || coLocRenderMode.Contains(StringTable.CachedString870()) || coLocRenderMode.Contains(StringTable.CachedString871())))
                    {
                        string[] headers = { StringTable.CachedString872(), StringTable.CachedString873(), StringTable.CachedString874(), StringTable.CachedString875(), StringTable.CachedString876(), StringTable.CachedString797() };
                        double[] widths = { 75, 140, 125, 45, 65, 65 };
                        XStringFormat[] formats = { PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center };
                    
                        // Results are grouped by base number, the busiest groups come first, and at
                        // most 50 groups are shown.
                        var grouped = data.CoLocationResults.GroupBy(r => r.DisplayBaseNumber).OrderByDescending(g => g.Count()).Take(50).ToList();
                        var rows = new List<string[]>();
                        foreach (var g in grouped)
                        {
                            var first = g.First();
                            var involved = g.SelectMany(r => r.Participants.Select(p => p.Number)).Where(n => !string.IsNullOrWhiteSpace(n) && n != StringTable.CachedString628()).Distinct().ToList();
                            string notesText = involved.Any() ? string.Join(StringTable.CachedString723(), involved) : first.Matches;
                            int groupCount = g.Count();
                            // The level follows the window count: 5 or more is the highest level, 2 to
                            // 4 is the middle level, and 1 is the lowest.
                            string levelBadge = groupCount >= 5 ? StringTable.CachedString879() : groupCount >= 2 ? StringTable.CachedString878() : StringTable.CachedString877();
                            // TimeWindow values are strings, so the earliest and latest are found by
                            // chronological order, not string order. When they are equal, a single
                            // value is shown.
                            string betweenDates = GartaTro.UI.Helpers.ProjectDateHelper.GetChronologicalMinMax(g.Select(r => r.TimeWindow)).Item1 ?? StringTable.CachedString674();
                            string betweenDatesEnd = GartaTro.UI.Helpers.ProjectDateHelper.GetChronologicalMinMax(g.Select(r => r.TimeWindow)).Item2 ?? StringTable.CachedString674();
                            string dateTimeRange = betweenDates == betweenDatesEnd ? betweenDates : betweenDates + StringTable.CachedString840() + betweenDatesEnd;
                            rows.Add(new[] { first.MultiSubscriberBadge, g.Key, notesText, groupCount.ToString(), dateTimeRange, levelBadge });
                        }
                        DrawTable(writer, headers, rows, widths, formats);
                    }
                    else
                    {
                        DrawCoLocationTable(writer, data.CoLocationResults);
                    }
                }
            }

            // Event Day Timeline Section
            var eventDaySection = template.Sections.FirstOrDefault(p => p.SectionType == BuiltInSectionKeys.EventDayTimeline);
            // When a section entry exists, its IsEnabled setting controls the timeline. The legacy
            // flag is used only when no entry exists.
            if (eventDaySection?.IsEnabled ?? template.IncludeEventDayTimeline)
            {
                DrawHeading(writer, StringTable.CachedString886());
                string timelineMode = eventDaySection?.LayoutVariant ?? StringTable.CachedString887();
                // A null location list is treated as empty, so the "no records" message is shown
                // instead of an exception.
                var eventLocations = data.EventDayLocations ?? new List<LocationAtTime>();
                string eventDateStr = !string.IsNullOrWhiteSpace(data.CrimeDateText) ? data.CrimeDateText : StringTable.CachedString888();

                if (!eventLocations.Any())
                {
                    DrawWrappedText(writer, StringTable.CachedString889() + eventDateStr + StringTable.CachedString890(), serifBodyFont, slateBrush, 10, null, 14);
                }
                else
                {
                    int eventRecords = eventLocations.Count;
                    int uniqueNumbers = eventLocations.Select(l => l.PhoneNumber).Distinct().Count();
                    int uniqueStations = eventLocations.Select(l => l.BaseStation).Distinct().Count();
                    // Min and Max are safe here only because the empty case was already handled above.
                    var startTime = eventLocations.Min(l => l.DateTime);
                    var endTime = eventLocations.Max(l => l.DateTime);

                    var timelineFont = new XFont(StringTable.CachedString677(), 10, XFontStyle.Bold);
                    string headerStr = $"{StringTable.CachedString995()}{eventDateStr}{StringTable.CachedString682()}{startTime.ToString(StringTable.CachedString893())}{StringTable.CachedString711()}{endTime.ToString(StringTable.CachedString893())}{StringTable.CachedString996()}{uniqueNumbers}{StringTable.CachedString997()}{eventRecords}{StringTable.CachedString998()}{uniqueStations}{StringTable.CachedString999()}{timelineMode}{StringTable.GetString355()}";
                    DrawWrappedText(writer, headerStr, timelineFont, slateBrush, 6, null, 14);

                    if (timelineMode.Contains(StringTable.CachedString901()) || timelineMode.Contains(StringTable.CachedString902()) || timelineMode.Contains(StringTable.CachedString903()) || timelineMode.Contains(StringTable.CachedString904()))
                    {
                        string[] headers = { StringTable.CachedString905(), StringTable.CachedString906(), StringTable.CachedString907(), StringTable.CachedString908(), StringTable.CachedString909(), StringTable.CachedString910() };
                        double[] widths = { 55, 110, 75, 70, 125, 80 };
                        XStringFormat[] formats = { PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center };
                        var segments = MovementSegmentItem.BuildCompressedSegments(eventLocations);
                        var tableRows = segments.Select(s => s.ToReportRow()).ToList();
                        DrawTable(writer, headers, tableRows, widths, formats);
                    }
                    else if (timelineMode.Contains(StringTable.CachedString742()) || timelineMode.Contains(StringTable.CachedString912()) || timelineMode.Contains(StringTable.CachedString913()) || timelineMode.Contains(StringTable.CachedString914()))
                    {
                        // At most 6 distinct name and number pairs get a column. Records from any
                        // further numbers are left out of this matrix.
                        var numInfo = eventLocations.Select(l => new { l.FullName, l.PhoneNumber }).Distinct().Take(6).ToList();
                        var headers = new List<string> { StringTable.CachedString915() };
                        var widths = new List<double> { 85 };
                        // The 335 points are shared by the number columns. For example, 5 numbers get
                        // 67 points each, and 85 + 335 + 95 = 515.
                        double subW = 335.0 / Math.Max(1, numInfo.Count);
                        foreach (var n in numInfo)
                        {
                            headers.Add(n.FullName + StringTable.CachedString753() + n.PhoneNumber + StringTable.CachedString683());
                            widths.Add(subW);
                        }
                        headers.Add(StringTable.CachedString916());
                        widths.Add(95);

                        var formats = Enumerable.Repeat(PdfSharpCore.Drawing.XStringFormats.Center, headers.Count).ToList();
                        // Only the per-number columns are left-aligned. The hour column and the
                        // verdict column stay centred.
                        for (int i = 1; i <= numInfo.Count; i++) formats[i] = PdfSharpCore.Drawing.XStringFormats.CenterLeft;

                        var tableRows = new List<string[]>();
                        // The day is split into twelve 2-hour buckets. A bucket with no records is
                        // skipped completely, so it produces no empty row.
                        for (int h = 0; h < 24; h += 2)
                        {
                            int nextH = h + 2;
                            var windowLocs = eventLocations.Where(l => l.DateTime.Hour >= h && l.DateTime.Hour < nextH).ToList();
                            if (!windowLocs.Any()) continue;

                            var rs = new List<string>();
                            rs.Add($"{h.ToString(StringTable.CachedString917())}{StringTable.CachedString918()}{nextH.ToString(StringTable.CachedString917())}{StringTable.CachedString919()}");

                            var locSets = new List<HashSet<string>>();
                            foreach (var num in numInfo)
                            {
                                var nl = windowLocs.Where(l => l.PhoneNumber == num.PhoneNumber).ToList();
                                if (nl.Any())
                                {
                                    // Placeholder station names are dropped, and the rest are
                                    // de-duplicated ignoring case.
                                    var locs = nl.Select(l => l.BaseStationCleaned).Where(s => s != StringTable.CachedString628()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                                    string s = string.Join(StringTable.CachedString741(), locs);
                                    rs.Add($"{s}{StringTable.CachedString753()}{nl.Count}{StringTable.CachedString920()}");
                                    locSets.Add(new HashSet<string>(locs, StringComparer.OrdinalIgnoreCase));
                                }
                                else
                                {
                                    rs.Add(StringTable.CachedString674());
                                }
                            }

                            // A station counts as common only if it appears in every number's set for
                            // that bucket. Because each set is distinct, a count equal to the number
                            // of sets means it is present in all of them. A single set always counts
                            // as common.
                            var common = locSets.SelectMany(x => x).GroupBy(x => x, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() == locSets.Count);
                            rs.Add(common ? StringTable.CachedString924() : locSets.Count > 1 ? StringTable.CachedString923() : StringTable.CachedString922());
                            tableRows.Add(rs.ToArray());
                        }
                        DrawTable(writer, headers.ToArray(), tableRows, widths.ToArray(), formats.ToArray());
                    }
                    else if (timelineMode.Contains(StringTable.CachedString925()) || timelineMode.Contains(StringTable.CachedString855()) || timelineMode.Contains(StringTable.CachedString854()) || timelineMode.Contains(StringTable.CachedString926()) || timelineMode.Contains(StringTable.CachedString927()))
                    {
                        string[] headers = { StringTable.CachedString928(), StringTable.CachedString762(), StringTable.CachedString906(), StringTable.CachedString929(), StringTable.CachedString1000(), StringTable.CachedString931() };
                        double[] widths = { 85, 75, 105, 115, 55, 80 };
                        XStringFormat[] formats = { PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center };
                    
                        var sorted = eventLocations.OrderBy(l => l.DateTime).ToList();
                        int sc = sorted.Count;
                        // The sorted records are split into thirds by position. For example, with 10
                        // records, indexes 0–2 are the first phase, 3–5 the second, and 6–9 the third.
                        int fp = sc / 3;
                        int sp = sc * 2 / 3;
                        var tableRows = new List<string[]>();
                        for (int i = 0; i < sc; i++)
                        {
                            var l = sorted[i];
                            string phase = i < fp ? StringTable.CachedString1003() : i < sp ? StringTable.CachedString1002() : StringTable.CachedString1001();
                            string color_lbl = i < fp ? StringTable.CachedString937() : i < sp ? StringTable.CachedString936() : StringTable.CachedString935();
                            tableRows.Add(new[] { phase, l.DateTime.ToString(StringTable.CachedString1004()), l.FullName + StringTable.CachedString753() + l.PhoneNumber + StringTable.CachedString683(), l.BaseStationCleaned, l.LocationText, color_lbl });
                        }
                        DrawTable(writer, headers, tableRows, widths, formats);
                    }
                    else
                    {
                        string[] headers = { StringTable.CachedString938(), StringTable.CachedString762(), StringTable.CachedString906(), StringTable.CachedString929(), StringTable.CachedString939(), StringTable.CachedString940() };
                        // This table has six headers but each row has only five cells.
                        double[] cw = { 45, 75, 110, 125, 65, 95 };
                        XStringFormat[] cf = { PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.CenterLeft, PdfSharpCore.Drawing.XStringFormats.Center, PdfSharpCore.Drawing.XStringFormats.CenterLeft };
                        int rowNumber = 1;
                        // rowNumber is incremented inside Select. It is correct only because ToList
                        // runs the query once, in sorted order.
                        var rows = eventLocations.OrderBy(l => l.DateTime).Select(l => new[]
                        {
                            (rowNumber++).ToString(),
                            l.DateTime.ToString(StringTable.CachedString1004()),
                            l.FullName + StringTable.CachedString753() + l.PhoneNumber + StringTable.CachedString683(),
                            l.BaseStationCleaned,
                            l.LocationText
                        }).ToList();
                        DrawTable(writer, headers, rows, cw, cf);
                    }
                }
            }
        }

        public void AddConclusionSection()
        {
            // Conclusion Section
            if (template.IncludeConclusion)
            {
                DrawHeading(writer, StringTable.CachedString942());
                string concText = StringTable.CachedString943();
                DrawWrappedText(writer, concText, serifBodyFont, slateBrush, 20, null, 14);

                // Expert signature block aligned right
                writer.EnsureSpace(75);
                var boldSig = new XFont(StringTable.CachedString677(), 11.5, XFontStyle.Bold);
                var nameSig = new XFont(StringTable.CachedString677(), 10.5, XFontStyle.Regular);
                var infoSig = new XFont(StringTable.CachedString677(), 10, XFontStyle.Regular);
                var noteSig = new XFont(StringTable.CachedString677(), 9.5, XFontStyle.Italic);
                var graySigBrush = new XSolidBrush(XColor.FromArgb(100, 116, 139));

                DrawWrappedText(writer, template.ExpertName, boldSig, slateBrush, 2, PdfSharpCore.Drawing.XStringFormats.TopRight, 14);
                DrawWrappedText(writer, template.ExpertTitle, nameSig, slateBrush, 2, PdfSharpCore.Drawing.XStringFormats.TopRight, 13);
                DrawWrappedText(writer, StringTable.CachedString944() + template.ExpertRegistrationNo, infoSig, slateBrush, 2, PdfSharpCore.Drawing.XStringFormats.TopRight, 13);
                DrawWrappedText(writer, StringTable.CachedString945(), noteSig, graySigBrush, 10, PdfSharpCore.Drawing.XStringFormats.TopRight, 12);
            }
        }
    }
}
