using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Models.ContactAnalysis;
using GartaTro.UI.Models.Reporting;
using GartaTro.UI.Services.ContactAnalysis;
using GartaTro.UI.Services.Export;
using GartaTro.UI.Services.Graph;
using GartaTro.UI.ViewModels;
using UglyToad.PdfPig;
using Xunit;

namespace GartaTro.UI.Tests;

/// <summary>
/// Each export called the way its window calls it, with the written file read back. Kept apart from
/// the other tests that move the local app-data folder.
/// </summary>
[Collection(nameof(SettingsFolder))]
public sealed class ExportTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("hts-export-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static List<string> SheetTexts(string path, int sheet = 1)
    {
        using var wb = new XLWorkbook(path);
        return wb.Worksheet(sheet).CellsUsed().Select(c => c.GetFormattedString()).ToList();
    }

    private static CdrRecord Call(string phone, string other, string date, string baseNo) => new()
    {
        FileName = "hts.xlsx", PhoneNumber = phone, OtherNumber = other, Type = "GİDEN", CallDate = date,
        Duration = "60", OtherFullName = "", OtherIdentityNo = "", IMEI = "351111111111111", BaseNumber = baseNo,
        BaseNo = baseNo, BaseCity = "ANKARA", BaseDistrict = "ÇANKAYA", BaseAddress = "Kızılay Mah.", GeocodedAt = ""
    };

    [Fact]
    public async Task CommonContacts_WritesOneRowPerSharedNumber()
    {
        var file = Path.Combine(_dir, "Ortak_Rehber_Analizi.xlsx");
        var items = new List<CommonContactDisplayItem>
        {
            new() { PhoneNumber = "5551112233", FullName = "Ali Veli", TotalCalls = 7, MatchingSubscriberCount = 2 },
            new() { PhoneNumber = "5554445566", FullName = "Ayşe Kaya", TotalCalls = 3, MatchingSubscriberCount = 3 }
        };

        var written = await ExcelExportService.ExportCommonContactsAsync(items, file, "A, B");

        Assert.Equal(file, written);
        using var wb = new XLWorkbook(file);
        var ws = wb.Worksheet(1);
        Assert.Equal("5551112233", ws.Cell(2, 2).GetString());
        Assert.Equal(7, ws.Cell(2, 3).GetValue<int>());
        Assert.Equal("5554445566", ws.Cell(3, 2).GetString());
        Assert.Equal(3, ws.Cell(3, 3).GetValue<int>());
    }

    [Fact]
    public async Task MutualContacts_WritesIntoTheFolder_WithTheGridColumnsInOrder()
    {
        var records = new List<MatchedContactRecord>
        {
            new()
            {
                CallDateTime = new DateTime(2024, 3, 5, 14, 20, 0),
                Record1 = new MutualContactRecord { IMEI = "351111111111111", BaseNumber = "B-17", Duration = "45", Type = "GİDEN" },
                Record2 = new MutualContactRecord { IMEI = "352222222222222", Duration = "45", Type = "GELEN" }
            }
        };

        var path = await ExcelExportService.ExportMutualContactAnalysisAsync(records, "5321234567", "5449876543", _dir,
            new List<string> { "Tarih-Saat", "Leh IMEI", "Leh Baz", "Aleyh IMEI" });

        Assert.Equal(_dir, Path.GetDirectoryName(path));
        Assert.Contains("5321234567_5449876543", Path.GetFileName(path));
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheet(1);
        Assert.Equal(new[] { "Tarih-Saat", "IMEI (5321234567)", "Baz (5321234567)", "IMEI (5449876543)" },
            Enumerable.Range(1, 4).Select(c => ws.Cell(1, c).GetString()));
        Assert.Equal(new DateTime(2024, 3, 5, 14, 20, 0), ws.Cell(2, 1).GetDateTime());
        Assert.Equal("351111111111111", ws.Cell(2, 2).GetString());
        Assert.Equal("B-17", ws.Cell(2, 3).GetString());
        Assert.Equal("352222222222222", ws.Cell(2, 4).GetString());
    }

    [Fact]
    public async Task Timeline_WritesTheRecordsAndASummary()
    {
        var file = Path.Combine(_dir, "Zaman_Tuneli.xlsx");
        var records = new List<TimelineRecord>
        {
            new() { SubscriberName = "5321234567", PhoneNumber = "5321234567", RecordType = "GPRS", DateObj = new DateTime(2024, 3, 5, 9, 0, 0), BaseStation = "B-1", City = "İZMİR", DurationOrSize = "2 MB" },
            new() { SubscriberName = "5321234567", PhoneNumber = "5321234567", RecordType = "GİDEN", DateObj = new DateTime(2024, 3, 4, 8, 0, 0), BaseStation = "B-1", City = "ANKARA", Description = "5449876543", DurationOrSize = "60" }
        };

        await ExcelExportService.ExportTimelineAsync(records, file, "Proje");

        var rows = SheetTexts(file);
        // Ordered by time within a subscriber: the 4 March call comes first.
        Assert.True(rows.IndexOf("04.03.2024 08:00:00") < rows.IndexOf("05.03.2024 09:00:00"));
        Assert.Contains("5449876543", rows);
        Assert.Contains("İZMİR", rows);
        // Summary: records, records with a base, distinct bases, first and last time.
        using var wb = new XLWorkbook(file);
        Assert.Equal(new[] { "2", "2", "1", "04.03.2024 08:00:00", "05.03.2024 09:00:00" },
            Enumerable.Range(2, 5).Select(r => wb.Worksheet(2).Cell(r, 2).GetString()));
    }

    [Fact]
    public async Task CoLocation_NamesItsFileInTheFolder_AndSplitsMultiSubscriberResults()
    {
        var pair = new CoLocationResult { TimeWindow = "05.03.2024 14:00 - 14:30", City = "ANKARA", District = "ÇANKAYA", Participants = { new("Ali", "5321234567"), new("Veli", "5449876543") } };
        var three = new CoLocationResult { TimeWindow = "06.03.2024 10:00 - 10:30", Participants = { new("A", "5320000001"), new("B", "5320000002"), new("C", "5320000003") } };

        var path = await ExcelExportService.ExportCoLocationResultsAsync(new List<CoLocationResult> { pair, three }, _dir);

        Assert.Equal(_dir, Path.GetDirectoryName(path));
        var main = SheetTexts(path);
        Assert.Contains("05.03.2024 14:00 - 14:30", main);
        Assert.Contains("5321234567 | 5449876543", main);
        Assert.DoesNotContain("06.03.2024 10:00 - 10:30", main);
        Assert.Contains("5320000001 | 5320000002 | 5320000003", SheetTexts(path, 2));
    }

    [Fact]
    public async Task Route_WritesTheStepsIntoTheFolder_AndReturnsTheFile()
    {
        var analysis = new SubscriberRouteAnalysis
        {
            PhoneNumber = "+90 532 123 45 67",
            SubscriberName = "Ali Veli",
            Steps =
            {
                new SubscriberRouteStep { StepNumber = 1, StartTime = new DateTime(2024, 3, 5, 8, 0, 0), EndTime = new DateTime(2024, 3, 5, 8, 0, 0), BaseNumber = "B-1", City = "ANKARA", District = "ÇANKAYA" },
                new SubscriberRouteStep { StepNumber = 2, StartTime = new DateTime(2024, 3, 5, 9, 0, 0), EndTime = new DateTime(2024, 3, 5, 9, 30, 0), BaseNumber = "B-2", City = "ANKARA", District = "KEÇİÖREN" }
            }
        };

        var path = await ExcelExportService.ExportSubscriberRouteAnalysisAsync(analysis, _dir);

        Assert.Equal(_dir, Path.GetDirectoryName(path));
        Assert.StartsWith("Rota_905321234567_", Path.GetFileName(path));
        var cells = SheetTexts(path);
        Assert.Contains("B-1", cells);
        Assert.Contains("B-2", cells);
        Assert.Contains(cells, c => c.Contains("Ali Veli"));
    }

    [Fact]
    public async Task Templates_SaveLoadDelete_KeepSectionOrderAndVariant()
    {
        // The template store lives under the local app-data folder: a temporary one here.
        var oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
        var service = new ReportTemplateService();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
        Assert.StartsWith(_dir, service.TemplatesDirectory);
        var template = new ReportTemplate { Id = Guid.NewGuid().ToString("N")[..8], Name = "Test Şablonu", CourtName = "Ankara 3. Ağır Ceza" };
        var second = template.Sections[1];
        Assert.True(template.MoveSectionUp(second));
        second.LayoutVariant = "Kompakt";
        template.SyncLegacyBooleans();
        template.NormalizeOrderIndices();

        await service.SaveTemplateAsync(template);
        var loaded = (await service.LoadTemplatesAsync()).Single(t => t.Id == template.Id);

        Assert.Equal("Ankara 3. Ağır Ceza", loaded.CourtName);
        Assert.Equal(second.SectionType, loaded.Sections[0].SectionType);
        Assert.Equal("Kompakt", loaded.Sections[0].LayoutVariant);
        Assert.Equal(1, loaded.Sections[0].OrderIndex);

        await service.DeleteTemplateAsync(template.Id);
        Assert.DoesNotContain(await service.LoadTemplatesAsync(), t => t.Id == template.Id);
    }

    private static CollectiveReportData ReportData() => new()
    {
        CourtName = "Ankara 3. Ağır Ceza",
        CaseNo = "2025/12",
        Subscribers = { new SubscriberDetailReport { PhoneNumber = "5321234567", FullName = "Ali Veli", IdentityNo = "11111111111", Operator = "Turkcell", TotalCallCount = 12 } },
        PairwiseCommunications = { new PairwiseCommunication { NumberA = "5321234567", NameA = "Ali Veli", NumberB = "5449876543", NameB = "Ayşe Kaya", TotalCalls = 9, TotalSms = 2, TotalDuration = "00:12:00" } },
        CommonContacts = { new CommonContactReportItem { PhoneNumber = "5551112233", FullName = "Ortak Kişi", TotalCalls = 5, MatchingSubscriberCount = 2 } },
        SharedImeis = { new SharedImeiOverlap { IMEI = "351111111111111", ConsumingNumbers = { "5321234567", "5449876543" }, TotalUsageCount = 4 } },
        CoLocationResults = { new CoLocationResult { TimeWindow = "05.03.2024 14:00 - 14:30", City = "ANKARA", District = "ÇANKAYA", BaseNumber = "B-17", Participants = { new("Ali Veli", "5321234567"), new("Ayşe Kaya", "5449876543") } } }
    };

    [Fact]
    public async Task WordReport_IsNamedAfterCourtAndCase_InTheChosenFolder()
    {
        var template = new ReportTemplate { CourtName = "", CaseNo = "", ExpertName = "Bilirkişi Bir" };

        var path = await new ReportTemplateService().CreateWordReportAsync(template, ReportData(), _dir, new Progress<(string, int)>());

        Assert.Equal(Path.Combine(_dir, "Ankara 3. Ağır Ceza_2025-12.docx"), path);
        using var doc = WordprocessingDocument.Open(path, false);
        var text = doc.MainDocumentPart!.Document.Body!.InnerText;
        foreach (var expected in new[] { "Ali Veli", "11111111111", "5449876543", "Ortak Kişi", "351111111111111", "B-17", "Bilirkişi Bir" })
            Assert.Contains(expected, text);
        Assert.Contains("Bilirkişi Bir", doc.MainDocumentPart.HeaderParts.Single().Header.InnerText);

        // A second report for the same case does not overwrite the first.
        var second = await new ReportTemplateService().CreateWordReportAsync(template, ReportData(), _dir);
        Assert.Equal(Path.Combine(_dir, "Ankara 3. Ağır Ceza_2025-12(1).docx"), second);
    }

    [Fact]
    public async Task PdfReport_DrawsTheSectionsTheTemplateEnables()
    {
        // Two imported HTS files: A calls B twice, both on one device and at one base within minutes.
        const string A = "5321112233", B = "5442223344", Imei = "490154203237518", Project = "DOSYA-PDF";
        const string Baz = "20252 - İSTANBUL KADIKÖY, CAFERAĞA MAH. MODA CAD. (40.987654, 29.025432)";
        using var db = new TestDb();
        var import = new Services.Excel.ExcelImportService(db.Factory, new Services.Excel.ExcelReaderService());
        foreach (var (number, name, calls) in new[]
        {
            (A, "ALİ", new[] { new[] { A, "ARAMA", B, "05.03.2024 14:10:00", "60", Imei, Baz }, new[] { A, "ARAMA", B, "05.03.2024 18:00:00", "30", Imei, Baz } }),
            (B, "VELİ", new[] { new[] { B, "ARAMA", "5559990000", "05.03.2024 14:12:00", "60", Imei, Baz } })
        })
        {
            var rows = new List<string[]> { new[] { "Sorgulanan No", number }, new[] { "Tespit", "İletişimin Tespiti" }, new[] { "ABONE BİLGİLERİ" },
                new[] { "NUMARA", "AD", "SOYAD" }, new[] { number, name, "KAYA" }, Array.Empty<string>(), new[] { "GSM GÖRÜŞME SORGU SONUÇLARI" },
                new[] { "NUMARA", "TİP", "DİĞER NUMARA", "TARİH", "SÜRE", "IMEI", "BAZ" } };
            rows.AddRange(calls);
            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet("HTS");
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    ws.Cell(r + 1, c + 1).Value = rows[r][c];
            var file = Path.Combine(_dir, $"HTS_{number}.xlsx");
            wb.SaveAs(file);
            await import.ImportFileAsync(file, Project, null, CancellationToken.None, isProjectPreCleaned: false);
        }
        await using (var enrich = db.Create())
            await Services.Excel.ExcelImportService.CleanAndEnrichProjectAsync(enrich, Project, CancellationToken.None);

        // As ExportViewModel: the collective analysis, then the PDF into the chosen folder.
        await using var ctx = db.Create();
        var matcher = new ContactRecordMatcherService();
        var query = new ContactRecordQueryService(ctx, matcher);
        var lookup = new SubscriberLookupService(ctx);
        var data = await new Services.Analysis.CollectiveAnalysisService(ctx, lookup, query, new Services.Analysis.SharedImeiAnalysisService(db.Factory), matcher,
                new Services.Analysis.CoLocationAnalysisService(db.Factory), new Services.MutualContactAnalysisService(ctx, query, matcher, lookup))
            .AnalyzeCollectiveAsync(new List<string> { A, B }, Project, null, null, false, 2, 1, false, new Dictionary<string, string>(), null,
                new DateTime(2024, 3, 1), new DateTime(2024, 3, 31), 15, "15 Dakika", 0, "0 Metre", "00:00", "23:59", "00:00", "23:59");
        var path = await new ReportTemplateService().CreatePdfReportAsync(new ReportTemplate { CourtName = "Ankara 3. Ağır Ceza", CaseNo = "2025/12" }, data, _dir);

        Assert.Equal(Path.Combine(_dir, "Ankara 3. Ağır Ceza_2025-12.pdf"), path);
        using var pdf = PdfDocument.Open(path);
        var words = pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text).ToList();
        // Subscribers, the pair row (A, B, 2 calls, 90 s, no SMS), the shared device used 3 times, the co-location window.
        Assert.Contains(words, w => w.EndsWith(global::App.Strings.StringTable.CachedString711() + A));
        Assert.Contains(words, w => w.EndsWith(global::App.Strings.StringTable.CachedString711() + B));
        int pair = words.IndexOf("00:01:30");
        Assert.Equal((A, B, "2", "0"), (words[pair - 4], words[pair - 2], words[pair - 1], words[pair + 1]));
        Assert.Equal("3", words[words.IndexOf(Imei) + 1]);
        Assert.Contains("05.03.2024", words);
        Assert.Contains("14:10-14:12", words);

        // With the conclusion switched off the report still gets its last page and its page footers.
        var template = new ReportTemplate { CourtName = "Ankara 3. Ağır Ceza", CaseNo = "2025/12" };
        template.Sections.Single(s => s.SectionType == global::App.Strings.StringTable.ConclusionSectionType()).IsEnabled = false;
        using var noConclusion = PdfDocument.Open(await new ReportTemplateService().CreatePdfReportAsync(template, data, _dir));
        Assert.All(noConclusion.GetPages(), p => Assert.Contains(global::App.Strings.StringTable.CachedString1005(), p.Text));
        Assert.Contains("14:10-14:12", noConclusion.GetPages().Last().Text);
    }

    [Fact]
    public async Task SingleNumberExports_WriteTheNumbersRecordsIntoTheFolder()
    {
        using var testDb = new TestDb();
        using var db = testDb.Create();
        db.Subscribers.Add(new Subscriber { PhoneNumber = "5321234567", Name = "Ali", Surname = "Veli", IdentityNo = "11111111111", FileName = "hts.xlsx" });
        db.GsmCalls.AddRange(Call("5321234567", "5449876543", "05.03.2024 14:20:10", "B-17"),
                             Call("5321234567", "5551112233", "04.03.2024 10:00:00", "B-17"),
                             Call("5329999999", "5551112233", "04.03.2024 11:00:00", "B-99"));
        await db.SaveChangesAsync();
        var excel = new ExcelExportService(db);

        var subscribersFile = await excel.ExportSubscribersAsync(null!, _dir);
        Assert.Contains("11111111111", SheetTexts(subscribersFile));
        Assert.Contains("Ali Veli", SheetTexts(subscribersFile));

        var cdrFile = await excel.ExportCdrRecordsAsync("5321234567", null!, _dir, null);
        var cdr = SheetTexts(cdrFile);
        // Sorted by call time, and only this number's calls.
        Assert.True(cdr.IndexOf("04.03.2024 10:00:00") < cdr.IndexOf("05.03.2024 14:20:10"));
        Assert.DoesNotContain("B-99", cdr);

        var bases = await excel.GetBaseStationsForNumberAsync("5321234567", null, null);
        Assert.Equal(2, Assert.Single(bases).UsageCount);
        // Records stored with an empty base number are told apart by their base text.
        var noBaseNo = new[] { Call("5320000000", "5551112233", "04.03.2024 12:00:00", "B-1"), Call("5320000000", "5551112233", "04.03.2024 13:00:00", "B-2") };
        foreach (var call in noBaseNo) call.BaseNo = "";
        db.GsmCalls.AddRange(noBaseNo);
        await db.SaveChangesAsync();
        Assert.Equal(2, (await excel.GetBaseStationsForNumberAsync("5320000000", null, null)).Count);
        var basesFile = await ExcelExportService.ExportBaseStationsAsync(bases, _dir);
        Assert.Contains("B-17", SheetTexts(basesFile));
        // The date column holds the first record's date.
        Assert.Contains("04.03.2024 10:00:00", SheetTexts(basesFile));

        var contacts = new List<ContactRelation> { new() { SourcePhoneNumber = "5321234567", TargetPhoneNumber = "5449876543", TargetFullName = "Ayşe Kaya", TotalCallCount = 3, SmsCount = 1 } };
        var stats = new ContactStatistics { PhoneNumber = "5321234567", TotalUniqueContacts = 1, TotalCalls = 3, TotalSms = 1 };
        var contactFile = await ExcelExportService.ExportContactAnalysisAsync(contacts, stats, _dir);
        Assert.Contains("Ayşe Kaya", SheetTexts(contactFile));
        Assert.Equal(4, new XLWorkbook(contactFile).Worksheet(1).Cell(2, 5).GetValue<int>());

        var word = new WordExportService(db, new SubscriberLookupService(db));
        var docx = await word.CreateComprehensiveReportAsync("5321234567", null!, stats, contacts, bases, _dir, null);
        Assert.Equal(_dir, Path.GetDirectoryName(docx));
        using var doc = WordprocessingDocument.Open(docx, false);
        var text = doc.MainDocumentPart!.Document.Body!.InnerText;
        Assert.Contains("Ali Veli", text);
        Assert.Contains("5449876543 (Ayşe Kaya)", text);
        Assert.Contains("B-17", text);

        // A number with no subscriber row is looked up by its variations and still gets its report.
        Assert.True(File.Exists(await word.CreateComprehensiveReportAsync("5329999999", null!, stats, contacts, bases, _dir, null)));
    }
}
