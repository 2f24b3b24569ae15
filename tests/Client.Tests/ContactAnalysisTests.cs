using App.Strings;
using GartaTro.UI.Models;
using GartaTro.UI.Services;
using GartaTro.UI.Services.ContactAnalysis;
using GartaTro.UI.Services.Excel;
using GartaTro.UI.Services.Graph;
using Xunit;

namespace GartaTro.UI.Tests;

/// <summary>
/// Subscriber query contacts and mutual contact on rows stored the way the importer stores them
/// (ExcelEntityMapper rows, a dosya_bilgileri row per file with its normalised queried number).
/// Service calls follow SubscriberQueryViewModel and ContactAnalysisViewModel.
/// </summary>
public class ContactAnalysisTests
{
    private const string Proje = "Soruşturma 1";
    private const string Ali = "5321110000", Ayse = "5322220000", Veli = "5323330000", Deniz = "5324440000";
    private static readonly DateTime T0 = new(2024, 3, 1, 10, 0, 0);

    private static Dictionary<string, object> Row(params (string Key, object Value)[] cells)
        => cells.ToDictionary(c => c.Key, c => c.Value);

    private static int AddFile(HtsDbContext db, string project, string file, string queried)
    {
        var p = new Project { ProjectName = project, FileName = file, FilePath = "/veri/" + file, QueriedNumber = queried, BaseFileType = "Baz" };
        db.Projects.Add(p);
        db.SaveChanges();
        return p.Id;
    }

    private static void Call(HtsDbContext db, int file, string own, string other, DateTime at, string type,
        int seconds = 60, string? otherName = null, string baz = "12345 - İSTANBUL KADIKÖY CAFERAĞA MAH.")
        => db.GsmCalls.Add(ExcelEntityMapper.MapToCdrRecord(Row(("NUMARA", "0" + own), ("TİP", type), ("DİĞER NUMARA", "+90" + other),
            ("TARİH", at), ("SÜRE", (double)seconds), ("DİĞER İSİM SOYİSİM", otherName ?? ""), ("IMEI", "356789012345678"), ("BAZ", baz)),
            db.Projects.Find(file)!.FileName!, file)!);

    /// <summary>Ali and Ayşe each have a file; Ali calls Veli 3× (+1 SMS), Deniz once and Ayşe twice; Ayşe calls Veli once.</summary>
    private static (int A, int B) Seed(HtsDbContext db)
    {
        int a = AddFile(db, Proje, "ali.xlsx", Ali), b = AddFile(db, Proje, "ayse.xlsx", Ayse), other = AddFile(db, "Başka", "x.xlsx", Deniz);
        foreach (var (file, no, ad, soyad, tc) in new[] { (a, Ali, "Ali", "Yılmaz", "11111111111"), (a, "5321110009", "Ali", "Yılmaz", "11111111111"),
                     (b, Ayse, "Ayşe", "Demir", "22222222222"), (other, Deniz, "Deniz", "Ak", "33333333333") })
            db.Subscribers.Add(ExcelEntityMapper.MapToSubscriber(Row(("NUMARA", "0" + no), ("AD", ad), ("SOYAD", soyad), ("TC KİMLİK NO", tc), ("İL", "İSTANBUL")), "abone.xlsx", file)!);
        for (int i = 0; i < 3; i++) Call(db, a, Ali, Veli, T0.AddDays(i), StringTable.loh(), otherName: "Veli Kaya");
        Call(db, a, Ali, Deniz, T0.AddDays(3), StringTable.loh(), 30, baz: "77777 - ANKARA ÇANKAYA KIZILAY MAH.");
        Call(db, a, Ali, Ayse, T0.AddHours(1), StringTable.loh());
        Call(db, a, Ali, Ayse, T0.AddHours(2), StringTable.lob());
        Call(db, b, Ayse, Ali, T0.AddHours(1).AddSeconds(2), StringTable.lob());
        Call(db, b, Ayse, Ali, T0.AddHours(2), StringTable.loh());
        Call(db, b, Ayse, Veli, T0.AddDays(5), StringTable.loh(), baz: "12345 - İSTANBUL KADIKÖY CAFERAĞA MAH.");
        db.Messages.Add(ExcelEntityMapper.MapToMessageRecord(Row(("NUMARA", "0" + Ali), ("TİP", StringTable.loh()), ("DİĞER NUMARA", Veli), ("TARİH", T0.AddDays(4))), "ali.xlsx", a)!);
        db.SaveChanges();
        return (a, b);
    }

    [Fact]
    public async Task PhoneSearch_GivesTheContactsRankedByCount()
    {
        using var t = new TestDb();
        using var db = t.Create();
        Seed(db);

        // SubscriberQueryViewModel LoadTabContactsAsync (no date filter), with the number as typed.
        var contacts = await new ContactAnalysisService(db).GetContactsForNumberAsync("0532 111 00 00", null, Proje, null, null, null, null);
        Assert.Equal(new[] { Veli, Ayse, Deniz }, contacts.Select(c => c.TargetPhoneNumber));
        Assert.Equal(new[] { 4, 2, 1 }, contacts.Select(c => c.TotalInteractions));
        Assert.Equal("Veli Kaya", contacts[0].TargetFullName);
    }

