using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Models.Reporting;

namespace GartaTro.UI.Services.Export;

/// <summary>
/// The Word report's parts that CreateWordReportAsync adds one by one: page header and footer,
/// cover, summary, the analysis tables and the conclusion.
/// </summary>
public partial class ReportTemplateService
{
    private static void GenerateHeaderPart(HeaderPart headerPart, string expertName)
    {
        headerPart.Header = new Header(new Paragraph(
            new ParagraphProperties(new Justification { Val = JustificationValues.Right }),
            new Run(new RunProperties(new FontSize { Val = "16" }), new Text($"{StringTable.CachedString681()}: {expertName}"))));
    }

    private static void GenerateFooterPart(FooterPart footerPart)
    {
        footerPart.Footer = new Footer(new Paragraph(
            new ParagraphProperties(new Justification { Val = JustificationValues.Center }),
            new Run(new RunProperties(new FontSize { Val = "16" }), new Text("Sayfa ") { Space = SpaceProcessingModeValues.Preserve }),
            new SimpleField(new Run(new RunProperties(new FontSize { Val = "16" }), new Text("1"))) { Instruction = " PAGE " }));
    }

    private static void AddCoverPage(Body body, ReportTemplate template)
    {
        AddFormattedParagraph(body, template.CourtName?.ToUpper() ?? string.Empty, isBold: true, fontSize: 16, alignment: JustificationValues.Center);
        AddFormattedParagraph(body, template.CourtCity?.ToUpper() ?? string.Empty, isBold: true, fontSize: 14, alignment: JustificationValues.Center, spaceAfterPt: 24);
        AddFormattedParagraph(body, StringTable.CachedString676(), isBold: true, fontSize: 18, alignment: JustificationValues.Center, spaceAfterPt: 24);
        body.AppendChild(BuildLabeledTable(string.Join("\n",
            $"{StringTable.CachedString680()}: {template.CaseNo}",
            $"{StringTable.CachedString681()}: {template.ExpertName}{StringTable.CachedString682()}{template.ExpertTitle}{StringTable.CachedString683()}",
            $"{StringTable.CachedString684()}: {template.ExpertRegistrationNo}",
            $"{StringTable.CachedString685()}: {template.ReportSubject}",
            $"{StringTable.CachedString686()}: {DateTime.Now:dd.MM.yyyy}")));
        body.AppendChild(new Paragraph(new Run(new Break { Type = BreakValues.Page })));
    }

    private static void AddExecutiveSummary(Body body, ReportTemplate template, CollectiveReportData data)
    {
        AddSectionHeading(body, StringTable.CachedString701());
        AddFormattedParagraph(body,
            $"{data.Subscribers.Count} hat incelenmiştir. {data.PairwiseCommunications.Count} hat çifti arasında doğrudan iletişim, " +
            $"{data.CommonContacts.Count} ortak temas, {data.SharedImeis.Count} ortak IMEI ve {data.CoLocationResults.Count} ortak konum tespit edilmiştir.",
            alignment: JustificationValues.Both);
    }

    private static void AddSubscribersSection(Body body, List<SubscriberDetailReport> subscribers)
    {
        AddSectionHeading(body, StringTable.CachedString709());
        AddWordTable(body, new[] { "Numara", "Ad Soyad", "TC Kimlik No", "Operatör", "Görüşme", "SMS" },
            new[] { 1700, 2606, 1700, 1600, 1300, 1300 },
            subscribers.Select(s => new[] { s.PhoneNumber, s.FullName, s.IdentityNo, s.Operator, s.TotalCallCount.ToString(), s.TotalSmsCount.ToString() }));
    }

    private static void AddPairwiseContactsSection(Body body, List<PairwiseCommunication> pairs, List<DetailedPairwiseReport> details)
    {
        AddSectionHeading(body, StringTable.CachedString725());
        AddWordTable(body, new[] { StringTable.CachedString745(), StringTable.CachedString744(), StringTable.CachedString747(), StringTable.CachedString746(), StringTable.CachedString748(), StringTable.CachedString750(), StringTable.CachedString749() },
            new[] { 1500, 2003, 1500, 2003, 1000, 1000, 1200 },
            pairs.Select(p => new[] { p.NumberA, p.NameA, p.NumberB, p.NameB, p.TotalCalls.ToString(), p.TotalSms.ToString(), p.TotalDuration }));
        foreach (var detail in details.Where(d => d.Records.Count > 0))
        {
            AddFormattedParagraph(body, $"{detail.NumberA} ↔ {detail.NumberB}: {detail.Records.Count} karşılıklı kayıt", fontSize: 10);
        }
    }

