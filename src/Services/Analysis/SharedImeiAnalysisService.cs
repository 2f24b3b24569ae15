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

    public async Task<List<SharedImeiResult>> AnalyzeSharedImeisAsync(
        string? projectName,
        IProgress<(int percent, string currentFile, string status)>? progress)
    {
        Debug.WriteLine("[SHARED IMEI] Analysis started");
        
        await using var context = await dbContextFactory.CreateDbContextAsync();
        var projectNumbers = await ImeiAnalysisService.ResolveProjectNumbersAsync(context, projectName);
        // An unresolved project ends the analysis early with a final 100% progress report.
        if (projectNumbers.Count == 0)
        {
            progress?.Report((100, "No project", "No rows"));
            return new List<SharedImeiResult>();
        }

        progress?.Report((10, "IMEI group query", "database"));

        var usageByPairRows = await context.Set<ImeiAnalysisUsagePairEntity>()
            .AsNoTracking()
            .Where(x => x.IMEI != null
                && x.IMEI.Length == 15
                && x.PhoneNumber != null
                && x.PhoneNumber != "")
            .Select(x => new { x.IMEI, x.PhoneNumber, x.UsageCount })
            .ToListAsync();
        // The helper runs in memory on the fetched rows, so only rows that passed the SQL length
        // and non-empty phone filters reach it.
        var usageByPair = usageByPairRows
            .Where(a => IsValidImei(a.IMEI))
            .Select(a => (a.IMEI, a.PhoneNumber, a.UsageCount))
            .ToList();

        Debug.WriteLine($"[SHARED IMEI] Usage pair query returned {usageByPair.Count} rows");

        // Rows whose numbers normalize to the same value merge here into one entry per IMEI and
        // number. The entry keeps the first raw spelling and sums the usage counts, so two formats
        // of one line count as one number.
        var eligible = usageByPair
            .GroupBy(x => new { x.IMEI, NormPhone = NormalizePhoneNumber(x.PhoneNumber) })
            .Where(g => !string.IsNullOrEmpty(g.Key.NormPhone))
            .Select(g => (IMEI: g.Key.IMEI, PhoneNumber: g.First().PhoneNumber, UsageCount: g.Sum(x => x.UsageCount)))
            .ToList();

        var byImei = eligible.GroupBy(x => x.IMEI).ToList();
        Debug.WriteLine($"[SHARED IMEI] Eligible distinct IMEIs: {byImei.Count}");

        // An IMEI counts as shared only when more than one distinct normalized number used it. A
        // single number with several spellings was already merged and does not qualify.
        var imeiGroups = byImei.Where(g => g.Select(x => NormalizePhoneNumber(x.PhoneNumber)).Distinct().Count() > 1).ToList();

        var imeiList = imeiGroups.Select(g => g.Key).ToList();
        Debug.WriteLine($"[SHARED IMEI] After distinct-number filter: {imeiList.Count} shared IMEIs");

        progress?.Report((25, "Subscriber lookup", $"{imeiList.Count} shared IMEI"));

        // Raw spellings are kept here because phoneNameMap and AssociatedNumbers look numbers up
        // by their raw form.
        var phones = imeiGroups
            .SelectMany(g => g.Select(x => x.PhoneNumber))
            .Distinct()
            .ToList();

        // Normalized phone numbers counted as subscribers sharing an IMEI
        var normalizedSubscriberPhones = phones
            .Where(n => !string.IsNullOrEmpty(n))
            .Select(n => NormalizePhoneNumber(n))
            .ToHashSet();

        Debug.WriteLine($"[SHARED IMEI] Subscriber lookup: {normalizedSubscriberPhones.Count} exact phones for {imeiList.Count} shared IMEI");

        // Build per-IMEI phone_number -> owner name map from pair-level batch metadata.
        var ownerByImeiPair = await context.Set<ImeiPairBatchPartyMetaEntity>()
            .AsNoTracking()
            .Where(x => (x.OwnerName != null || x.UserName != null)
                && x.PhoneNumber != null
                && x.PhoneNumber != "")
            .ToListAsync();

        // Preload per-IMEI pair meta: key = "IMEI|phone", value = pair context
        var pairMetaByImeiPair = await context.Set<ImeiPairBatchPairMetaEntity>()
            .AsNoTracking()
            .Where(x => x.OtherPhoneNumber != null && x.OtherPhoneNumber != "")
            .ToListAsync();

        Debug.WriteLine($"[SHARED IMEI] Preloaded {ownerByImeiPair.Count} owner/operator phone records, {pairMetaByImeiPair.Count} pair meta records");

        // Collect owner names for all phone numbers of the shared IMEIs
        var phoneNameMap = new Dictionary<string, string>();
        // Each raw phone is matched against owner rows from every IMEI, not only its own. The
        // first row whose normalized number matches wins.
        foreach (var phone in phones)
        {
            var normalized = NormalizePhoneNumber(phone);
            if (string.IsNullOrEmpty(normalized)) continue;
            var match = ownerByImeiPair.FirstOrDefault(x =>
                NormalizePhoneNumber(x.PhoneNumber) == normalized);
            if (match != null)
            {
                // Owner name takes priority, then user name, then an empty string. TryAdd keeps
                // the first value if two raw spellings repeat.
                phoneNameMap.TryAdd(phone, match.OwnerName ?? match.UserName ?? "");
            }
        }

        var datesByPhone = new Dictionary<string, (string? FirstDate, string? LastDate)>();

        // Widens the stored date range for a phone. The earliest first date and the latest last
        // date win. Empty incoming values never overwrite a stored one.
        void RecordPhoneDates(string phone, string? firstDate, string? lastDate)
        {
            if (string.IsNullOrEmpty(phone))
                return;

            if (!datesByPhone.TryGetValue(phone, out var range))
            {
                // The first sighting is stored as given, nulls included, and later calls can fill
                // the gaps.
                datesByPhone[phone] = (firstDate, lastDate);
                return;
            }

            var first = range.FirstDate;
            var last = range.LastDate;

            if (!string.IsNullOrEmpty(firstDate))
            {
                if (string.IsNullOrEmpty(first))
                    first = firstDate;
                else if (ProjectDateHelper.TryParseDateTime(firstDate, out var d1) &&
                    ProjectDateHelper.TryParseDateTime(first, out var d2))
                    first = d1 < d2 ? firstDate : first;
                else if (string.Compare(firstDate, first, StringComparison.Ordinal) < 0)
                    first = firstDate;
            }

            if (!string.IsNullOrEmpty(lastDate))
            {
                if (string.IsNullOrEmpty(last))
                    last = lastDate;
                else if (ProjectDateHelper.TryParseDateTime(lastDate, out var d1) &&
                    ProjectDateHelper.TryParseDateTime(last, out var d2))
                    last = d1 > d2 ? lastDate : last;
                else if (string.Compare(lastDate, last, StringComparison.Ordinal) > 0)
                    last = lastDate;
            }

            datesByPhone[phone] = (first, last);
        }

        // Collect pair context from all phones in each IMEI
        foreach (var g in imeiGroups)
        {
            var imei = g.Key;
            var normalizedPhones = g.Select(x => NormalizePhoneNumber(x.PhoneNumber)).Distinct().ToList();

            foreach (var phone in normalizedPhones)
            {
                if (string.IsNullOrEmpty(phone)) continue;

                // Only the first pair-meta row for this IMEI and normalized phone feeds the range,
                // so each phone gets at most one update per IMEI.
                var pairMatch = pairMetaByImeiPair.FirstOrDefault(x =>
                    x.IMEI == imei
                    && NormalizePhoneNumber(x.OtherPhoneNumber) == phone);
                if (pairMatch != null)
                {
                    RecordPhoneDates(phone, pairMatch.FirstFoundDate, pairMatch.LastFoundDate);
                }
            }
        }

        Debug.WriteLine($"[SHARED IMEI] Date ranges collected for {datesByPhone.Count} phones");

        var results = imeiGroups.Select(g =>
        {
            var rawPhones = g.Select(x => x.PhoneNumber).Distinct().ToList();
            // Counts normalized numbers that appear in the subscriber set. Because every phone of
            // a shared IMEI was added to that set, this normally equals the number of distinct
            // numbers.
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
        }).ToList();

        // Inter-subscriber IMEIs come first, then those used by more numbers, then those with
        // higher total usage.
        return results
            .OrderByDescending(r => r.IsInterSubscriber)
            .ThenByDescending(r => r.DistinctNumberCount)
            .ThenByDescending(r => r.TotalUsageCount)
            .ToList();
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
        IProgress<(int percent, string currentFile, string status)>? progress)
    {
        return GetImeiTimelineAsync(imei, projectName, progress, 100);
    }

    public async Task<List<ImeiTimelineEntry>> GetImeiTimelineAsync(
        string imei,
        string? projectName,
        IProgress<(int percent, string currentFile, string status)>? progress,
        int maxRecordsPerUser)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync();
        var projectNumbers = await ImeiAnalysisService.ResolveProjectNumbersAsync(context, projectName);
        if (projectNumbers.Count == 0)
            return new List<ImeiTimelineEntry>();

        progress?.Report((10, "IMEI timeline query", "database"));

        var usageRows = await context.Set<ImeiAnalysisUsageEntity>()
            .AsNoTracking()
            .Where(x => x.IMEI == imei)
            .ToListAsync();
        var usageList = usageRows
            .Select(a => (a.PhoneNumber, a.FirstUsage, a.LastUsage))
            .ToList();

        Debug.WriteLine($"[SHARED IMEI TIMELINE] usage rows={usageList.Count}");

        var subscribers = await SubscriberSuffixLookup.GetSubscribersForProjectsAsync(context, projectNumbers);
        var normalizedSearchedPhones = usageList
            .Where(a => !string.IsNullOrEmpty(a.PhoneNumber))
            .Select(a => NormalizePhoneNumber(a.PhoneNumber))
            .Where(p => !string.IsNullOrEmpty(p))
            .Distinct()
            .ToHashSet();
        var suffix10Set = usageList
            .Where(a => !string.IsNullOrEmpty(a.PhoneNumber))
            .Select(a => GetTimelineSuffix10(a.PhoneNumber))
            .Where(s => s.Length >= 10)
            .Distinct()
            .ToHashSet();

        Debug.WriteLine($"[SHARED IMEI TIMELINE] Subscriber lookup: {normalizedSearchedPhones.Count} exact, {suffix10Set.Count} suffix for {usageList.Count} usage rows");

        // Timeline needs paired contacts and device meta; query only rows needed
        // for this usage set's file_ids instead of loading project-wide tables.
        var usageFileIds = usageList.Select(a => a.FirstUsage).Distinct().ToList();

        var deviceBatchResult = await context.Set<ImeiPairBatchDeviceMetaEntity>()
            .AsNoTracking()
            .Where(x => x.ImeiAnalysisResultId.HasValue
                && usageFileIds.Contains((int)x.ImeiAnalysisResultId.Value)
                && (x.DeviceManufacturer != null || x.DeviceModel != null))
            .ToListAsync();
        // Keeps only the first device row per result id. A null id falls under key 0.
        var deviceByTab = deviceBatchResult.GroupBy(x => x.ImeiAnalysisResultId ?? 0)
            .ToDictionary(g => g.Key, g => g.First());

        var pairMetaResult = await context.Set<ImeiPairBatchPairMetaEntity>()
            .AsNoTracking()
            .Where(x => x.ImeiAnalysisResultId.HasValue
                && usageFileIds.Contains((int)x.ImeiAnalysisResultId.Value)
                && (x.IMEI == imei || x.MeIMEI == imei))
            .ToListAsync();

        // Same id filter as deviceBatchResult but without the manufacturer or model condition, so
        // rows with only a device name are also available.
        var deviceBatchAllResult = await context.Set<ImeiPairBatchDeviceMetaEntity>()
            .AsNoTracking()
            .Where(x => x.ImeiAnalysisResultId.HasValue
                && usageFileIds.Contains((int)x.ImeiAnalysisResultId.Value))
            .ToListAsync();

        // Preload all per-IMEI pair meta from pair_batch, keyed by "MeIMEI|phone"
        var pairMetaByMeIMEI = pairMetaResult
            .Where(x => x.IMEI != null && (x.MeIMEI == imei || x.IMEI == imei)
                && x.OtherPhoneNumber != null && x.OtherPhoneNumber != "")
            .GroupBy(x => new {
                MeIMEI = (x.MeIMEI != null && x.MeIMEI != "") ? x.MeIMEI! : x.IMEI!,
                Phone = NormalizePhoneNumber(x.OtherPhoneNumber)
            })
            .ToDictionary(g => $"{g.Key.MeIMEI}|{g.Key.Phone}", g => g.First());

        // Preload device meta for all project file IDs
        var deviceBatchAllByTab = deviceBatchAllResult.GroupBy(x => x.ImeiAnalysisResultId ?? 0)
            .ToDictionary(g => g.Key, g => g.First());

        Debug.WriteLine($"[SHARED IMEI TIMELINE] Preloaded {pairMetaByMeIMEI.Count} per-IMEI pair meta, {deviceByTab.Count} device meta");

        var results = new List<ImeiTimelineEntry>();
        foreach (var u in usageList)
        {
            if (string.IsNullOrEmpty(u.PhoneNumber))
                continue;

            // Try exact match first, then suffix-only
            var subInfo = LookupSubscriber(u.PhoneNumber, subscribers);
            if (subInfo == null)
            {
                var normPhone = NormalizePhoneNumber(u.PhoneNumber);
                var suffix = GetTimelineSuffix10(u.PhoneNumber);
                // Candidates must differ from the searched number in normalized form, have at
                // least 10 normalized characters, and share the same last ten digits. Other-party
                // matches are tried before return matches.
                var otherCandidates = subscribers
                    .Where(s => !string.IsNullOrEmpty(s.OtherSubscriberPhone)
                        && !string.Equals(NormalizePhoneNumber(s.OtherSubscriberPhone), normPhone, StringComparison.Ordinal)
                        && NormalizePhoneNumber(s.OtherSubscriberPhone).Length >= 10
                        && string.Equals(GetTimelineSuffix10(s.OtherSubscriberPhone), suffix, StringComparison.Ordinal))
                    .ToList();
                var returnCandidates = subscribers
                    .Where(s => !string.IsNullOrEmpty(s.ReturnMsisdn)
                        && !string.Equals(NormalizePhoneNumber(s.ReturnMsisdn), normPhone, StringComparison.Ordinal)
                        && NormalizePhoneNumber(s.ReturnMsisdn).Length >= 10
                        && string.Equals(GetTimelineSuffix10(s.ReturnMsisdn), suffix, StringComparison.Ordinal))
                    .ToList();
                var candidates = otherCandidates.Concat(returnCandidates).ToList();
                if (candidates.Count > 0)
                {
                    // Only the first candidate is used, so the order of subscribers decides which
                    // name is shown.
                    subInfo = (candidates[0].TargetSubscriberName, candidates[0].TargetTip, candidates[0].ProjectNumber,
                        candidates[0].LineName, candidates[0].LineOwner, candidates[0].LineType);
                }
            }

            if (subInfo == null)
            {
                Debug.WriteLine($"[SHARED IMEI TIMELINE] No subscriber match for {u.PhoneNumber} IMEI {imei}");
            }

            // Find pair meta: try to find any record matching this phone for this IMEI
            var matchKey = pairMetaByMeIMEI.Keys.FirstOrDefault(k =>
                k.EndsWith($"|{NormalizePhoneNumber(u.PhoneNumber)}"));
            // A missing key is looked up as "", which finds nothing and leaves pairContext null.
            pairMetaByMeIMEI.TryGetValue(matchKey ?? "", out var pairContext);
            deviceByTab.TryGetValue(u.FirstUsage ?? 0, out var singleDevice);
            // Device fields from the unfiltered table take priority. singleDevice only fills
            // fields that are null there.
            deviceBatchAllByTab.TryGetValue(u.FirstUsage ?? 0, out var deviceContext);

            var summary = ImeiTimelineSummaryResolver.Summarize(
                subInfo?.OwnerName,
                subInfo?.OperatorName,
                null,
                subInfo?.LineName,
                subInfo?.LineOwner,
                deviceContext);

            results.Add(new ImeiTimelineEntry
            {
                ProjectNumber = subInfo?.ProjectNumber ?? "",
                PhoneNumber = u.PhoneNumber,
                OwnerName = subInfo?.OwnerName,
                OperatorName = subInfo?.OperatorName,
                LineName = summary.LineName ?? subInfo?.LineName ?? summary.LineOwner ?? subInfo?.LineOwner,
                LineType = summary.LineType ?? subInfo?.LineType,
                IsLineInfoFilled = summary.IsLineInfoFilled,
                UsageDate = u.FirstUsage?.ToString() ?? "",
                DeviceName = deviceContext?.DeviceName ?? singleDevice?.DeviceName,
                DeviceManufacturer = deviceContext?.DeviceManufacturer ?? singleDevice?.DeviceManufacturer,
                DeviceModel = deviceContext?.DeviceModel ?? singleDevice?.DeviceModel,
                DeviceIMEI = imei,
                FileId = u.FirstUsage,
                ApnContent = pairContext?.ApnContent,
                BtMac = pairContext?.BtMac,
                SubscriberSearchEntityId = pairContext?.SubscriberSearchEntityId ?? 0,
                MatchedOtherRaw = pairContext?.MatchedOtherRaw,
                MatchedLastTenRaw = pairContext?.MatchedLastTenRaw,
                FirstFoundDate = pairContext?.FirstFoundDate,
                LastFoundDate = pairContext?.LastFoundDate
            });
        }

        Debug.WriteLine($"[SHARED IMEI TIMELINE] total results={results.Count}");

        // Entries whose UsageDate does not parse sort last via DateTime.MaxValue. Ties are ordered
        // by the raw string.
        var prioritized = results
            .OrderBy(e => ProjectDateHelper.TryParseDateTime(e.UsageDate, out var d) ? d : DateTime.MaxValue)
            .ThenBy(e => e.UsageDate);

        // A limit of zero or less returns every entry.
        var finalResults = maxRecordsPerUser > 0
            ? prioritized.Take(maxRecordsPerUser).ToList()
            : prioritized.ToList();

        Debug.WriteLine($"[SHARED IMEI TIMELINE] Final: {finalResults.Count} entries (limit={maxRecordsPerUser}) for IMEI {imei}");

        return finalResults;
    }

    /// <summary>
    /// Batch-load timelines for multiple IMEIs in a single pair of DB queries.
    /// Eliminates the N+1 problem of calling GetImeiTimelineAsync per IMEI.
    /// </summary>
    public async Task<Dictionary<string, List<ImeiTimelineEntry>>> GetImeiTimelinesBatchAsync(
        IEnumerable<string> imeis,
        string? projectName = null,
        int maxRecordsPerUser = 100)
    {
        // Blank entries are dropped and the rest are trimmed. The HashSet also collapses
        // duplicates, so each IMEI is queried and returned once.
        var imeiSet = imeis.Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i.Trim()).ToHashSet();
        if (imeiSet.Count == 0)
            return new Dictionary<string, List<ImeiTimelineEntry>>();

        await using var context = await dbContextFactory.CreateDbContextAsync();
        var projectNumbers = await ImeiAnalysisService.ResolveProjectNumbersAsync(context, projectName);
        if (projectNumbers.Count == 0)
            return imeiSet.ToDictionary(i => i, _ => new List<ImeiTimelineEntry>());

        // Single query: usage rows only for requested IMEIs
        var usageRows = await context.Set<ImeiAnalysisUsageEntity>()
            .AsNoTracking()
            .Where(x => imeiSet.Contains(x.IMEI!))
            .ToListAsync();

        // Group usages by IMEI
        var usageList = usageRows
            .Where(a => !string.IsNullOrEmpty(a.IMEI))
            .Select(a => (a.IMEI, a.PhoneNumber, a.FirstUsage))
            .ToList();

        var usageGroups = usageList.GroupBy(u => u.IMEI!).ToDictionary(g => g.Key, g => g.ToList());

        Debug.WriteLine($"[SHARED IMEI TIMELINE BATCH] {usageList.Count} usage rows for {imeiSet.Count} IMEIs");

        var subscribers = await SubscriberSuffixLookup.GetSubscribersForProjectsAsync(context, projectNumbers);
        var normalizedSearchedPhones = usageList
            .Where(a => !string.IsNullOrEmpty(a.PhoneNumber))
            .Select(a => NormalizePhoneNumber(a.PhoneNumber))
            .Where(p => !string.IsNullOrEmpty(p))
            .Distinct()
            .ToHashSet();
        var suffix10Set = usageList
            .Where(a => !string.IsNullOrEmpty(a.PhoneNumber))
            .Select(a => GetTimelineSuffix10(a.PhoneNumber!))
            .Where(s => s.Length >= 10)
            .Distinct()
            .ToHashSet();

        // Preload device and pair meta only for IMEI usage rows in this page.
        var fileIds = usageList.Select(a => (int)a.FirstUsage).Distinct().ToList();

        var deviceMetaResult = await context.Set<ImeiPairBatchDeviceMetaEntity>()
            .AsNoTracking()
            .Where(x => x.ImeiAnalysisResultId.HasValue
                && fileIds.Contains((int)x.ImeiAnalysisResultId.Value))
            .ToListAsync();

        // Pair meta here is keyed by IMEI only. It is not filtered by file id, so rows from any
        // result for these IMEIs are candidates.
        var pairMetaResult = await context.Set<ImeiPairBatchPairMetaEntity>()
            .AsNoTracking()
            .Where(x => x.IMEI != null && imeiSet.Contains(x.IMEI)
                && x.OtherPhoneNumber != null
                && x.OtherPhoneNumber != "")
            .ToListAsync();

        var partyRows = await context.Set<ImeiPairBatchPartyMetaEntity>()
            .AsNoTracking()
            .Where(x => x.ImeiAnalysisResultId.HasValue
                && fileIds.Contains((int)x.ImeiAnalysisResultId.Value))
            .ToListAsync();

        var deviceByFileId = deviceMetaResult
            .GroupBy(x => x.ImeiAnalysisResultId ?? 0)
            .ToDictionary(g => g.Key, g => g.First());

        // Key format "IMEI|normalizedPhone" must match pairContextKey below. Duplicates keep the
        // first row.
        var pairMetaByImeiPhone = pairMetaResult
            .Where(x => x.IMEI != null && x.OtherPhoneNumber != null)
            .GroupBy(x => new { IMEI = x.IMEI!, Phone = NormalizePhoneNumber(x.OtherPhoneNumber) })
            .ToDictionary(g => $"{g.Key.IMEI!}|{g.Key.Phone}", g => g.First());

        var partyByFileId = partyRows
            .GroupBy(x => x.ImeiAnalysisResultId ?? 0)
            .ToDictionary(g => g.Key, g => g.First());

        var result = new Dictionary<string, List<ImeiTimelineEntry>>(StringComparer.Ordinal);

        foreach (var imei in imeiSet)
        {
            // IMEIs with no usage rows still get an empty list, so callers can index every
            // requested IMEI.
            if (!usageGroups.TryGetValue(imei, out var usages))
            {
                result[imei] = new List<ImeiTimelineEntry>();
                continue;
            }

            var entries = new List<ImeiTimelineEntry>();
            foreach (var u in usages)
            {
                if (string.IsNullOrEmpty(u.PhoneNumber))
                    continue;

                // Only LookupSubscriber is used here. There is no extra other-party and
                // return-column pass as in the single-IMEI path.
                var subInfo = LookupSubscriber(u.PhoneNumber!, subscribers);

                deviceByFileId.TryGetValue((int)u.FirstUsage, out var singleDevice);
                partyByFileId.TryGetValue((int)u.FirstUsage, out var singleParty);
                var pairContextKey = $"{imei}|{NormalizePhoneNumber(u.PhoneNumber)}";
                pairMetaByImeiPhone.TryGetValue(pairContextKey, out var pairContext);

                // The party row for this file id is passed where the single path passes null, and
                // no device context is given.
                var summary = ImeiTimelineSummaryResolver.Summarize(
                    subInfo?.OwnerName,
                    subInfo?.OperatorName,
                    singleParty,
                    subInfo?.LineName,
                    subInfo?.LineOwner);

                entries.Add(new ImeiTimelineEntry
                {
                    PhoneNumber = u.PhoneNumber,
                    OwnerName = subInfo?.OwnerName,
                    OperatorName = subInfo?.OperatorName,
                    LineName = summary.LineName ?? subInfo?.LineName ?? summary.LineOwner ?? subInfo?.LineOwner,
                    LineType = summary.LineType ?? subInfo?.LineType,
                    IsLineInfoFilled = summary.IsLineInfoFilled,
                    UsageDate = u.FirstUsage.ToString(),
                    DeviceName = singleDevice?.DeviceName,
                    DeviceManufacturer = singleDevice?.DeviceManufacturer,
                    DeviceModel = singleDevice?.DeviceModel,
                    DeviceIMEI = imei,
                    FileId = u.FirstUsage,
                    ApnContent = pairContext?.ApnContent,
                    BtMac = pairContext?.BtMac,
                    SubscriberSearchEntityId = pairContext?.SubscriberSearchEntityId ?? 0,
                    MatchedOtherRaw = pairContext?.MatchedOtherRaw,
                    MatchedLastTenRaw = pairContext?.MatchedLastTenRaw,
                    FirstFoundDate = pairContext?.FirstFoundDate,
                    LastFoundDate = pairContext?.LastFoundDate
                });
            }

            // Same ordering as the single path. Take with zero or a negative number yields an
            // empty list here.
            result[imei] = entries
                .OrderBy(e => ProjectDateHelper.TryParseDateTime(e.UsageDate, out var d) ? d : DateTime.MaxValue)
                .ThenBy(e => e.UsageDate)
                .Take(maxRecordsPerUser)
                .ToList();
        }

        Debug.WriteLine($"[SHARED IMEI TIMELINE BATCH] Loaded {result.Values.Sum(v => v.Count)} timeline entries for {result.Count} IMEIs");
        return result;
    }

    /// <summary>
    /// Used as the final in-memory check in AnalyzeSharedImeisAsync, after the database query has
    /// already narrowed rows to 15-character IMEIs.
    /// </summary>
    public static bool IsValidImei(string? imei) =>
        GartaTro.UI.Helpers.ImeiValidationHelper.IsValidPhysicalImei(imei);

    private static string NormalizePhoneNumber(string raw) =>
        GartaTro.UI.Helpers.PhoneNumberHelper.NormalizePhoneNumber(raw);

    /// <summary>
    /// Looks up subscriber info for a given phone number.
    /// Tries exact match first, then suffix-only match on all 3 subscriber columns.
    /// </summary>
    private (string? OwnerName, string? OperatorName, string? ProjectNumber,
        string? LineName, string? LineOwner, string? LineType)?
        LookupSubscriber(string phoneNumber, List<SubscriberSearchEntity> subscribers)
    {
        // An empty normalized number returns null before any scan.
        var normalized = NormalizePhoneNumber(phoneNumber);
        if (string.IsNullOrEmpty(normalized))
            return null;

        // --- Pass 1: exact normalized match ---
        var exact = subscribers.FirstOrDefault(s =>
            NormalizePhoneNumber(s.TargetSubscriberMsisdn ?? ETC.CachedString628()) == normalized
            || NormalizePhoneNumber(s.OtherSubscriberPhone ?? ETC.CachedString628()) == normalized
            || NormalizePhoneNumber(s.ReturnMsisdn ?? ETC.CachedString628()) == normalized);

        // An exact match without a subscriber name is not accepted. Lookup then falls through to
        // suffix matching.
        if (exact != null && !string.IsNullOrEmpty(exact.TargetSubscriberName))
            return (exact.TargetSubscriberName, exact.TargetTip, exact.ProjectNumber,
                    exact.LineName, exact.LineOwner, exact.LineType);

        // --- Pass 2: suffix-only fallback (catches numbers with and without a leading +) ---
        var suffix = normalized.Length >= 10 ? normalized.Substring(normalized.Length - 10) : normalized;
        if (suffix.Length < 10) return null;

        // Raw columns must be at least 10 characters long. GetTimelineSuffix10 then strips
        // non-digits before comparing.
        var fallback = subscribers.FirstOrDefault(s =>
            (!string.IsNullOrEmpty(s.TargetSubscriberMsisdn) && s.TargetSubscriberMsisdn.Length >= 10
                && GetTimelineSuffix10(s.TargetSubscriberMsisdn) == suffix)
            || (!string.IsNullOrEmpty(s.OtherSubscriberPhone) && s.OtherSubscriberPhone.Length >= 10
                && GetTimelineSuffix10(s.OtherSubscriberPhone) == suffix)
            || (!string.IsNullOrEmpty(s.ReturnMsisdn) && s.ReturnMsisdn.Length >= 10
                && GetTimelineSuffix10(s.ReturnMsisdn) == suffix));

        if (fallback != null)
            return (fallback.TargetSubscriberName ?? ETC.CachedString628(),
                    fallback.TargetTip,
                    fallback.ProjectNumber,
                    fallback.LineName, fallback.LineOwner, fallback.LineType);

        return null;
    }

    /// <summary>
    /// Keeps digits only and returns the last ten. Inputs with fewer digits return all their
    /// digits, so callers check Length &gt;= 10 before trusting the result as a suffix.
    /// </summary>
    private static string GetTimelineSuffix10(string? phone)
    {
        if (string.IsNullOrEmpty(phone)) return ETC.CachedString628();
        var d = new System.Text.StringBuilder();
        foreach (var c in phone) if (char.IsDigit(c)) d.Append(c);
        var ds = d.ToString();
        return ds.Length >= 10 ? ds.Substring(ds.Length - 10) : ds;
    }
}