    [Fact]
    public async Task MutualContact_MatchesTheCallsOnBothSides()
    {
        using var t = new TestDb();
        using var db = t.Create();
        var (a, b) = Seed(db);
        for (int i = 0; i < 51; i++)
        {
            Call(db, a, Ali, Ayse, T0.AddDays(10 + i), StringTable.loh(), 90);
            Call(db, b, Ayse, Ali, T0.AddDays(10 + i).AddSeconds(1), StringTable.lob(), 92);
        }
        db.SaveChanges();
        var matcher = new ContactRecordMatcherService();
        var service = new MutualContactAnalysisService(db, new ContactRecordQueryService(db, matcher), matcher, new SubscriberLookupService(db));

        // Picking subscriber 1 fills the second list, then AnalyzeContactsAsync runs (date filter off).
        var contactList = await service.GetContactNumbersForSubscriberAsync(Ali, Proje, false);
        Assert.Contains(contactList, c => SubscriberLookupService.NormalizePhoneNumber(c.PhoneNumber) == Ayse);
        var result = await service.GetMutualContactsAsync(Ali, Ayse, Proje, null, null, null, null,
            new Progress<(int Percentage, string Message, string Detail)>(_ => { }));

        Assert.Equal(("Ali", "Ayşe"), (result.Subscriber1!.Name, result.Subscriber2!.Name));
        Assert.Equal(53, result.MatchedRecords.Count);
        Assert.All(result.MatchedRecords, m => Assert.True(m.HasBothDirections));
        Assert.Equal(52, result.MatchedRecords.Count(m => !ContactRecordMatcherService.IsIncomingCallType(m.Record1!.Type)));
        Assert.Equal(TimeSpan.FromSeconds(2 * 60 + 51 * 90), result.TotalDuration);
    }

    [Fact]
    public async Task Contacts_CountACallSeenInTwoFilesOnce_AndKeepToTheDateWindow()
    {
        using var t = new TestDb();
        using var db = t.Create();
        var (a, _) = Seed(db);
        // The same period imported again as a second file, and one call 2 s off: the same events.
        int again = AddFile(db, Proje, "ali-2.xlsx", Ali);
        for (int i = 0; i < 3; i++) Call(db, again, Ali, Veli, T0.AddDays(i).AddSeconds(i == 0 ? 2 : 0), StringTable.loh(), otherName: "Veli Kaya");
        db.SaveChanges();
        var service = new ContactAnalysisService(db);

        var all = await service.GetContactsForNumberAsync(Ali, null, Proje, null, null, null, null);
        Assert.Equal(3, all.Single(c => c.TargetPhoneNumber == Veli).TotalCallCount);

        // The stored "dd.MM.yyyy" text is read with the culture the app runs under.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
        var day2 = await service.GetContactsForNumberAsync(Ali, null, Proje, T0.Date.AddDays(1), T0.Date.AddDays(2), null, null);
        Assert.Equal(new[] { (Veli, 2) }, day2.Select(c => (c.TargetPhoneNumber, c.TotalInteractions)));
        // Hours from 22:00 to 10:30 span midnight: the 10:00 calls stay, Ayşe's 11:00 and 12:00 go.
        var night = await service.GetContactsForNumberAsync(Ali, null, Proje, null, null, new TimeSpan(22, 0, 0), new TimeSpan(10, 30, 0));
        Assert.Equal(new[] { Veli, Deniz }, night.Select(c => c.TargetPhoneNumber));
    }

    [Fact]
    public async Task ContactAnalysis_GivesTheSeedsCounterparts_WithCommaDurations_InAWindowPastMidnight()
    {
        using var t = new TestDb();
        using var db = t.Create();
        Seed(db);
        db.GsmCalls.Single(c => c.FileName == "ayse.xlsx" && c.OtherNumber.EndsWith(Veli)).Duration = "45,5";
        db.SaveChanges();
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");

        // Veli has no file of his own: he is the other side of every row.
        var result = await new ContactAnalysisService(db).PerformContactAnalysisAsync(Proje, null, null, null,
            new TimeSpan(22, 0, 0), new TimeSpan(10, 30, 0), new[] { Veli });

        var contacts = result[Veli];
        Assert.Equal(new[] { Ali, Ayse }, contacts.Select(c => c.TargetPhoneNumber).Order());
        Assert.Equal(45, contacts.Single(c => c.TargetPhoneNumber == Ayse).TotalDurationSeconds);
    }

    [Fact]
    public async Task MutualContact_LeavesCallsApartInTimeOrDurationUnpaired()
    {
        using var t = new TestDb();
        using var db = t.Create();
        int a = AddFile(db, Proje, "ali.xlsx", Ali), b = AddFile(db, Proje, "ayse.xlsx", Ayse);
        Call(db, a, Ali, Ayse, T0, StringTable.loh());
        Call(db, b, Ayse, Ali, T0.AddSeconds(10), StringTable.lob());
        Call(db, a, Ali, Ayse, T0.AddDays(1), StringTable.loh(), 60);
        Call(db, b, Ayse, Ali, T0.AddDays(1), StringTable.lob(), 70);
        db.SaveChanges();
        var matcher = new ContactRecordMatcherService();
        var service = new MutualContactAnalysisService(db, new ContactRecordQueryService(db, matcher), matcher, new SubscriberLookupService(db));

        var result = await service.GetMutualContactsAsync(Ali, Ayse, Proje);

        Assert.Equal(4, result.MatchedRecords.Count);
        Assert.All(result.MatchedRecords, m => Assert.True(m.IsOneWay));
        // Hours past midnight up to 10:00:05 keep the three 10:00:00 calls and leave out 10:00:10.
        Assert.Equal(3, (await service.GetMutualContactsAsync(Ali, Ayse, Proje, null, null, "22:00", "10:00:05")).MatchedRecords.Count);
    }
}
