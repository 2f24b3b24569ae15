/*
 * Builds a per-IMEI usage timeline from GSM call, GPRS internet and WAP records, all read through
 * one database context. Input IMEIs are cleaned, an optional project filter is resolved to project
 * ids, and the three tables are queried in chunks of 500 by exact IMEI or by 14-character prefix.
 * Phone numbers found in those rows are then resolved to names: first from Subscribers, and for
 * numbers with no subscriber row from the counterpart names stored on GSM calls. Finally each
 * IMEI's rows are grouped by normalized phone number, turned into entries, sorted, optionally
 * capped per group and merged into one chronological list.
 */
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Models; // Subscriber için
using Microsoft.EntityFrameworkCore;

namespace GartaTro.UI.Services.Analysis
{
    public partial class SharedImeiAnalysisService : ISharedImeiAnalysisService
    {
        /// <summary>
        /// Verilen IMEI'leri kullanan tüm telefon numaralarının timeline'larını analiz eder
        /// </summary>
        public async Task<Dictionary<string, List<ImeiTimelineEntry>>> AnalyzeSharedImeisAsync(List<string> imeis, string? projectName = null, int maxTimelineEntries = 0)
        {
            // Keys ignore case, and every cleaned IMEI gets a key up front, so IMEIs with no
            // matching records still appear in the result with an empty list.
            var timelinesByImei = new Dictionary<string, List<ImeiTimelineEntry>>(StringComparer.OrdinalIgnoreCase);

            // Blank values are dropped and the rest are trimmed before de-duplication, so " 123 "
            // and "123" count as one IMEI.
            var imeiList = imeis.Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i.Trim()).Distinct().ToList();

            // An all-blank or empty input returns the empty dictionary before any database context
            // is created.
            if (imeiList.Count == 0)
            {
                return timelinesByImei;
            }

            foreach (var imei in imeiList)
            {
                timelinesByImei[imei] = new List<ImeiTimelineEntry>();
            }

            // DbContext'i bir kere oluştur ve tüm sorgular için kullan (N+1 problem çözümü)
            using var context = await dbContextFactory.CreateDbContextAsync();

            // Get projectId for filtering
            List<int>? projectIds = null;
            // A project name that matches no rows leaves projectIds empty, and the filter below
            // then matches no records.
            if (!string.IsNullOrEmpty(projectName))
            {
                // A name can match either exactly or after trimming both sides, and every matching
                // project id is kept, so several projects may share one filter.
                projectIds = await context.Projects
                    .AsNoTracking()
                    .Where(p => p.ProjectName != null && (p.ProjectName == projectName ||
                                               p.ProjectName.Trim() == projectName.Trim()))
                    .Select(p => p.Id)
                    .ToListAsync();
            }

            // 14 haneli prefix'leri hesapla - Cihaz bazlı değişen son haneleri yakalar
            var imeiToPrefix = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var imei in imeiList)
            {
                // A 15-digit IMEI such as "123456789012345" gets the prefix "12345678901234", so
                // any stored IMEI differing only in the last digit also matches. IMEIs shorter
                // than 14 characters are used whole as their own prefix.
                imeiToPrefix[imei] = imei.Length >= 14 ? imei.Substring(0, 14) : imei;
            }

            var allRawResults = new List<(string IMEI, string? PhoneNumber, string? CallDate, string? Type, string? OtherNumber, string? OtherFullName)>();
            var allRawResultsGprs = new List<(string IMEI, string? PhoneNumber, string? AccessDate, string? Type, string? SourceIP)>();
            var allRawResultsWap = new List<(string IMEI, string? PhoneNumber, string? AccessDate, string? Type, string? SourceIP, string? TargetIP)>();

