/*
 * Builds a Word (.docx) analysis report for one phone number: it resolves subscriber details from
 * the database, then writes headed sections for subscriber data, contact statistics, top contacts
 * and base stations. CreateComprehensiveReportAsync does the database work and hands the chosen
 * subscriber, with the caller's statistics, to CreateWordReport on a worker thread.
 * CreateWordReport builds the document body in a fixed section order through the AddTitle,
 * AddSectionHeader and AddParagraph helpers. AddContactTable and CreateCell build a bordered
 * contact table with a bold header row.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.EntityFrameworkCore;
using GartaTro.UI.Models;
using GartaTro.UI.Services.ContactAnalysis;
using GartaTro.UI.Services.Graph;
using Serilog;
using System.IO;

namespace GartaTro.UI.Services.Export;

/// <summary>
/// Word raporu export servisi
/// </summary>
public class WordExportService
{
    /// <summary>
    /// Database context used for the project-id lookup and for the fallback subscriber query.
    /// </summary>
    private readonly HtsDbContext _context;
    /// <summary>
    /// Optional lookup service; it can hold null because the constructor accepts null, which is why
    /// the first lookup step checks it before use.
    /// </summary>
    private readonly SubscriberLookupService _subscriberLookup;

    public WordExportService(HtsDbContext dbContext, SubscriberLookupService? lookupService = null)
    {
        _context = dbContext;
        // The null-forgiving operator only silences the compiler; a null argument is still stored
        // as null.
        _subscriberLookup = lookupService!;
    }

    /// <summary>
    /// Kapsamlı rapor oluştur
    /// </summary>
    public async Task<string> CreateComprehensiveReportAsync(
        string phoneNumber,
        string fileName,
        ContactStatistics contactStats,
        List<ContactRelation>? topContacts,
        List<BaseStationUsageInfo>? baseStations,
        string outputPath,
        string? projectName = null)
    {
        Log.Information("Kapsamlı Word raporu oluşturuluyor: {PhoneNumber}, Proje: {ProjectName}", phoneNumber, projectName);

        // Proje ID'lerini al (proje adına göre filtreleme için)
        List<int>? projectIds = null;
        // With no project name, projectIds stays null and no later query is narrowed by project. A
        // name that matches no project gives an empty list instead.
        if (!string.IsNullOrEmpty(projectName))
        {
            projectIds = await _context.Projects
                .AsNoTracking()
                .Where(p => p.ProjectName == projectName)
                .Select(p => p.Id)
                .ToListAsync();
        }

        // Telefon numarası varyasyonlarını al (556... ve 05556... formatları)
        var phoneVariations = SubscriberLookupService.GetPhoneNumberVariations(phoneNumber);

        // Abone bilgisini çek - önce Subscribers tablosundan dene (proje ID ile), yoksa CallRecords'tan çek
        Subscriber? subscriberInfo = null;
        
        // 1. Subscribers tablosundan dene (proje ID ile)
        if (_subscriberLookup != null)
        {
            // The first lookup uses the raw number. A hit whose trimmed "Name Surname" counts as a
            // placeholder is treated like a miss, and call records are searched.
            subscriberInfo = await _subscriberLookup.GetSubscriberInfoAsync(phoneNumber, projectIds);
            
            // Bulunamadıysa veya Ad-Soyad placeholder ise, CallRecords'tan detaylı lookup yap
            if (subscriberInfo == null || SubscriberLookupService.IsPlaceholderName($"{subscriberInfo.Name} {subscriberInfo.Surname}".Trim()))
            {
                // The call-record result replaces the first one only when its own name is not a
                // placeholder. Otherwise the earlier result, even a placeholder one, is kept.
                var betterSubscriber = await _subscriberLookup.GetSubscriberInfoFromCallRecordsAsync(phoneNumber, projectIds);
                if (betterSubscriber != null && !SubscriberLookupService.IsPlaceholderName($"{betterSubscriber.Name} {betterSubscriber.Surname}".Trim()))
                {
                    subscriberInfo = betterSubscriber;
                }
            }
        }
        
        // 2. Hala bulunamadıysa, varyasyonlarla dene
        if (subscriberInfo == null)
        {
            // Fallback lookup, reached only when no subscriber object exists yet. A
            // placeholder-named result from the service skips it. It matches every format
            // variation of the number and is narrowed by file name and project when those are
            // given.
            var query = _context.Subscribers
                .AsNoTracking()
                .Where(s => s.PhoneNumber != null && phoneVariations.Contains(s.PhoneNumber));
            if (!string.IsNullOrEmpty(fileName))
                query = query.Where(s => s.FileName == fileName);
            // The Any() check keeps an empty projectIds list from adding a filter that could match
            // nothing.
            if (projectIds != null && projectIds.Any())
                query = query.Where(s => s.ProjectId != null && projectIds.Contains(s.ProjectId.Value));
            // The rows are loaded first and ranked in memory, because IsPlaceholderName is a C#
            // method that the query provider cannot translate. With descending bool keys, true
            // ranks first: a real name comes before a placeholder, and among equal names a row
            // with an identity number wins.
            var subscriber = (await query.ToListAsync())
                .OrderByDescending(s => !SubscriberLookupService.IsPlaceholderName($"{s.Name ?? ""} {s.Surname ?? ""}".Trim())) // Önce placeholder olmayan
                .ThenByDescending(s => !string.IsNullOrWhiteSpace(s.IdentityNo)) // Sonra TC No'su olanlar
                .FirstOrDefault();
            subscriberInfo = subscriber;
        }

        // Word raporu oluştur
        var reportPath = await Task.Run(() => CreateWordReport(
            phoneNumber,
            fileName,
            subscriberInfo,
            contactStats,
            topContacts,
            baseStations,
            outputPath));

        // The Open XML writing is synchronous, so the Task.Run above moves it off the caller's
        // thread. Exceptions from the builder surface here through the await.
        return reportPath;
    }

    /// <summary>
    /// Word raporu oluştur
    /// </summary>
    string CreateWordReport(
        string phoneNumber,
        string fileName,
        Subscriber? subscriberInfo,
        ContactStatistics contactStats,
        List<ContactRelation>? topContacts,
        List<BaseStationUsageInfo>? baseStations,
        string outputPath)
    {
        try
        {
            // The file name is the phone number plus a second-resolution local timestamp, so two
            // reports for the same number in the same second get the same path. DateTime.Now is
            // read again for the header and footer, so those times can differ slightly from this
            // one.
            var reportPath = Path.Combine(outputPath, $"WordExport_{phoneNumber}_{DateTime.Now:yyyyMMddHHmmss}.docx");

            // Disposing the package at the end of the using block writes and closes the file. The
            // success log and return come after the block, so they run only once the file is
            // complete.
            using (var wordDocument = WordprocessingDocument.Create(reportPath, WordprocessingDocumentType.Document))
            {
                // Ana document part ekle
                var mainPart = wordDocument.AddMainDocumentPart();
                mainPart.Document = new Document();
                var body = mainPart.Document.AppendChild(new Body());

                // Başlık
                AddTitle(body, "TELEFON KAYITLARI ANALİZ RAPORU");

                // Rapor Bilgileri
                AddParagraph(body, $"Rapor Tarihi: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
                AddParagraph(body, $"Telefon Numarası: {phoneNumber}");
                if (!string.IsNullOrEmpty(fileName))
                    AddParagraph(body, $"Dosya Adı: {fileName}");
                // An empty string still creates a paragraph with an empty text run, which shows as
                // a blank line between sections.
                AddParagraph(body, ""); // Boş satır

                // Abone Bilgileri
                AddSectionHeader(body, "ABONE BİLGİLERİ");
                // Subscriber fields are printed as they are. Only birth date and birth place get
                // an "N/A" default, so other null fields print as empty text.
                if (subscriberInfo != null)
                {
                    AddParagraph(body, $"Ad Soyad: {subscriberInfo.Name} {subscriberInfo.Surname}");
                    AddParagraph(body, $"TC Kimlik No: {subscriberInfo.IdentityNo}");
                    AddParagraph(body, $"Operatör: {subscriberInfo.Operator}");
                    AddParagraph(body, $"Durum: {subscriberInfo.Status}");
                    AddParagraph(body, $"Doğum Tarihi: {subscriberInfo.BirthDate ?? "N/A"}");
                    AddParagraph(body, $"Doğum Yeri: {subscriberInfo.BirthPlace ?? "N/A"}");
                    AddParagraph(body, $"Adres: {subscriberInfo.Address}");
                    AddParagraph(body, $"Abonelik: {subscriberInfo.SubscriptionStartDate} - {subscriberInfo.SubscriptionEndDate}");
                }
                else
                {
                    AddParagraph(body, "Bu numaraya ait abone bilgisi bulunamadı.");
                }
                AddParagraph(body, ""); // Boş satır

                // Rehber İstatistikleri
                if (contactStats != null)
                {
                    // This whole section is skipped when contactStats is null, even though the
                    // parameter is declared non-nullable.
                    AddSectionHeader(body, "REHBER İSTATİSTİKLERİ");
                    AddParagraph(body, $"Toplam İletişim Sayısı: {contactStats.TotalUniqueContacts}");
                    AddParagraph(body, $"Toplam Çağrı: {contactStats.TotalCalls}");
                    AddParagraph(body, $"Gelen Çağrılar: {contactStats.TotalIncomingCalls}");
                    AddParagraph(body, $"Giden Çağrılar: {contactStats.TotalOutgoingCalls}");
                    AddParagraph(body, $"Toplam SMS: {contactStats.TotalSms}");
                    AddParagraph(body, $"Toplam Süre: {contactStats.TotalDurationFormatted}");
                    AddParagraph(body, $"En Çok İletişime Geçilen: {contactStats.MostContactedNumber} ({contactStats.MostContactedName})");
                    AddParagraph(body, ""); // Boş satır
                }

                // Top İletişimler
                if (topContacts != null && topContacts.Any())
                {
                    AddSectionHeader(body, "TOP İLETİŞİMLER");
                    // Ranks start at 1 and follow the caller's list order. Every contact in the
                    // list is printed; no limit is applied here.
                    int rank = 1;
                    foreach (var contact in topContacts)
                    {
                        var nameText = !string.IsNullOrEmpty(contact.TargetFullName)
                            ? $" ({contact.TargetFullName})"
                            : "";

                        AddParagraph(body, $"{rank}. {contact.TargetPhoneNumber}{nameText}");
                        // Minutes come from integer division, so partial minutes are dropped: 125
                        // seconds shows as 2 dk.
                        AddParagraph(body, $"    Toplam: {contact.TotalCallCount} çağrı, {contact.IncomingCallCount} gelen, {contact.OutgoingCallCount} giden, {contact.SmsCount} SMS, {contact.TotalDurationSeconds / 60} dk");
                        rank++;
                    }
                    AddParagraph(body, ""); // Boş satır
                }

                // Baz İstasyonları
                if (baseStations != null && baseStations.Any())
                {
                    AddSectionHeader(body, "BAZ İSTASYONLARI");
                    AddParagraph(body, $"Toplam Baz İstasyonu: {baseStations.Count}");
                    AddParagraph(body, $"Toplam Kullanım: {baseStations.Sum(b => b.UsageCount)}");
                    AddParagraph(body, ""); // Boş satır

                    // En çok kullanılan 5 baz istasyonu
                    AddParagraph(body, "En Çok Kullanılan 5 Baz İstasyonu:", centered: true);
                    // Take(5) keeps the first five items in the order supplied, without sorting.
                    // The "most used" heading holds only if the caller passes the stations sorted
                    // by usage.
                    foreach (var station in baseStations.Take(5))
                    {
                        AddParagraph(body, $"  - {station.BaseNumber} - {station.Operator ?? "N/A"} - {station.City ?? "N/A"}/{station.District ?? "N/A"} - {station.UsageCount} kullanım");
                    }
                    AddParagraph(body, ""); // Boş satır
                }

                // Sonuç ve Öneriler
                AddSectionHeader(body, "SONUÇ VE ÖNERİLER");
                AddParagraph(body, "Bu rapor HTS Analiz Aracı tarafından otomatik olarak oluşturulmuştur.");
                AddParagraph(body, "Detaylı analiz için Dashboard ekranındaki sekmeleri inceleyiniz:");
                AddParagraph(body, ""); // Boş satır
                AddParagraph(body, "Dashboard, Rehber, Zaman Analizi, Şüpheli Haberleşme");
                // The closing section and footer are always written, whatever data was missing
                // above.
                AddParagraph(body, "Rapor Sonu", centered: true);

                // Footer
                AddParagraph(body, $"Rapor Oluşturma Tarihi: {DateTime.Now:dd.MM.yyyy HH:mm:ss}", centered: true);
            }

            // Reached only after disposal has flushed the document to disk.
            Log.Information("Word raporu oluşturuldu: {Path}", reportPath);
            return reportPath;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Word raporu oluşturma hatası");
            // A bare throw rethrows after logging and keeps the original stack trace for the
            // awaiting caller.
            throw;
        }
    }

    /// <summary>
    /// Başlık ekle
    /// </summary>
    void AddTitle(Body body, string title)
    {
        var paragraph = body.AppendChild(new Paragraph());
        var run = paragraph.AppendChild(new Run());
        run.AppendChild(new Text(title));
        // RunProperties must be the first child of a run in WordprocessingML. Inserting at index 0
        // after the text was appended puts it ahead of the Text element.
        run.InsertAt(new RunProperties(), 0);
        run.RunProperties!.AppendChild(new Bold());
        // Font size is in half-points, so 36 gives an 18 pt title.
        run.RunProperties.AppendChild(new FontSize { Val = "36" });

        paragraph.InsertAt(new ParagraphProperties(), 0);
        paragraph.ParagraphProperties!.AppendChild(new Justification { Val = JustificationValues.Center });
        // Spacing is in twentieths of a point, so After = 200 leaves 10 pt below the title.
        paragraph.ParagraphProperties.AppendChild(new SpacingBetweenLines { After = "200" });
    }

    /// <summary>
    /// Bölüm başlığı ekle
    /// </summary>
    void AddSectionHeader(Body body, string header)
    {
        var paragraph = body.AppendChild(new Paragraph());
        var run = paragraph.AppendChild(new Run());
        run.AppendChild(new Text(header));
        run.InsertAt(new RunProperties(), 0);
        run.RunProperties!.AppendChild(new Bold());
        // Half-points again: 28 gives 14 pt section headers, smaller than the 18 pt title.
        run.RunProperties.AppendChild(new FontSize { Val = "28" });

        paragraph.InsertAt(new ParagraphProperties(), 0);
        // 10 pt of space above and below sets each section header apart from the paragraphs around
        // it.
        paragraph.ParagraphProperties!.AppendChild(new SpacingBetweenLines { Before = "200", After = "200" });
    }

    /// <summary>
    /// Paragraf ekle
    /// </summary>
    void AddParagraph(Body body, string text, bool centered = false)
    {
        // Plain paragraphs carry no run properties, so they use the document's default font and
        // size.
        var paragraph = body.AppendChild(new Paragraph());
        var run = paragraph.AppendChild(new Run());
        run.AppendChild(new Text(text));

        if (centered)
        {
            // ParagraphProperties is added only when centering is asked for. It is inserted at
            // index 0 because paragraph properties must come before the runs.
            paragraph.InsertAt(new ParagraphProperties(), 0);
            paragraph.ParagraphProperties!.AppendChild(new Justification { Val = JustificationValues.Center });
        }
    }

    /// <summary>
    /// Tablo oluştur
    /// </summary>
    Table AddContactTable(List<ContactRelation> topContacts)
    {
        // Tablo oluştur
        var table = new Table();

        // Tablo özellikleri
        var tableProperties = new TableProperties(
            new TableBorders(
                new TopBorder { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 12 },
                new BottomBorder { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 12 },
                new LeftBorder { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 12 },
                new RightBorder { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 12 },
                new InsideHorizontalBorder { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 6 },
                new InsideVerticalBorder { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 6 }
            )
        );
        // Border sizes are in eighths of a point: the outer border is 12 (1.5 pt) and the inner
        // grid lines are 6 (0.75 pt).
        table.AppendChild(tableProperties);

        // Başlık satırı
        var headerRow = new TableRow();
        // The header row has five bold cells. Each data row below adds cells in the same order, so
        // the columns line up.
        headerRow.Append(
            CreateCell("İletişim No", true),
            CreateCell("İletişim Adı", true),
            CreateCell("Çağrı Sayısı", true),
            CreateCell("SMS", true),
            CreateCell("Süre", true)
        );
        table.AppendChild(headerRow);

        // Veri satırları
        foreach (var contact in topContacts)
        {
            var row = new TableRow();
            // The duration is split as hh:mm:ss with integer arithmetic; for example, 3725 seconds
            // gives 01:02:05. The D2 format needs an integer-typed TotalDurationSeconds. A missing
            // name becomes "N/A", unlike the paragraph list, which leaves the name out.
            row.Append(
                CreateCell(contact.TargetPhoneNumber),
                CreateCell(contact.TargetFullName ?? "N/A"),
                CreateCell(contact.TotalCallCount.ToString()),
                CreateCell(contact.SmsCount.ToString()),
                CreateCell($"{contact.TotalDurationSeconds / 3600:D2}:{contact.TotalDurationSeconds % 3600 / 60:D2}:{contact.TotalDurationSeconds % 60:D2}")
            );
            table.AppendChild(row);
        }

        return table;
    }

    /// <summary>
    /// Tablo hücresi oluştur
    /// </summary>
    TableCell CreateCell(string text, bool bold = false)
    {
        // Each cell wraps a single paragraph and run.
        var cell = new TableCell();
        var paragraph = new Paragraph();
        var run = new Run();

        run.AppendChild(new Text(text));

        if (bold)
        {
            // Bold is applied through run properties placed first in the run, for the same
            // schema-order reason as in the heading helpers.
            run.InsertAt(new RunProperties(), 0);
            run.RunProperties!.AppendChild(new Bold());
        }

        paragraph.AppendChild(run);
        cell.AppendChild(paragraph);

        return cell;
    }
}
