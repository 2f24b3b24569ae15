using GartaTro.UI.Helpers;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services.Analysis;
using GartaTro.UI.Services.Excel;
using Xunit;

namespace GartaTro.UI.Tests;

/// <summary>
/// Co-location, one subscriber's route and network contact, called the way
/// CoLocationViewModel, GeoMapViewModel and NetworkContactViewModel call them, on rows stored as the
/// importer's mapper builds them.
/// </summary>
public sealed class LocationAnalysisTests : IDisposable
{
    private const string A = "5321112233", B = "5321112244", C = "5321112255", Project = "Soruşturma";
    private const string Kadikoy = "20252 - İSTANBUL KADIKÖY, CAFERAĞA MAH. MODA CAD. NO:5 (40.987654, 29.025432)";
    private const string KadikoyNear = "20260 - İSTANBUL KADIKÖY, OSMANAĞA MAH. SÖĞÜTLÜÇEŞME CAD. (40.989654, 29.025432)";
    private const string Cankaya = "20253 - ANKARA ÇANKAYA, KIZILAY MAH. ATATÜRK BULVARI (39.920000, 32.850000)";
    private static readonly DateTime Start = new(2024, 3, 1), End = new(2024, 3, 31);

    private readonly TestDb _db = new();

    public LocationAnalysisTests()
    {
        using var ctx = _db.Create();
        ctx.Projects.AddRange(new Project { Id = 1, ProjectName = Project, FileName = "a.xlsx" },
            new Project { Id = 2, ProjectName = Project, FileName = "b.xlsx" }, new Project { Id = 3, ProjectName = Project, FileName = "c.xlsx" });
        ctx.GsmCalls.AddRange(
            Call(1, "0532 111 22 33", "05.03.2024 14:10:00", Kadikoy), Call(2, "+90 532 111 22 44", "05.03.2024 14:14:00", Kadikoy),
            Call(3, C, "05.03.2024 14:50:00", Kadikoy),
            Call(1, A, "06.03.2024 10:00:00", Cankaya), Call(2, B, "06.03.2024 10:25:00", Cankaya),
            Call(1, A, "07.03.2024 09:00:00", Kadikoy), Call(2, B, "07.03.2024 09:03:00", KadikoyNear), Call(1, A, "07.03.2024 09:20:00", Kadikoy));
        ctx.SaveChanges();
    }

    public void Dispose() => _db.Dispose();

    private static CdrRecord Call(int file, string phone, string date, string baz, string other = "5559990000", string sure = "60") =>
        Stored(ExcelEntityMapper.MapToCdrRecord(new Dictionary<string, object>
            { ["NUMARA"] = phone, ["TİP"] = "GİDEN", ["DİĞER NUMARA"] = other, ["TARİH"] = date, ["SÜRE"] = sure, ["BAZ"] = baz }, "f.xlsx", file)!);

    // EnsureCreated makes every non-nullable string column NOT NULL, so cells the mapper leaves
    // null (name, IMEI, address…) are stored empty.
    private static T Stored<T>(T row)
    {
        foreach (var p in typeof(T).GetProperties().Where(p => p.PropertyType == typeof(string) && p.CanWrite && p.GetValue(row) == null))
            p.SetValue(row, string.Empty);
        return row;
    }

    private Task<List<CoLocationResult>> CoLocate(int minutes, int meters)
    {
        ICoLocationAnalysisService service = new CoLocationAnalysisService(_db.Factory);
        return service.AnalyzeCoLocationsAsync(new List<string> { A, B, C }, Start, End, minutes, meters, Project,
            new Dictionary<string, string> { [A] = "Ali Veli" }, new Progress<(int percent, string stage, string detail)>(_ => { }),
            DateHelper.ParseTimeSpan("00:00"), DateHelper.ParseTimeSpan("23:59"));
    }

    [Fact]
    public async Task CoLocation_SameBaseWithinTolerance_GivesOneResultWithBoth()
    {
        // 14:10/14:14 on one base match; C 36 min later, the 25-min Ankara pair and the two
        // different bases of 07.03 do not.
        var result = Assert.Single(await CoLocate(15, 0));
        Assert.Equal(new[] { A, B }, result.Participants.Select(p => p.Number).OrderBy(n => n));
        Assert.True(result.IsExactMatch);
        Assert.Equal(("İSTANBUL", "KADIKÖY"), (result.City, result.District));
    }

    [Fact]
    public async Task CoLocation_NearbyBase_CountsOnlyWithDistanceTolerance_AndKeepsItsDistance()
    {
        var results = await CoLocate(15, 500);
        Assert.Equal(2, results.Count);
        // Results come in time order: the 05.03 meeting before the 07.03 one.
        Assert.True(results[0].IsExactMatch);
        var near = Assert.Single(results, r => !r.IsExactMatch);
        Assert.InRange(near.DistanceMeters!.Value, 200, 250);
        Assert.Equal(new[] { A, B }, near.Participants.Select(p => p.Number).OrderBy(n => n));
    }

