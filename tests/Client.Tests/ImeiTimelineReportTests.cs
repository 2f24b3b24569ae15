using System.IO.Compression;
using GartaTro.UI.Models;
using GartaTro.UI.Services;
using GartaTro.UI.Services.Analysis;
using GartaTro.UI.Services.ContactAnalysis;
using GartaTro.UI.Services.Excel;
using Xunit;

namespace GartaTro.UI.Tests;

/// <summary>
/// Shared IMEI, IMEI timeline, chronological timeline, collective report data and court record,
/// called the way their view models call them, on rows stored the way the importer stores them.
/// </summary>
public class ImeiTimelineReportTests
{
    private const string Project = "DOSYA-2024";
    private const string A = "5321112233", B = "5442223344", C = "5053334455";
    private const string SharedImei = "490154203237518", OwnImei = "356938035643809";
    private const string Baz = "20252 - CAFERAĞA MAH. MODA CAD. KADIKÖY, İSTANBUL 40.9877, 29.0262";

    private static Dictionary<string, object> Row(params (string Key, object Value)[] cells) =>
        cells.ToDictionary(c => c.Key, c => c.Value);

    // EnsureCreated makes the models' non-nullable string columns NOT NULL, so the cells the
    // mapper leaves null are stored empty.
    private static T Stored<T>(T row)
    {
        foreach (var p in typeof(T).GetProperties().Where(p => p.PropertyType == typeof(string) && p.CanWrite && p.GetValue(row) == null))
            p.SetValue(row, string.Empty);
        return row;
    }

    /// <summary>
    /// Two HTS files in one project. A and B each use device X; A also has a device of its own.
    /// A calls B once (seen in both files) and texts B; both call C; A has a data session on X.
    /// </summary>
    private static async Task SeedAsync(TestDb db)
    {
        await using var ctx = db.Create();
        var pa = new Project { ProjectName = Project, FileName = "A.xlsx", FilePath = "A.xlsx", QueriedNumber = A, QueryStartDate = "01.12.2023", QueryEndDate = "31.03.2024" };
        var pb = new Project { ProjectName = Project, FileName = "B.xlsx", FilePath = "B.xlsx", QueriedNumber = B, QueryStartDate = "01.12.2023", QueryEndDate = "31.03.2024" };
        ctx.Projects.AddRange(pa, pb);
        await ctx.SaveChangesAsync();

        ctx.Subscribers.Add(Stored(ExcelEntityMapper.MapToSubscriber(Row(("NUMARA", "0532 111 22 33"), ("AD", "Ali"), ("SOYAD", "Kaya")), "A.xlsx", pa.Id)!));
        ctx.Subscribers.Add(Stored(ExcelEntityMapper.MapToSubscriber(Row(("NUMARA", "0544 222 33 44"), ("AD", "Veli"), ("SOYAD", "Demir")), "B.xlsx", pb.Id)!));
        CdrRecord Call(Project p, string from, string type, string to, string date, string imei, string duration = "60") =>
            Stored(ExcelEntityMapper.MapToCdrRecord(Row(("NUMARA", from), ("TİP", type), ("DİĞER NUMARA", to), ("TARİH", date), ("SÜRE", duration), ("IMEI", imei)), p.FileName!, p.Id)!);
        ctx.GsmCalls.AddRange(
            Call(pa, "0532 111 22 33", "GİDEN", "0505 333 44 55", "12.12.2023 10:00:00", SharedImei),
            Call(pa, "0532 111 22 33", "GİDEN", "0544 222 33 44", "03.03.2024 09:00:00", OwnImei, "90000"),
            Call(pb, "0544 222 33 44", "GİDEN", "0505 333 44 55", "02.02.2024 12:00:00", SharedImei),
            Call(pb, "0544 222 33 44", "GELEN", "0532 111 22 33", "03.03.2024 09:00:00", SharedImei, "90000"));
        ctx.Messages.Add(Stored(ExcelEntityMapper.MapToMessageRecord(Row(("NUMARA", A), ("TİP", "GİDEN"), ("DİĞER NUMARA", B), ("TARİH", "03.03.2024 09:05:00")), "A.xlsx", pa.Id)!));
        ctx.InternetGprs.Add(Stored(ExcelEntityMapper.MapToInternetGprsRecord(Row(("NUMARA", A), ("TARİH", "01.01.2024 08:00:00"), ("IMEI", SharedImei), ("KAYNAK IP", "10.0.0.1"), ("BAZ", Baz)), "A.xlsx", pa.Id)!));
        await ctx.SaveChangesAsync();
    }