    private static void AddCommonContactsSection(Body body, List<CommonContactReportItem> contacts)
    {
        AddSectionHeading(body, StringTable.CachedString769());
        AddWordTable(body, new[] { StringTable.CachedString776(), StringTable.CachedString775(), StringTable.CachedString780(), StringTable.CachedString790(), StringTable.CachedString779() },
            new[] { 1700, 2400, 1300, 1300, 3506 },
            contacts.Select(c => new[] { c.PhoneNumber, c.FullName, c.MatchingSubscriberCount.ToString(), c.TotalCalls.ToString(), c.ContactDetails }));
    }

    private static void AddSharedImeisSection(Body body, List<SharedImeiOverlap> imeis)
    {
        AddSectionHeading(body, StringTable.CachedString799());
        AddWordTable(body, new[] { StringTable.CachedString806(), StringTable.CachedString827(), StringTable.CachedString810(), "İlk Kullanım", "Son Kullanım", StringTable.CachedString984() },
            new[] { 1800, 2606, 1200, 1500, 1500, 1600 },
            imeis.Select(i => new[] { i.IMEI, string.Join(", ", i.ConsumingNumbers), i.TotalUsageCount.ToString(), i.FirstUsageDate, i.LastUsageDate, i.ScopeBadge }));
    }

    private static void AddCoLocationsSection(Body body, List<CoLocationResult> results)
    {
        AddSectionHeading(body, StringTable.CachedString831());
        AddWordTable(body, new[] { StringTable.CachedString859(), "Katılımcılar", "Konum", StringTable.CachedString862(), StringTable.CachedString861() },
            new[] { 1800, 2800, 2200, 2006, 1400 },
            results.Select(r => new[]
            {
                FormatTimeWindow(r.TimeWindow),
                string.Join("\n", r.Participants.Select(p => $"{p.Name} ({p.Number})")),
                r.LocationSummary,
                r.DisplayBaseNumber,
                r.DistanceDisplay
            }));
    }

    private static void AddConclusionSection(Body body, ReportTemplate template, CollectiveReportData data)
    {
        AddSectionHeading(body, StringTable.CachedString942());
        if (!string.IsNullOrWhiteSpace(template.IncidentDetailsText ?? data.IncidentDetailsText))
            AddFormattedParagraph(body, (template.IncidentDetailsText ?? data.IncidentDetailsText)!, alignment: JustificationValues.Both);
        AddFormattedParagraph(body, StringTable.CachedString943(),
            alignment: JustificationValues.Both, spaceAfterPt: 24);
        AddFormattedParagraph(body, template.ExpertName, isBold: true, alignment: JustificationValues.Right, spaceAfterPt: 0);
        AddFormattedParagraph(body, template.ExpertTitle, alignment: JustificationValues.Right, spaceAfterPt: 0);
        AddFormattedParagraph(body, StringTable.CachedString944() + template.ExpertRegistrationNo, alignment: JustificationValues.Right);
    }

    private static void AddSectionHeading(Body body, string text)
    {
        AddFormattedParagraph(body, text, isBold: true, fontSize: 14, spaceAfterPt: 8, colorHex: "0F172A");
    }

    /// <summary>
    /// A header row and one row per entry; an empty list writes a "no record" line instead.
    /// </summary>
    private static void AddWordTable(Body body, string[] headers, int[] widths, IEnumerable<string[]> rows)
    {
        var rowList = rows.ToList();
        if (rowList.Count == 0)
        {
            AddItalicParagraph(body, "Bu bölüm için kayıt bulunamadı.");
            return;
        }

        var table = CreateBorderedTableFrame();
        AppendTextRow(table, headers, widths);
        foreach (var row in rowList)
        {
            AddTableRow(table, row, widths);
        }
        body.AppendChild(table);
        body.AppendChild(new Paragraph());
    }
}