    [Fact]
    public async Task Route_OneSubscriber_StepsAndStayPointsInTimeOrder()
    {
        IGeoTrajectoryService geo = new GeoTrajectoryService(_db.Factory, new CoLocationAnalysisService(_db.Factory));
        var analysis = await geo.GetGeoAnalysisAsync(new List<string> { A }, Start, End, 60, 500, "Tümü", false, Project,
            new Dictionary<string, string> { [A] = "Ali Veli" }, new Progress<(int pct, string status, string detail)>(_ => { }),
            DateHelper.ParseTimeSpan("00:00"), DateHelper.ParseTimeSpan("23:59"));
        Assert.Equal(2, analysis.UniqueBases.Count);

        ISubscriberRouteAnalysisService routes = new SubscriberRouteAnalysisService(geo);
        var route = routes.BuildRouteAnalysis(A, "Ali Veli", analysis.TrajectoryPoints, Start, End, Project, true);
        Assert.Equal(4, route.TotalSignals);
        Assert.Equal(new[] { "İSTANBUL", "ANKARA", "İSTANBUL" }, route.Steps.Select(s => s.City));
        Assert.Equal(new DateTime(2024, 3, 7, 9, 20, 0), route.Steps[2].EndTime);
        // GeoMapViewModel's step filter: STAY keeps stay points, MOVE the rest after the start.
        Assert.Equal(new[] { 3 }, route.Steps.Where(s => s.IsStayPoint).Select(s => s.StepNumber));
        Assert.Equal(new[] { 2 }, route.Steps.Where(s => !s.IsStayPoint && !s.IsStartPoint).Select(s => s.StepNumber));

        Assert.Equal(4, routes.BuildRouteAnalysis(A, "Ali Veli", analysis.TrajectoryPoints, Start, End, Project, false).Steps.Count);
    }

    [Fact]
    public async Task GeoAnalysis_CommunicationFilter_TakesTheKeysGeoMapViewModelSends()
    {
        using (var ctx = _db.Create())
        {
            ctx.InternetGprs.Add(Stored(ExcelEntityMapper.MapToInternetGprsRecord(new Dictionary<string, object>
                { ["NUMARA"] = A, ["TİP"] = "GPRS", ["TARİH"] = "08.03.2024 12:00:00", ["BAZ"] = KadikoyNear }, "a.xlsx", 1)!));
            ctx.SaveChanges();
        }
        IGeoTrajectoryService geo = new GeoTrajectoryService(_db.Factory, new CoLocationAnalysisService(_db.Factory));
        async Task<string[]> Bases(string key) => (await geo.GetGeoAnalysisAsync(new List<string> { A }, Start, End, 60, 500, key, false,
            Project, null, null, null, null)).UniqueBases.Select(b => b.BaseNumber).OrderBy(b => b, StringComparer.Ordinal).ToArray();

        // "Sadece GSM Çağrıları" → "SesliAramalar", "Sadece Mobil İnternet (GPRS)" → "InternetGprs".
        Assert.Equal(new[] { Kadikoy, Cankaya }, await Bases("SesliAramalar"));
        Assert.Equal(new[] { KadikoyNear }, await Bases("InternetGprs"));
        Assert.Equal(3, (await Bases("Tümü")).Length);
    }

    [Fact]
    public async Task NetworkContact_CountsCallsAndMessagesBetweenListedNumbers()
    {
        using (var ctx = _db.Create())
        {
            ctx.GsmCalls.AddRange(Call(1, A, "05.03.2024 16:00:00", Kadikoy, other: B),
                Call(1, A, "05.03.2024 17:00:00", Kadikoy, other: "+90 532 111 22 44", sure: "120"),
                Call(1, A, "05.03.2024 18:00:00", Kadikoy, other: "5320000000"));
            ctx.Messages.Add(Stored(ExcelEntityMapper.MapToMessageRecord(new Dictionary<string, object>
                { ["NUMARA"] = B, ["TİP"] = "GİDEN", ["DİĞER NUMARA"] = "0532 111 22 55", ["TARİH"] = "05.03.2024 15:00:00" }, "b.xlsx", 2)!));
            ctx.SaveChanges();
        }
        INetworkContactAnalysisService service = new NetworkContactAnalysisService(_db.Factory);

        var results = await service.AnalyzeNetworkContactsAsync(new List<string> { A, B, C },
            new Progress<(int Progress, string Stage, string Detail)>(_ => { }));
        Assert.Equal(2, results.Count);
        var calls = Assert.Single(results, r => r.CallerNumber == A);
        Assert.Equal((B, 2, 2, 0, 180), (calls.ReceiverNumber, calls.CallCount, calls.GsmCount, calls.SmsCount, calls.TotalDurationSeconds));
        var sms = Assert.Single(results, r => r.CallerNumber == B);
        Assert.Equal((C, 1, 0, 1), (sms.ReceiverNumber, sms.CallCount, sms.GsmCount, sms.SmsCount));

        // ContactAnalysisViewModel's form: project, dates and hours narrow the records.
        var late = Assert.Single(await service.AnalyzeNetworkContactsAsync(new List<string> { A, B, C }, null, Project,
            new DateTime(2024, 3, 5), new DateTime(2024, 3, 5), "16:30", "23:59"));
        Assert.Equal((A, 1, "05.03.2024 17:00:00"), (late.CallerNumber, late.CallCount, late.LastContactDate));
        // Hours from 17:30 to 16:30 span midnight and leave out only the 17:00 call.
        var wrapped = await service.AnalyzeNetworkContactsAsync(new List<string> { A, B, C }, null, Project,
            new DateTime(2024, 3, 5), new DateTime(2024, 3, 5), "17:30", "16:30");
        Assert.Equal("05.03.2024 16:00:00", Assert.Single(wrapped, r => r.CallerNumber == A).LastContactDate);
    }
}
