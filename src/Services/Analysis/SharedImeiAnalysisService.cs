using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using ETC = App.Strings.StringTable;

namespace GartaTro.UI.Services.Analysis;

public partial class SharedImeiAnalysisService : ISharedImeiAnalysisService
{
    private IDbContextFactory<HtsDbContext> dbContextFactory;
    private readonly IImeiTacLookupService tacLookup;

    public SharedImeiAnalysisService(
        IDbContextFactory<HtsDbContext> contextFactory,
        IImeiTacLookupService? tacLookupService = null)
    {
        dbContextFactory = contextFactory;
        // If no lookup service is injected, a default ImeiTacLookupService is created so the TAC
        // lookup always has an instance.
        tacLookup = tacLookupService ?? new ImeiTacLookupService();
    }

    public Task<List<SharedImeiResult>> AnalyzeSharedImeisAsync(string? projectName = null)
    {
        return AnalyzeSharedImeisAsync(projectName, null);
    }

    public Task<List<SharedImeiResult>> AnalyzeSharedImeisAsync(
        string? projectName,
        IProgress<(int Progress, string Message, string DetailedDescription)>? progress)
    {
        return AnalyzeSharedImei(projectName, progress);
    }

    /// <summary>
    /// Builds one result row from an IMEI's merged (normalized number, usage count) rows. The
    /// IMEI is inter-subscriber when two or more of its numbers are subscribers of the project.
    /// </summary>
    private SharedImeiResult BuildResult(
        IGrouping<string, (string? IMEI, string PhoneNumber, int UsageCount)> g,
        Dictionary<string, string> phoneNameMap,
        HashSet<string> normalizedSubscriberPhones)
    {
        var rawPhones = g.Select(x => x.PhoneNumber).Distinct().ToList();
        // Counts normalized numbers that appear in the project's subscriber set, so numbers
        // seen only in records do not count.
        var distinctPhoneCount = rawPhones
            .Select(NormalizePhoneNumber)
            .Where(p => !string.IsNullOrEmpty(p) && normalizedSubscriberPhones.Contains(p))
            .Distinct()
            .Count();
        // Two or more matching numbers mark the IMEI as inter-subscriber, which decides Scope
        // and the first sort key.
        var isInterSubscriber = distinctPhoneCount >= 2;
        var deviceInfo = tacLookup.Lookup(g.Key);
        return new SharedImeiResult
        {
            IMEI = g.Key,
            DistinctNumberCount = rawPhones.Count,
            TotalUsageCount = g.Sum(x => x.UsageCount),
            RawPhoneNumbers = rawPhones,
            IsInterSubscriber = isInterSubscriber,
            TargetSubscriberCount = distinctPhoneCount,
            Scope = isInterSubscriber ? ETC.ndl() : ETC.nho(),
            Manufacturer = deviceInfo.Manufacturer,
            ModelName = deviceInfo.ModelName,
            DeviceDescription = deviceInfo.FullDescription,
            DeviceCategoryDisplay = deviceInfo.CategoryDisplay,
            IsFeaturePhone = deviceInfo.Category == DeviceCategory.FeaturePhone,
            AssociatedNumbers = g.Select(x =>
            {
                // Numbers with no owner row get a fixed placeholder label instead of an empty
                // name.
                if (!phoneNameMap.TryGetValue(x.PhoneNumber, out var owner))
                    owner = ETC.nhi();

                return $"{owner}{ETC.CachedString682()}{x.PhoneNumber}{ETC.ocu()}{x.UsageCount:N0}{ETC.GetStringSlot3093()}";
            }).ToList()
        };
    }

    public Task<List<ImeiTimelineEntry>> GetImeiTimelineAsync(string imei, string? projectName = null)
    {
        // The convenience overloads default to at most 100 entries.
        return GetImeiTimelineAsync(imei, projectName, null, 100);
    }

    public Task<List<ImeiTimelineEntry>> GetImeiTimelineAsync(string imei, string? projectName, int maxRecordsPerUser)
    {
        return GetImeiTimelineAsync(imei, projectName, null, maxRecordsPerUser);
    }

    public Task<List<ImeiTimelineEntry>> GetImeiTimelineAsync(
        string imei,
        string? projectName,
        IProgress<(int Progress, string Message, string DetailedDescription)>? progress)
    {
        return GetImeiTimelineAsync(imei, projectName, progress, 100);
    }

    public Task<List<ImeiTimelineEntry>> GetImeiTimelineAsync(
        string imei,
        string? projectName,
        IProgress<(int Progress, string Message, string DetailedDescription)>? progress,
        int maxRecordsPerUser)
    {
        // The limit applies per number using the IMEI; zero or less returns every entry.
        return GetChronologicalImeiUsageAsync(imei, maxRecordsPerUser, projectName, progress);
    }

    /// <summary>
    /// Batch-load timelines for multiple IMEIs in chunked queries on one context.
    /// Eliminates the N+1 problem of calling GetImeiTimelineAsync per IMEI.
    /// </summary>
    public Task<Dictionary<string, List<ImeiTimelineEntry>>> GetImeiTimelinesBatchAsync(
        IEnumerable<string> imeis,
        string? projectName = null,
        int maxRecordsPerUser = 100)
    {
        return AnalyzeSharedImeisAsync(imeis.ToList(), projectName, maxRecordsPerUser);
    }

    /// <summary>
    /// Used as the final in-memory check in AnalyzeSharedImei, after the database query has
    /// already narrowed rows to 12 to 18 character IMEIs.
    /// </summary>
    public static bool IsValidImei(string? imei) =>
        GartaTro.UI.Helpers.ImeiValidationHelper.IsValidPhysicalImei(imei);

    private static string NormalizePhoneNumber(string raw) =>
        GartaTro.UI.Helpers.PhoneNumberHelper.NormalizePhoneNumber(raw);
}