            // The chunk size bounds the Contains lists sent to the database. For example, 1200
            // IMEIs give chunks starting at 0, 500 and 1000, of sizes 500, 500 and 200.
            for (int i = 0; i < imeiList.Count; i += 500)
            {
                var chunk = imeiList.Skip(i).Take(500).ToList();
                // IMEIs that share their first 14 characters produce one prefix, so Distinct
                // avoids repeating it in the query.
                var chunkIMEI14 = chunk.Select(imei => imeiToPrefix[imei]).Distinct().ToList();

                // The queries are rebuilt for every chunk, so the project filter is applied again
                // each time before the IMEI condition is added.
                var gsmQuery = context.GsmCalls.AsNoTracking().AsQueryable();
                var gprsQuery = context.InternetGprs.AsNoTracking().AsQueryable();
                var wapQuery = context.InternetWap.AsNoTracking().AsQueryable();

                // A null list means no project name was given, and records from all projects are
                // read.
                if (projectIds != null)
                {
                    gsmQuery = gsmQuery.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
                    gprsQuery = gprsQuery.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
                    wapQuery = wapQuery.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
                }

                // For IMEIs of 14 or more characters, a row equal to a chunk IMEI also starts with
                // that IMEI's prefix, so in practice the prefix test decides the match. The
                // projection keeps only the columns the timeline needs.
                var combinedResults = await gsmQuery
                    .Where(c => c.IMEI != null &&
                               (chunk.Contains(c.IMEI) || chunkIMEI14.Any(prefix => c.IMEI.StartsWith(prefix))))
                    .Select(c => new
                    {
                        c.IMEI,
                        c.PhoneNumber,
                        c.CallDate,
                        c.Type,
                        c.OtherNumber,
                        c.OtherFullName
                    })
                    .ToListAsync();

                // Add GSM results
                foreach (var r in combinedResults)
                {
                    // The tuple lists need a non-null IMEI, because the later in-memory matching
                    // calls StartsWith on it.
                    if (r.IMEI != null)
                        allRawResults.Add((r.IMEI, r.PhoneNumber, r.CallDate, r.Type, r.OtherNumber, r.OtherFullName));
                }

                // INTERNET QUERY
                var gprsResults = await gprsQuery
                    .Where(c => c.IMEI != null &&
                               (chunk.Contains(c.IMEI) || chunkIMEI14.Any(prefix => c.IMEI.StartsWith(prefix))))
                    .Select(c => new
                    {
                        c.IMEI,
                        c.PhoneNumber,
                        c.AccessDate,
                        c.Type,
                        c.SourceIP
                    })
                    .ToListAsync();

                // Add Internet GPRS results
                foreach (var r in gprsResults)
                {
                    if (r.IMEI != null)
                        allRawResultsGprs.Add((r.IMEI, r.PhoneNumber, r.AccessDate, r.Type, r.SourceIP));
                }

                // WAP QUERY
                var wapResults = await wapQuery
                    .Where(c => c.IMEI != null &&
                               (chunk.Contains(c.IMEI) || chunkIMEI14.Any(prefix => c.IMEI.StartsWith(prefix))))
                    .Select(c => new
                    {
                        c.IMEI,
                        c.PhoneNumber,
                        c.AccessDate,
                        c.Type,
                        c.SourceIP,
                        c.TargetIP
                    })
                    .ToListAsync();

                // Add WAP results
                foreach (var r in wapResults)
                {
                    if (r.IMEI != null)
                        allRawResultsWap.Add((r.IMEI, r.PhoneNumber, r.AccessDate, r.Type, r.SourceIP, r.TargetIP));
                }
            }

            // Numbers are collected from all three sources so that each distinct number is looked
            // up only once.
            var relatedPhonesStr = allRawResults
                .Select(r => r.PhoneNumber)
                .Concat(allRawResultsGprs.Select(r => r.PhoneNumber))
                .Concat(allRawResultsWap.Select(r => r.PhoneNumber))
                .Distinct()
                .Where(p => !string.IsNullOrEmpty(p))
                .ToList();

