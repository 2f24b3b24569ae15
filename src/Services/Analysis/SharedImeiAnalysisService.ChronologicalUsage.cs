/*
 * Builds a time-ordered list of usage events for one device identifier by gathering call, GPRS and
 * WAP records whose IMEI matches it, optionally limited to one project's records. All phone
 * numbers seen on those records are resolved to display names: first from the subscriber table in
 * batches, then from the other-party names on call records, and otherwise to the placeholder
 * "BILINMIYOR". Events are then built and sorted per number, optionally cut to the earliest ones
 * per number, and merged into one list sorted by parsed date. Progress is reported at 20, 50, from
 * 75 to 95, and 100 percent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using Microsoft.EntityFrameworkCore;

namespace GartaTro.UI.Services.Analysis
{
    public partial class SharedImeiAnalysisService : ISharedImeiAnalysisService
    {
        public async Task<List<ImeiTimelineEntry>> GetChronologicalImeiUsageAsync(string? imei, int topLimit = 0, string? projectName = null, IProgress<(int percentage, string statusText, string logMessage)>? progress = null)
        {
            // A null or empty identifier returns an empty list without opening a database context.
            if (string.IsNullOrEmpty(imei))
                return new List<ImeiTimelineEntry>();

            var cleanImei = imei.Trim();
            // For example, a 15-character value matches every record sharing its first 14
            // characters, so records that differ only in the last character are included. A value
            // shorter than 14 characters is used whole as the prefix.
            var searchPrefix = cleanImei.Length >= 14 ? cleanImei.Substring(0, 14) : cleanImei;

            progress?.Report((20, "IMEI kayıtları veritabanından çekiliyor...", $"[20%] IMEI verileri taranıyor: {cleanImei}"));

            using var db = await dbContextFactory.CreateDbContextAsync();
            List<int>? projectIds = null;

            if (!string.IsNullOrEmpty(projectName))
            {
                // A project matches when its name equals the given name either exactly or after
                // both are trimmed. Several projects can match, so this is a list of ids.
                projectIds = await db.Projects
                        .AsNoTracking()
                        .Where(p => p.ProjectName != null && (p.ProjectName == projectName || p.ProjectName.Trim() == projectName.Trim()))
                        .Select(p => p.Id)
                        .ToListAsync();
            }

            var gsmQueryable = db.GsmCalls.AsNoTracking().AsQueryable();
            var gprsQueryable = db.InternetGprs.AsNoTracking().AsQueryable();
            var wapQueryable = db.InternetWap.AsNoTracking().AsQueryable();

            // A project name that matches no project leaves projectIds empty, and then the
            // filter matches no records, so the search returns nothing.
            if (projectIds != null)
            {
                gsmQueryable = gsmQueryable.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
                gprsQueryable = gprsQueryable.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
                wapQueryable = wapQueryable.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
            }

            // This database ordering is on the stored date text, so it is not the final order; the
            // result is re-sorted by parsed date further down.
            var gsmQuery = gsmQueryable
                .Where(c => c.IMEI != null && (c.IMEI == cleanImei || c.IMEI.StartsWith(searchPrefix)))
                .OrderBy(c => c.CallDate)
                .Select(c => new { c.IMEI, c.PhoneNumber, c.CallDate, c.Type, c.OtherNumber, c.OtherFullName });

            // Every matching row is loaded into memory, because all later grouping and name
            // lookups work on these lists.
            var gsmAll = await gsmQuery.ToListAsync();

            var gprsQuery = gprsQueryable
                .Where(c => c.IMEI != null && (c.IMEI == cleanImei || c.IMEI.StartsWith(searchPrefix)))
                .OrderBy(c => c.AccessDate)
                .Select(c => new { c.IMEI, c.PhoneNumber, c.AccessDate, c.Type, c.SourceIP });

            var gprsAll = await gprsQuery.ToListAsync();

            var wapQuery = wapQueryable
                .Where(c => c.IMEI != null && (c.IMEI == cleanImei || c.IMEI.StartsWith(searchPrefix)))
                .OrderBy(c => c.AccessDate)
                .Select(c => new { c.IMEI, c.PhoneNumber, c.AccessDate, c.Type, c.SourceIP, c.TargetIP });

            var wapAll = await wapQuery.ToListAsync();

            // This holds each distinct phone number from all three sources, and it can include
            // null. An empty list means the identifier was never seen, so nothing more is queried.
            var subTargetNumbers = gsmAll.Select(c => c.PhoneNumber)
                .Concat(gprsAll.Select(c => c.PhoneNumber))
                .Concat(wapAll.Select(c => c.PhoneNumber))
                .Distinct()
                .ToList();

            if (subTargetNumbers.Count == 0)
                return new List<ImeiTimelineEntry>();

            if (progress != null)
            {
                progress.Report((50, "Abone kayıtları (Sub) toplu olarak çekiliyor...", $"{subTargetNumbers.Count} kritik numaraya ait kullanım özeti yakalandı."));
            }

            // Maps a phone number to its display name. It is filled from subscribers, then from
            // call other-party names, then with the placeholder, in that order.
            var subscriberCache = new Dictionary<string, string>();
            
            // SQLite 999 limitini geçmemek için 500'lük paketlerde çek
            var cleanTargetNumbers = subTargetNumbers.Where(n => !string.IsNullOrEmpty(n)).ToList();
            for (int i = 0; i < cleanTargetNumbers.Count; i += 500)
            {
                var batch = cleanTargetNumbers.Skip(i).Take(500).ToList();
                
                var dbSubs = await db.Subscribers
                    .AsNoTracking()
                    .Where(s => s.PhoneNumber != null && batch.Contains(s.PhoneNumber))
                    .Select(s => new { s.PhoneNumber, s.Name, s.Surname })
                    .ToListAsync();

                foreach (var sub in dbSubs)
                {
                    if (!string.IsNullOrEmpty(sub.PhoneNumber))
                    {
                        // The name is Name and Surname joined and trimmed. A later row for the
                        // same number overwrites an earlier one.
                        subscriberCache[sub.PhoneNumber] = $"{sub.Name} {sub.Surname}".Trim();
                    }
                }

                // Bu paket içerisinden Subscribers tablosunda bulunamayanlar için GSM Call üzerinde arama
                var missingInBatchSubs = batch.Where(b => !subscriberCache.ContainsKey(b)).ToList();
                if (missingInBatchSubs.Count > 0)
                {
                    // The fallback uses numbers seen as the other party in call records. When a
                    // number has several names, Max picks the one that sorts last as text.
                    var dbGsmSubs = await db.GsmCalls
                        .AsNoTracking()
                        .Where(c => c.OtherNumber != null && missingInBatchSubs.Contains(c.OtherNumber) && !string.IsNullOrEmpty(c.OtherFullName))
                        .GroupBy(c => c.OtherNumber)
                        .Select(g => new { PhoneNumber = g.Key, Name = g.Max(c => c.OtherFullName) })
                        .ToListAsync();

                    foreach (var gsmSub in dbGsmSubs)
                    {
                        if (!string.IsNullOrEmpty(gsmSub.PhoneNumber) && !string.IsNullOrEmpty(gsmSub.Name))
                        {
                            subscriberCache[gsmSub.PhoneNumber] = gsmSub.Name.Trim();
                        }
                    }
                }
            }

            // Boş sonuçlara 'BILINMIYOR' değeri at
            foreach (var num in subTargetNumbers)
            {
                // Null numbers are skipped because a dictionary key cannot be null. Their entries
                // later fall back to the placeholder through the "Bilinmiyor" phone value.
                if (num == null)
                    continue;

                // An empty-string number never got a name from the batches, which exclude empty
                // values, so it always ends here with the placeholder.
                if (string.IsNullOrEmpty(num) || !subscriberCache.ContainsKey(num))
                {
                    subscriberCache[num] = "BILINMIYOR";
                }
            }

            if (progress != null)
            {
                progress.Report((75, "Herkese özel hibrit zaman dilimi çizelgesi senkronize ediliyor...", "✅ Cihazın her numara senkronizasyon grafiği hazırlandı."));
            }

            // Since subTargetNumbers is already distinct, each group holds a single number, and
            // the loop handles one number per pass.
            var groups = subTargetNumbers.GroupBy(x => x).ToList();
            var allItems = new List<ImeiTimelineEntry>();

            for (int i = 0; i < groups.Count; i++)
            {
                // Progress runs from 75 toward 95. For example, with 4 numbers the passes report
                // 80, 85, 90 and 95.
                int currentPct = 75 + (int)(20.0 * (i + 1) / Math.Max(1, groups.Count));
                progress?.Report((currentPct, "Zaman Dilimi Senkronizasyonu", $"{i + 1}/{groups.Count} aday numara zaman debelesi işleniyor..."));

                // Records are matched against the number without regard to letter case.
                var targetNumberSet = groups[i].ToHashSet(StringComparer.OrdinalIgnoreCase);
                var items = new List<ImeiTimelineEntry>();

                foreach (var c in gsmAll.Where(c => targetNumberSet.Contains(c.PhoneNumber)))
                {
                    var phone = c.PhoneNumber ?? "Bilinmiyor";
                    // A number with no cached name leaves knownName null, and the entry then shows
                    // "BILINMIYOR".
                    subscriberCache.TryGetValue(phone, out string? knownName);
                    items.Add(new ImeiTimelineEntry
                    {
                        IMEI = c.IMEI ?? cleanImei,
                        PhoneNumber = phone,
                        UserFullName = knownName ?? "BILINMIYOR",
                        UsageDate = c.CallDate ?? "Bilinmiyor",
                        EventType = c.Type ?? "Arama",
                        OtherNumber = c.OtherNumber,
                        OtherFullName = c.OtherFullName
                    });
                }

                // For GPRS events, OtherNumber carries the source IP address instead of a phone
                // number, and no other-party name is set.
                foreach (var c in gprsAll.Where(c => targetNumberSet.Contains(c.PhoneNumber)))
                {
                    var phone = c.PhoneNumber ?? "Bilinmiyor";
                    subscriberCache.TryGetValue(phone, out string? knownName);
                    items.Add(new ImeiTimelineEntry
                    {
                        IMEI = c.IMEI ?? cleanImei,
                        PhoneNumber = phone,
                        UserFullName = knownName ?? "BILINMIYOR",
                        UsageDate = c.AccessDate ?? "Bilinmiyor",
                        EventType = !string.IsNullOrEmpty(c.Type) ? c.Type : "GPRS Bağlantısı",
                        OtherNumber = !string.IsNullOrEmpty(c.SourceIP) ? c.SourceIP : "IP Adresi Bilinmiyor",
                        OtherFullName = null
                    });
                }

                // For WAP events, the target IP is preferred over the source IP, and the
                // placeholder text is used when both are empty.
                foreach (var c in wapAll.Where(c => targetNumberSet.Contains(c.PhoneNumber)))
                {
                    var phone = c.PhoneNumber ?? "Bilinmiyor";
                    subscriberCache.TryGetValue(phone, out string? knownName);
                    items.Add(new ImeiTimelineEntry
                    {
                        IMEI = c.IMEI ?? cleanImei,
                        PhoneNumber = phone,
                        UserFullName = knownName ?? "BILINMIYOR",
                        UsageDate = c.AccessDate ?? "Bilinmiyor",
                        EventType = !string.IsNullOrEmpty(c.Type) ? c.Type : "WAP Bağlantısı",
                        OtherNumber = !string.IsNullOrEmpty(c.TargetIP) ? c.TargetIP : (!string.IsNullOrEmpty(c.SourceIP) ? c.SourceIP : "IP Adresi Bilinmiyor"),
                        OtherFullName = null
                    });
                }

                // Ordered by the parsed date, since the stored "dd.MM.yyyy" text does not sort by
                // time; entries without a readable date ("Bilinmiyor") come last.
                var orderedItems = items
                    .OrderBy(x => x.UsageDateDateTime ?? DateTime.MaxValue)
                    .ThenBy(x => x.PhoneNumber)
                    .ToList();

                // topLimit applies to each number separately and keeps its earliest events. For
                // example, with topLimit 10 and three numbers, up to 30 entries are kept; 0 or a
                // negative value keeps all of them.
                if (topLimit > 0)
                {
                    allItems.AddRange(orderedItems.Take(topLimit));
                }
                else
                {
                    allItems.AddRange(orderedItems);
                }
            }

            // The reported count is the total after any per-number limit.
            progress?.Report((100, "Analiz tamamlandı", $"{allItems.Count} benzersiz zaman çizgisi kaydının senkronize grafiği oluşturuldu."));

            // The per-number lists are merged and sorted again with the same key, so events from
            // different numbers are interleaved by date. Ties are broken by phone number.
            return allItems
                .OrderBy(x => x.UsageDateDateTime ?? DateTime.MaxValue)
                .ThenBy(x => x.PhoneNumber)
                .ToList();
        }
    }
}
