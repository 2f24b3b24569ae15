using ClosedXML.Excel;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models;
using GartaTro.UI.Services.Excel;
using GartaTro.UI.Services.FileOrganization;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace GartaTro.UI.Tests;

/// <summary>
/// Queue HTS Excel files and import them into a project, through the service calls
/// ImportViewModel makes.
/// </summary>
public sealed class ImportTests : IDisposable
{
    private const string Base = "27432 - SAMSUN ATAKUM Cumhuriyet Mah. 41.3356, 36.2669";
    private readonly string _dir = Directory.CreateTempSubdirectory("hts-import-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>A small HTS-layout workbook: header block, then the given sections (title, header, rows).</summary>
    private string WriteHts(string name, string tespit, params (string Title, string[] Header, string[][] Rows)[] sections)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("HTS");
        var rows = new List<string[]>
        {
            new[] { "Talep Eden Makam", "ANKARA CUMHURİYET BAŞSAVCILIĞI" },
            new[] { "Sorgulanan No", "0532 111 22 33" },
            new[] { "Sorgu Başlangıç Tarihi", "01.01.2024 00:00:00" },
            new[] { "Sorgu Bitiş Tarihi", "31.01.2024 23:59:59" },
            new[] { "Tespit", tespit },
        };
        foreach (var (title, header, data) in sections)
        {
            rows.Add(new[] { title });
            rows.Add(header);
            rows.AddRange(data);
            rows.Add(Array.Empty<string>());
        }
        for (int r = 0; r < rows.Count; r++)
            for (int c = 0; c < rows[r].Length; c++)
                ws.Cell(r + 1, c + 1).Value = rows[r][c];
        var path = Path.Combine(_dir, name);
        wb.SaveAs(path);
        return path;
    }

    private string WriteFullHts(string name) => WriteHts(name, "İletişimin Tespiti",
        ("ABONE BİLGİLERİ", new[] { "NUMARA", "DURUM", "AD", "SOYAD", "TC KİMLİK NO", "İL", "İLÇE" },
            new[] { new[] { "5321112233", "AKTİF", "AHMET", "YILMAZ", "12345678901", "ANKARA", "ÇANKAYA" } }),
        ("GSM GÖRÜŞME SORGU SONUÇLARI", new[] { "SIRA NO", "NUMARA", "TİP", "DİĞER NUMARA", "TARİH", "SÜRE", "DİĞER İSİM SOYİSİM", "IMEI", "BAZ" },
            new[]
            {
                new[] { "1", "5321112233", "ARAMA", "5334445566", "05.01.2024 10:15:00", "65", "MEHMET DEMİR", "356789012345678", Base },
                new[] { "2", "5321112233", "ARANMA", "5334445566", "07.01.2024 18:40:10", "12", "MEHMET DEMİR", "356789012345678", Base },
            }),
        ("MESAJ BİLGİLERİ (MMS VE SMS)", new[] { "SIRA NO", "NUMARA", "TİP", "DİĞER NUMARA", "TARİH", "MESAJ BOYUTU" },
            new[] { new[] { "1", "5321112233", "SMS GÖNDERME", "5334445566", "06.01.2024 09:00:00", "120" } }),
        ("İNTERNET BAĞLANTI (GPRS)", new[] { "SIRA NO", "NUMARA", "TİP", "TARİH", "SÜRE", "KAYNAK IP", "GÖNDERME BOYUTU", "İNDİRME BOYUTU", "BAZ" },
            new[] { new[] { "1", "5321112233", "GPRS", "08.01.2024 12:00:00", "300", "10.1.2.3", "2048", "4096", Base } }));