            // Lookups ignore case, and a fallback name found later for a number overwrites
            // nothing, because the fallback only queries numbers still missing.
            var phoneToUserName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Batch query - process in chunks of 500
            for (int i = 0; i < relatedPhonesStr.Count; i += 500)
            {
                // Phone numbers are batched in groups of 500, the same bound used for IMEIs.
                var phoneChunk = relatedPhonesStr.Skip(i).Take(500).ToList();

                // Direct subscriber lookup
                var subscriberResults = await context.Subscribers
                    .AsNoTracking()
                    .Where(s => s.PhoneNumber != null && phoneChunk.Contains(s.PhoneNumber))
                    .Select(s => new { s.PhoneNumber, s.Name, s.Surname })
                    .ToListAsync();

                foreach (var s in subscriberResults)
                {
                    if (!string.IsNullOrEmpty(s.PhoneNumber))
                    {
                        // A null Name or Surname interpolates as empty, and Trim removes the
                        // leftover space. A row with both fields empty still stores an empty
                        // string, which stops the fallback lookup for that number. If several
                        // subscriber rows share a number, the last one read wins.
                        phoneToUserName[s.PhoneNumber] = $"{s.Name} {s.Surname}".Trim();
                    }
                }

                // Fallback to CDR lookup when subscriber names are missing
                var missingPhones = phoneChunk.Where(p => !phoneToUserName.ContainsKey(p!)).ToList();

                // For numbers with no subscriber row, the name is taken from GSM calls where the
                // number appears as the other party. Among those rows, Max picks the greatest
                // non-empty OtherFullName by string order.
                if (missingPhones.Count > 0)
                {
                    // Get max OtherFullName per OtherNumber in single query
                    var fallbackResults = await context.GsmCalls
                        .AsNoTracking()
                        .Where(c => c.OtherNumber != null &&
                                   missingPhones.Contains(c.OtherNumber) &&
                                   !string.IsNullOrEmpty(c.OtherFullName))
                        .GroupBy(c => c.OtherNumber)
                        .Select(g => new { PhoneNumber = g.Key, Name = g.Max(c => c.OtherFullName) })
                        .ToListAsync();

                    foreach (var kv in fallbackResults)
                    {
                        if (!string.IsNullOrEmpty(kv.PhoneNumber) && !string.IsNullOrEmpty(kv.Name))
                        {
                            // Fallback names are trimmed before storing, and empty ones were
                            // already skipped, so only usable names enter the map.
                            phoneToUserName[kv.PhoneNumber] = kv.Name!.Trim();
                        }
                    }
                }
            }