    [Fact]
    public async Task SharedImei_TwoNumbersOnOneDevice_GiveOneResult_AndASingleUserDeviceNone()
    {
        using var db = new TestDb();
        await SeedAsync(db);
        ISharedImeiAnalysisService service = new SharedImeiAnalysisService(db.Factory);
        var progress = new Progress<(int Percentage, string StageText, string DetailText)>(_ => { });

        var results = await service.AnalyzeSharedImeisAsync(Project, progress);
        // A project name that matches no project finds nothing.
        Assert.Empty(await service.AnalyzeSharedImeisAsync("YOK", progress));

        var shared = Assert.Single(results);
        Assert.Equal(SharedImei, shared.IMEI);
        Assert.Equal(new[] { A, B }, shared.RawPhoneNumbers.OrderBy(p => p));
        Assert.Equal(4, shared.TotalUsageCount);
        Assert.True(shared.IsInterSubscriber);
        Assert.Contains(shared.AssociatedNumbers, n => n.StartsWith("Ali Kaya") && n.Contains(A));
        // First and last use are chronological across months, not text order.
        Assert.Equal("12.12.2023 10:00:00", shared.FirstSeenDate);
        Assert.Equal("03.03.2024 09:00:00", shared.LastSeenDate);
    }

    [Fact]
    public async Task ImeiTimeline_ListsEachUseInTimeOrder_AndTheLimitAppliesPerNumber()
    {
        using var db = new TestDb();
        await SeedAsync(db);
        ISharedImeiAnalysisService service = new SharedImeiAnalysisService(db.Factory);
        var progress = new Progress<(int Percentage, string StageText, string DetailText)>(_ => { });

        var timeline = await service.GetImeiTimelineAsync(SharedImei, Project, progress, 100);

        Assert.Equal(new[] { "12.12.2023 10:00:00", "01.01.2024 08:00:00", "02.02.2024 12:00:00", "03.03.2024 09:00:00" },
            timeline.Select(e => e.UsageDate));
        Assert.Equal(new[] { A, A, B, B }, timeline.Select(e => e.PhoneNumber));
        Assert.Equal("Veli Demir", timeline[2].UserFullName);
        Assert.Equal("10.0.0.1", timeline[1].OtherNumber);

        var firstPerNumber = await service.GetImeiTimelineAsync(SharedImei, Project, progress, 1);
        Assert.Equal(new[] { "12.12.2023 10:00:00", "02.02.2024 12:00:00" }, firstPerNumber.Select(e => e.UsageDate));
        Assert.Empty(await service.GetImeiTimelineAsync(SharedImei, "YOK", progress, 100));
    }

    [Fact]
    public async Task Timeline_MergesCallsMessagesAndDataInTimeOrder()
    {
        using var db = new TestDb();
        await SeedAsync(db);
        ITimelineAnalysisService service = new TimelineAnalysisService(db.Factory);
        var progress = new Progress<(int Percentage, string Message)>(_ => { });

        var result = await service.GetTimelineRecordsAsync(Project, new DateTime(2023, 12, 1),
            new DateTime(2024, 3, 31).Add(new TimeSpan(0, 23, 59, 59, 999)), 0, progress, new List<string> { A, B });

        Assert.Equal(6, result.TotalRecordsFound);
        Assert.False(result.HasMoreRecords);
        Assert.Equal(result.Records.OrderBy(r => r.DateObj).Select(r => r.DateObj), result.Records.Select(r => r.DateObj));
        Assert.Equal(new DateTime(2023, 12, 12, 10, 0, 0), result.Records[0].DateObj);
        Assert.Equal("Ali Kaya", result.Records[0].SubscriberName);
        Assert.Equal("03.03.2024 09:05:00", result.Records[^1].DateString);

        // The data session keeps its base station and the place parsed from it.
        var session = Assert.Single(result.Records, r => r.DateObj == new DateTime(2024, 1, 1, 8, 0, 0));
        Assert.Equal(Baz, session.BaseStation);
        Assert.Contains("KADIKOY", TurkishLocationCatalog.ToAsciiKey(session.Location));

        // With A alone as the group, A's call to B still shows B's name.
        var analysis = await service.AnalyzeAsync(null, Project, null, default, default, new List<string> { A }, activateChannel1: true, maxSeconds: 100000);
        Assert.Equal("Veli Demir", Assert.Single(analysis.Records, r => r.SourceNumber == A && r.DestinationNumber == B).DestinationName);
    }