    [Fact]
    public async Task Import_HtsFile_WritesProjectSubscriberCallsAndMessages()
    {
        using var db = new TestDb();
        var path = WriteFullHts("HTS_5321112233.xlsx");
        var service = new ExcelImportService(db.Factory, new ExcelReaderService());
        var reports = new List<ImportProgressReport>();

        // As ImportViewModel.StartImportAsync: one file, then the batch enrichment on a new context.
        var result = await service.ImportFileAsync(path, "DOSYA-1", new SyncProgress(reports.Add), CancellationToken.None, isProjectPreCleaned: false);
        await using (var enrichDb = await db.Factory.CreateDbContextAsync())
            await ExcelImportService.CleanAndEnrichProjectAsync(enrichDb, "DOSYA-1", CancellationToken.None);

        Assert.Equal(1, result.TableStatistics["ABONE_BILGILERI"]);
        Assert.Equal(2, result.TableStatistics["GSM_GORUSME"]);
        Assert.Equal(1, result.TableStatistics["MESAJ"]);
        Assert.Equal(1, result.TableStatistics["INTERNET_GPRS"]);
        Assert.Contains(reports, r => r.CurrentTable.StartsWith("GSM_GORUSME"));

        await using var read = db.Create();
        var project = await read.Projects.SingleAsync();
        Assert.Equal(("DOSYA-1", "HTS_5321112233.xlsx", "5321112233"), (project.ProjectName, project.FileName, project.QueriedNumber));
        Assert.Equal("ANKARA CUMHURİYET BAŞSAVCILIĞI", project.RequestingAuthority);
        Assert.Equal("AHMET YILMAZ", project.QueriedNumberName);
        Assert.Equal((new DateTime(2024, 1, 5, 10, 15, 0), new DateTime(2024, 1, 7, 18, 40, 10)), (project.FirstRecordDate, project.LastRecordDate));

        var subscriber = await read.Subscribers.SingleAsync();
        Assert.Equal((project.Id, "5321112233", "AHMET", "YILMAZ", "12345678901"),
            (subscriber.ProjectId!.Value, subscriber.PhoneNumber, subscriber.Name, subscriber.Surname, subscriber.IdentityNo));

        var calls = await read.GsmCalls.OrderBy(c => c.ExcelRowNumber).ToListAsync();
        Assert.Equal(2, calls.Count);
        var call = calls[0];
        Assert.Equal((project.Id, "5334445566", "05.01.2024 10:15:00", "MEHMET DEMİR"), (call.ProjectId!.Value, call.OtherNumber, call.CallDate, call.OtherFullName));
        Assert.Equal((Base, "27432", "SAMSUN", "ATAKUM"), (call.BaseNumber, call.BaseNo, call.BaseCity, call.BaseDistrict));
        Assert.Equal((41.3356, 36.2669), (call.Latitude!.Value, call.Longitude!.Value));

        var message = await read.Messages.SingleAsync();
        Assert.Equal((project.Id, "5321112233", "5334445566", "06.01.2024 09:00:00", 120),
            (message.ProjectId!.Value, message.PhoneNumber, message.OtherNumber, message.MessageDate, message.MessageSize));
        var gprs = await read.InternetGprs.SingleAsync();
        Assert.Equal((project.Id, "10.1.2.3", 4096L, "27432"), (gprs.ProjectId!.Value, gprs.SourceIP, gprs.DownloadSize!.Value, gprs.BaseNo));
        Assert.Single(await read.GlobalRegistries.Where(g => g.PhoneNumber == "5321112233" && g.Name == "AHMET").ToListAsync());

        // The same file again into the same project is refused and writes nothing.
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.ImportFileAsync(path, "DOSYA-1", null, CancellationToken.None, isProjectPreCleaned: false));
        Assert.Contains("daha önce aktarılmıştır", again.Message);
        Assert.Equal(1, await read.Projects.CountAsync());
    }

    [Fact]
    public async Task Import_LandlineSubscriber_IsKept_WithItsNumberCleared()
    {
        using var db = new TestDb();
        var path = WriteHts("HTS_3122223344.xlsx", "İletişimin Tespiti",
            ("ABONE BİLGİLERİ", new[] { "NUMARA", "DURUM", "AD", "SOYAD", "TC KİMLİK NO" },
                new[] { new[] { "3122223344", "AKTİF", "AYŞE", "KAYA", "10987654321" } }),
            ("GSM GÖRÜŞME SORGU SONUÇLARI", new[] { "SIRA NO", "NUMARA", "TİP", "DİĞER NUMARA", "TARİH", "SÜRE", "BAZ" },
                new[] { new[] { "1", "3122223344", "ARAMA", "5334445566", "05.01.2024 10:15:00", "65", Base } }));
        var service = new ExcelImportService(db.Factory, new ExcelReaderService());
        // Another project's landline subscriber, and its unnamed subscriber whose number the registry knows.
        await using (var other = db.Create())
        {
            var project = new Project { ProjectName = "BAŞKA", FileName = "x.xlsx", QueriedNumber = "5320000000", BaseFileType = "GSM" };
            other.Projects.Add(project);
            other.SaveChanges();
            other.Subscribers.AddRange(new Subscriber { ProjectId = project.Id, PhoneNumber = "3124445566", Name = "ALİ" },
                new Subscriber { ProjectId = project.Id, PhoneNumber = "5334445566", Name = "", Surname = "" });
            other.GlobalRegistries.Add(new GlobalRegistry { PhoneNumber = "5334445566", Name = "MEHMET" });
            other.SaveChanges();
        }

        var result = await service.ImportFileAsync(path, "DOSYA-2", null, CancellationToken.None, isProjectPreCleaned: false);
        await using (var enrichDb = await db.Factory.CreateDbContextAsync())
            await ExcelImportService.CleanAndEnrichProjectAsync(enrichDb, "DOSYA-2", CancellationToken.None);

        Assert.Equal(1, result.TableStatistics["GSM_GORUSME"]);
        await using var read = db.Create();
        var subscriber = await read.Subscribers.SingleAsync(s => s.IdentityNo == "10987654321");
        Assert.Equal(("AYŞE", null), (subscriber.Name, subscriber.PhoneNumber));
        // The other project's subscribers are left as they were.
        Assert.Equal(new[] { ("3124445566", "ALİ"), ("5334445566", "") },
            await read.Subscribers.Where(s => s.IdentityNo == null).OrderBy(s => s.PhoneNumber).Select(s => ValueTuple.Create(s.PhoneNumber!, s.Name!)).ToArrayAsync());
        Assert.Equal(1, await read.GsmCalls.CountAsync());
    }

    [Fact]
    public async Task Import_RefusedOrCancelledFile_LeavesNoRecords()
    {
        using var db = new TestDb();
        var service = new ExcelImportService(db.Factory, new ExcelReaderService());

        var noSection = WriteHts("notlar.xlsx", "İletişimin Tespiti", ("AÇIKLAMALAR", new[] { "metin" }, Array.Empty<string[]>()));
        var result = await service.ImportFileAsync(noSection, "DOSYA-2", null, CancellationToken.None, isProjectPreCleaned: false);
        Assert.Contains("⚠️ notlar.xlsx: Hiçbir tablo bölümü tespit edilemedi. Excel başlıklarını kontrol edin.", result.WarningMessages);
        Assert.Equal(0, result.TotalRecordsImported);

        var empty = Path.Combine(_dir, "bos.xlsx");
        using (var wb = new XLWorkbook()) { wb.AddWorksheet("S"); wb.SaveAs(empty); }
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.ImportFileAsync(empty, "DOSYA-2", null, CancellationToken.None, isProjectPreCleaned: false));
        Assert.Equal("'bos.xlsx' dosyasında okunabilecek veri veya sayfa bulunamadı.", refused.Message);

        // Cancelled while the calls are written (CancelImport): the file's transaction is rolled back.
        using var cts = new CancellationTokenSource();
        var cancelOnCalls = new SyncProgress(r => { if (r.CurrentTable.StartsWith("GSM_GORUSME")) cts.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            service.ImportFileAsync(WriteFullHts("HTS_iptal.xlsx"), "DOSYA-2", cancelOnCalls, cts.Token, isProjectPreCleaned: false));

        await using var read = db.Create();
        Assert.Equal(0, await read.GsmCalls.CountAsync() + await read.Messages.CountAsync() + await read.Subscribers.CountAsync());
        Assert.Equal(new[] { "notlar.xlsx" }, await read.Projects.Select(p => p.FileName).ToArrayAsync());
    }

    [Fact]
    public void Mapper_TakesEachValueFromItsOwnColumnAndSection()
    {
        // A fixed-telephone-service (STH) title is not taken for a landline section.
        Assert.Equal("STH", ExcelStructureAnalyzer.DetectSectionTitle("SABİT TELEFON HİZMETİ GÖRÜŞME SORGU SONUÇLARI"));
        // A blank city is not taken from the district column, nor a source IP from the type column.
        var subscriber = ExcelEntityMapper.MapToSubscriber(new Dictionary<string, object> { ["NUMARA"] = "5321112233", ["İLÇE"] = "KADIKÖY", ["İL"] = "" }, "a.xlsx", 1)!;
        Assert.Null(subscriber.City);
        var gprs = ExcelEntityMapper.MapToInternetGprsRecord(new Dictionary<string, object> { ["NUMARA"] = "5321112233", ["TİP"] = "GPRS", ["TARİH"] = "08.01.2024 12:00:00", ["IP ADRESİ"] = "10.0.0.1" }, "a.xlsx", 1)!;
        Assert.Equal("10.0.0.1", gprs.SourceIP);
        // A combined name column is split: the last word is the surname.
        ExcelEntityMapper.GetNameAndSurname(new Dictionary<string, object> { ["ADI SOYADI"] = "ALI VELI KAYA" }, out var name, out var surname);
        Assert.Equal(("ALI VELI", "KAYA"), (name, surname));
    }

    [Fact]
    public async Task QueueStep_SortsFolderAndReadsHeader()
    {
        WriteFullHts("HTS_5321112233.xlsx");
        WriteHts("imei.xlsx", "Numara Kullanan IMEI Sorgusu");
        var reader = new ExcelReaderService();

        // "Select folder": the folder is sorted; only the communication file is ready to import.
        var org = await new FileOrganizationService(reader).OrganizeFolderAsync(_dir, new Progress<string>());
        var queued = Assert.Single(org.ReadyToImportFiles);
        Assert.Equal(Path.Combine(_dir, FileOrganizationService.SubFolderIletisim, "HTS_5321112233.xlsx"), queued);
        Assert.True(File.Exists(Path.Combine(_dir, FileOrganizationService.SubFolderImeiDiger, "imei.xlsx")));

        // Header pre-read, read as PopulateMetadataAndCheckOverlapsAsync reads it.
        var header = await reader.ExtractFileMetadataAsync(queued);
        Assert.Equal("5321112233", PhoneNumberHelper.NormalizePhoneNumber(header["sorgulanan_no"]));
        Assert.Equal("AHMET YILMAZ", header["abone_ad_soyad"]);
        Assert.True(ProjectDateHelper.TryParseDateTime(header["sorgu_bitis_tarihi"], out var end));
        Assert.Equal(new DateTime(2024, 1, 31, 23, 59, 59), end);

        Assert.Equal(new DateTime(2024, 1, 31, 23, 59, 59), end);
    }

    private sealed class SyncProgress(Action<ImportProgressReport> report) : IProgress<ImportProgressReport>
    {
        public void Report(ImportProgressReport value) => report(value);
    }
}