            // Group timeline entries by IMEI
            foreach (var imei in imeiList)
            {
                // The in-memory match repeats the database condition. A row whose IMEI shares a
                // prefix with several requested IMEIs therefore appears in each of their
                // timelines.
                var prefix = imeiToPrefix[imei];
                var imeiGsm = allRawResults.Where(r => r.IMEI == imei || r.IMEI.StartsWith(prefix)).ToList();
                var imeiGprs = allRawResultsGprs.Where(r => r.IMEI == imei || r.IMEI.StartsWith(prefix)).ToList();
                var imeiWap = allRawResultsWap.Where(r => r.IMEI == imei || r.IMEI.StartsWith(prefix)).ToList();

                // Unique tüm telefon numaraları, normalize edilmiş numaraya göre gruplanır
                var phoneGroups = imeiGsm.Select(r => r.PhoneNumber)
                    .Concat(imeiGprs.Select(r => r.PhoneNumber))
                    .Concat(imeiWap.Select(r => r.PhoneNumber))
                    .Where(p => !string.IsNullOrEmpty(p))
                    .Distinct()
                    .GroupBy(p => NormalizePhoneNumber(p!))
                    .ToList();

                // Raw numbers that NormalizePhoneNumber maps to the same key form one group, so
                // that group gets a single sorted and capped block.
                var timelineEntries = new List<ImeiTimelineEntry>();

                // Her telefon numarası için timeline oluştur
                foreach (var phoneGroup in phoneGroups)
                {
                    // Rows are selected by their raw number, and case is ignored here just as in
                    // the name map.
                    var groupPhones = phoneGroup.ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var groupEntries = new List<ImeiTimelineEntry>();

                    foreach (var kvp in imeiGsm.Where(r => groupPhones.Contains(r.PhoneNumber)))
                    {
                        // The entry keeps the raw number rather than the normalized key, so one
                        // group can show differently written numbers. Each one gets its own name
                        // lookup.
                        var owner = kvp.PhoneNumber ?? "-";
                        // "Bilinmeyen" is the placeholder used when neither Subscribers nor the
                        // GSM fallback gave a name.
                        var userName = phoneToUserName.TryGetValue(owner, out var name) ? name : "Bilinmeyen";

                        // A GSM row with a null Type gets the event type "Arama". The counterpart
                        // number and name are copied unchanged.
                        groupEntries.Add(new ImeiTimelineEntry
                        {
                            IMEI = imei,
                            PhoneNumber = owner,
                            UserFullName = userName,
                            UsageDate = kvp.CallDate ?? "-",
                            EventType = kvp.Type ?? "Arama",
                            OtherNumber = kvp.OtherNumber,
                            OtherFullName = kvp.OtherFullName
                        });
                    }

                    foreach (var kvp in imeiGprs.Where(r => groupPhones.Contains(r.PhoneNumber)))
                    {
                        var owner = kvp.PhoneNumber ?? "-";
                        var userName = phoneToUserName.TryGetValue(owner, out var name) ? name : "Bilinmeyen";

                        // GPRS rows have no counterpart number, so OtherNumber carries the source
                        // IP, or "-" when that is empty. The event type defaults to "İnternet".
                        groupEntries.Add(new ImeiTimelineEntry
                        {
                            IMEI = imei,
                            PhoneNumber = owner,
                            UserFullName = userName,
                            UsageDate = kvp.AccessDate ?? "-",
                            EventType = string.IsNullOrEmpty(kvp.Type) ? "İnternet" : kvp.Type,
                            OtherNumber = string.IsNullOrEmpty(kvp.SourceIP) ? "-" : kvp.SourceIP,
                            OtherFullName = null
                        });
                    }

                    foreach (var kvp in imeiWap.Where(r => groupPhones.Contains(r.PhoneNumber)))
                    {
                        var owner = kvp.PhoneNumber ?? "-";
                        var userName = phoneToUserName.TryGetValue(owner, out var name) ? name : "Bilinmeyen";

                        // WAP rows show the target IP, fall back to the source IP, and use "-"
                        // only when both are empty. The event type defaults to "WAP".
                        groupEntries.Add(new ImeiTimelineEntry
                        {
                            IMEI = imei,
                            PhoneNumber = owner,
                            UserFullName = userName,
                            UsageDate = kvp.AccessDate ?? "-",
                            EventType = string.IsNullOrEmpty(kvp.Type) ? "WAP" : kvp.Type,
                            OtherNumber = string.IsNullOrEmpty(kvp.TargetIP) ? string.IsNullOrEmpty(kvp.SourceIP) ? "-" : kvp.SourceIP : kvp.TargetIP,
                            OtherFullName = null
                        });
                    }

                    // Ordering is deferred, so it runs when AddRange consumes the sequence.
                    var sortedGroup = groupEntries
                        .OrderBy(t => t.UsageDateDateTime)
                        .ThenBy(t => t.Time);

                    // Limit timeline entries per phone if maxTimelineEntries is set (0 = no limit)
                    if (maxTimelineEntries > 0)
                    {
                        // The cap applies to each phone group, not to the whole IMEI timeline, and
                        // keeps its earliest entries. For example, a cap of 100 and a group of 250
                        // rows keeps the first 100 in sort order, so an IMEI with three groups can
                        // hold up to 300 entries.
                        timelineEntries.AddRange(sortedGroup.Take(maxTimelineEntries));
                    }
                    else
                    {
                        timelineEntries.AddRange(sortedGroup);
                    }
                }

                // Groups were appended one after another, so the combined list is sorted again to
                // interleave the phones in time. OrderBy is stable, so ties keep the order of
                // their groups.
                timelinesByImei[imei] = timelineEntries
                    .OrderBy(t => t.UsageDateDateTime)
                    .ThenBy(t => t.Time)
                    .ToList();
            }

            // The dictionary returned holds every cleaned input IMEI, and its lists were already
            // sorted above.
            return timelinesByImei;
        }
    }
}