    [Fact]
    public async Task CollectiveReport_ForTwoTargets_HoldsTheirPairwiseContacts()
    {
        using var db = new TestDb();
        await SeedAsync(db);
        await using var ctx = db.Create();
        var matcher = new ContactRecordMatcherService();
        var lookup = new SubscriberLookupService(ctx);
        var query = new ContactRecordQueryService(ctx, matcher);
        var service = new CollectiveAnalysisService(ctx, lookup, query, new SharedImeiAnalysisService(db.Factory), matcher,
            null, new MutualContactAnalysisService(ctx, query, matcher, lookup));
        var progress = new Progress<(string Stage, int Progress)>(_ => { });
        var eventDay = new DateTime(2024, 1, 1);

        // Argument order as ExportViewModel.GetOrComputeAnalysisDataAsync passes them.
        var data = await service.AnalyzeCollectiveAsync(new List<string> { A, B }, Project, eventDay, eventDay, true,
            2, 1, false, new Dictionary<string, string> { [B] = "Hasan Demir" }, progress,
            new DateTime(2023, 12, 1), new DateTime(2024, 3, 31), 60, "1 Saat", 500, "500 Metre (Önerilen)",
            "00:00", "23:59", "00:00", "23:59");

        Assert.Equal(new[] { "Ali Kaya", "Veli Demir" }, data.Subscribers.Select(s => s.FullName));
        Assert.Equal("Hasan Demir", data.Subscribers[1].ActualUser);
        var pair = Assert.Single(data.PairwiseCommunications);
        // The call seen in both files counts once in the totals and the directions.
        Assert.Equal((A, B, 1, 1), (pair.NumberA, pair.NumberB, pair.TotalCalls, pair.TotalSms));
        Assert.Equal((1, 0, 1), (pair.CallsAtoB, pair.CallsBtoA, pair.SmsAtoB));
        // A call of a day or more keeps its whole hours.
        Assert.Equal("25:00:00", pair.TotalDuration);
        Assert.Equal(A, Assert.Single(data.DetailedPairwiseReports).NumberA);

        var common = Assert.Single(data.CommonContacts);
        Assert.Equal((C, 2), (common.PhoneNumber, common.MatchingSubscriberCount));
        var device = Assert.Single(data.SharedImeis);
        Assert.True(device.IsInterSubscriber);
        Assert.Equal(2, device.Transitions.Count);
        Assert.Equal(2, data.TotalHtsFileCount);
        // Only A's data session falls on the event day.
        Assert.Equal("20252", Assert.Single(data.Subscribers[0].CrimeDateGprsStations).BaseNo);
        Assert.Empty(data.Subscribers[1].CrimeDateGprsStations);
    }

    [Fact]
    public async Task CourtRecord_TextAndUdfFiles_FillTheCourtAndCaseFields()
    {
        const string text = "Ankara 3. Asliye Ceza Mahkemesi\n2024/512 Esas\nMüştekisi : Ayşe Yılmaz\n" +
                            "Sanık Ali'nin suçunun unsurları : Hırsızlık\nAtanma Tarihi: 08.11.2024\nUZM. ARACI: Mehmet Öz\n";
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var txt = Path.Combine(dir.FullName, "zapt.txt");
            await File.WriteAllTextAsync(txt, text);
            var data = await new CourtRecordParserService().ParseFileAsync(txt);

            Assert.Equal("zapt.txt", data.SourceFileName);
            Assert.Equal("3. ASLİYE CEZA MAHKEMESİ HAKİMLİĞİ", data.CourtName);
            Assert.Equal("ANKARA", data.CourtCity);
            Assert.Equal("2024 Esas No 512", data.CaseNo);
            Assert.Equal("AYŞE YILMAZ", data.Complainant);
            Assert.Equal("Hırsızlık", data.CrimeType);
            Assert.Equal("08.11.2024", data.AssignmentDateText);
            Assert.Equal("Mehmet Öz", data.ExpertName);
            Assert.Contains(" Hırsızlık ", data.IncidentDetailsText);

            // A UYAP .udf is a zip whose content.xml is stripped of its markup.
            var udf = Path.Combine(dir.FullName, "zapt.udf");
            using (var zip = ZipFile.Open(udf, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("content.xml").Open()))
                await writer.WriteAsync("<template><content>" + text.Replace("\n", "<br/>") + "</content></template>");
            var fromUdf = await new CourtRecordParserService().ParseFileAsync(udf);
            Assert.Equal("2024 Esas No 512", fromUdf.CaseNo);
            Assert.Equal("AYŞE YILMAZ", fromUdf.Complainant);

            // A text file saved in code page 1254 keeps its Turkish letters.
            var ansi = Path.Combine(dir.FullName, "zapt-1254.txt");
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            await File.WriteAllBytesAsync(ansi, System.Text.Encoding.GetEncoding(1254).GetBytes(text));
            Assert.Equal("AYŞE YILMAZ", (await new CourtRecordParserService().ParseFileAsync(ansi)).Complainant);

            // A heavy criminal court keeps its type; a record with no court line names no court.
            var heavy = new CourtRecordParserService().ParseCourtRecord("Kocaeli 3. Ağır Ceza Mahkemesi\n2024/512 Esas\n");
            Assert.Equal(("AĞIR CEZA MAHKEMESİ HAKİMLİĞİ", "KOCAELİ"), (heavy.CourtName, heavy.CourtCity));
            Assert.Equal("", new CourtRecordParserService().ParseCourtRecord("2024/512 Esas\n").CourtName);
        }
        finally
        {
            dir.Delete(true);
        }
    }
}
