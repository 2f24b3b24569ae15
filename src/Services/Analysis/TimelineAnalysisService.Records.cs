/*
 * Builds one time-ordered list of a subscriber's communication records by reading GSM calls,
 * messages, GPRS sessions, WAP sessions and landline, international and STH calls from the
 * database. The search term picks the projects to read from, and the optional target numbers are
 * expanded into their prefix variants to narrow each query. Names come from a subscriber name
 * dictionary built first. Every source has its own try block, so one failing source is logged and
 * the rest still add their rows. Date filtering happens in memory after loading, and the merged
 * list is sorted and optionally cut to a maximum count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using App.Strings;
using Serilog;

namespace GartaTro.UI.Services.Analysis
{
    /// <summary>
    /// Abone iletişim kayıtlarını (GSM, WAP, GPRS, Mesaj) cronolojik sırada sunan analiz servisi.
    /// </summary>
    public partial class TimelineAnalysisService : ITimelineAnalysisService
    {
        /// <summary>
        /// Returns a result whose Records list is sorted by parsed date, with TotalRecordsFound
        /// taken before any limit; maxRecords of zero or less means no limit, and progress is
        /// reported at 10, 20, 35, 55, 75, 92 and 100 percent.
        /// </summary>
        public async Task<TimelineAnalysisResult> GetTimelineRecordsAsync(string searchTerm, DateTime startDateFilter, DateTime endDateFilter, int maxRecords = 0, IProgress<(int Progress, string Message)>? progress = null, List<string>? customTargetNumbers = null)
        {
            progress?.Report((10, StringTable.GetStringSlot3159()));

            // One context serves every query in the method and is disposed when the method
            // returns, so no query result may be enumerated lazily after that point; each query is
            // materialized with ToListAsync.
            await using var context = await dbContextFactory.CreateDbContextAsync();

            var resultRecords = new List<TimelineRecord>();

            List<int> targetProjectIds = new List<int>();
            // An empty term or one equal to the string-table value skips project lookup; a term
            // that matches no project also leaves the list empty, and an empty list means no
            // project filter is applied anywhere below.
            if (!string.IsNullOrEmpty(searchTerm) && searchTerm != StringTable.GetStringSlot3082())
            {
                // Exact equality on any of the three columns, so one term can select several
                // projects.
                targetProjectIds = await context.Projects
                    .Where(p => p.ProjectName == searchTerm || p.FileName == searchTerm || p.Title == searchTerm)
                    .Select(p => p.Id)
                    .ToListAsync();
            }

            // The set ignores case and drops duplicates, so the same variant produced by two
            // inputs is stored once.
            var normalizedNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (customTargetNumbers != null && customTargetNumbers.Any())
            {
                foreach (var num in customTargetNumbers)
                {
                    if (!string.IsNullOrWhiteSpace(num))
                    {
                        // The trimmed raw input is always kept so that numbers stored in their
                        // original form still match even when normalization changes them.
                        var trimmed = num.Trim();
                        normalizedNumbers.Add(trimmed);
                        
                        // When NormalizeNumber yields a non-empty N, the set gains N, +90N, 90N
                        // and 0N, so one input gives up to five entries counting the raw form; an
                        // input that normalizes to empty only contributes its trimmed form.
                        string normalized = NormalizeNumber(trimmed);
                        if (!string.IsNullOrEmpty(normalized))
                        {
                            normalizedNumbers.Add(normalized);
                            normalizedNumbers.Add("+90" + normalized);
                            normalizedNumbers.Add("90" + normalized);
                            normalizedNumbers.Add("0" + normalized);
                        }
                    }
                }
            }
            // A plain list is what the LINQ Contains calls below translate into an IN list for the
            // database.
            var normalizedTargets = normalizedNumbers.ToList();

            progress?.Report((20, StringTable.GetStringSlot3160()));

            // Abone isim sözlüğü
            var subscriberNameDict = new Dictionary<string, string>();
            // Any failure here is only logged as a warning; the dictionary keeps whatever entries
            // were added before the failure and name resolution below works with that.
            try
            {
                IQueryable<Subscriber> subQuery = context.Subscribers.AsQueryable();
                if (targetProjectIds.Any())
                {
                    // Rows with no ProjectId are kept in every project-filtered query in this
                    // method, so unassigned data always joins the selected projects.
                    subQuery = subQuery.Where(s => s.ProjectId == null || targetProjectIds.Contains(s.ProjectId.Value));
                }

                List<Subscriber> subscribers;
                if (normalizedTargets.Any())
                {
                    subscribers = new List<Subscriber>();
                    // Splitting keeps each query's Contains list at 50 values at most; for example
                    // 120 variants run as three queries of 50, 50 and 20 and the results are
                    // appended.
                    var chunks = normalizedTargets.Chunk(50).ToList();
                    foreach (var chunk in chunks)
                    {
                        var c = chunk.ToList();
                        var chunkResult = await subQuery.Where(s => c.Contains(s.PhoneNumber)).ToListAsync();
                        subscribers.AddRange(chunkResult);
                    }
                }
                else
                {
                    subscribers = await subQuery.ToListAsync();
                }

                // Only subscribers with a phone number are indexed, because the number is the
                // dictionary key; this dictionary uses the default case-sensitive comparer, unlike
                // the target set.
                foreach (var s in subscribers)
                {
                    if (!string.IsNullOrEmpty(s.PhoneNumber))
                    {
                        var name = $"{s.Name} {s.Surname}".Trim();
                        // A subscriber with both name parts blank gets the unavailable label
                        // instead of an empty string.
                        if (string.IsNullOrEmpty(name)) name = Strings.Subscriber_Unavailable;
                        
                        // The raw key is overwritten on duplicates, so the last subscriber read
                        // for a number wins.
                        subscriberNameDict[s.PhoneNumber] = name;

                        // Normalize varyasyonu
                        string normalized = NormalizeNumber(s.PhoneNumber);
                        // The normalized key is only added when absent, so it never replaces an
                        // entry already stored for that exact key.
                        if (!string.IsNullOrEmpty(normalized) && !subscriberNameDict.ContainsKey(normalized))
                        {
                            subscriberNameDict[normalized] = name;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failure leaves the rest of the timeline working; records are still produced,
                // only with fewer resolved names.
                Log.Warning(ex, StringTable.GetStringSlot3161());
            }

            DateTime pStart = startDateFilter;
            // A missing start or one before 1990 becomes the first day of 1990, which keeps the
            // lower bound usable in the comparisons below.
            if (pStart == default || pStart == DateTime.MinValue || pStart.Year < 1990)
                pStart = new DateTime(1990, 1, 1);
            else if (pStart.TimeOfDay == TimeSpan.Zero)
                pStart = pStart.Date;

            DateTime pEndRaw = endDateFilter;
            DateTime pEnd;
            // A missing or pre-1990 end becomes ten years from today, so records dated slightly in
            // the future are not dropped.
            if (pEndRaw == default || pEndRaw == DateTime.MinValue || pEndRaw.Year < 1990)
            {
                pEnd = DateTime.Today.AddYears(10);
            }
            else if (pEndRaw.TimeOfDay == TimeSpan.Zero)
            {
                // An end value at exactly midnight is read as a whole day: day D at 00:00 becomes
                // D plus one day minus one tick, which is 23:59:59.9999999 of D, so that day's
                // records stay inside the inclusive range.
                pEnd = pEndRaw.Date.AddDays(1).AddTicks(-1);
            }
            else
            {
                pEnd = pEndRaw;
            }

            progress?.Report((35, StringTable.GetStringSlot3162()));

            // 1. GSM (Arama) Kayıtlarını Çek
            try
            {
                // GSM calls follow the same pattern used for messages and GPRS: optional project
                // filter, then either chunked number queries or one full load, then in-memory date
                // filtering.
                IQueryable<CdrRecord> gsmQuery = context.GsmCalls.AsQueryable();
                if (targetProjectIds.Any())
                {
                    gsmQuery = gsmQuery.Where(g => g.ProjectId == null || targetProjectIds.Contains(g.ProjectId.Value));
                }

                var gsmRecords = new List<CallRecordRow>();
                // With target numbers, a call matches when either its own number or the other
                // party's number is among the variants, so calls in both directions are found.
                if (normalizedTargets.Any())
                {
                    var chunks = normalizedTargets.Chunk(50).ToList();
                    foreach (var chunk in chunks)
                    {
                        var c = chunk.ToList();
                        var chunkResult = await gsmQuery
                            .Where(g => c.Contains(g.PhoneNumber) || c.Contains(g.OtherNumber))
                            .Select(g => new CallRecordRow
                            {
                                Id = g.Id,
                                PhoneNumber = g.PhoneNumber,
                                OtherNumber = g.OtherNumber,
                                OtherFullName = g.OtherFullName,
                                CallDate = g.CallDate,
                                Type = g.Type,
                                Duration = g.Duration,
                                BaseNumber = g.BaseNumber,
                                BaseCity = g.BaseCity,
                                BaseDistrict = g.BaseDistrict,
                                BaseAddress = g.BaseAddress
                            })
                            .ToListAsync();
                        gsmRecords.AddRange(chunkResult);
                    }

                    // Proje filtresiyle sonuç yoksa filtresiz tekrar dene
                    if (!gsmRecords.Any() && targetProjectIds.Any())
                    {
                        // The retry runs only when the whole project-filtered targeted search
                        // found nothing; it starts from context.GsmCalls, so it drops the project
                        // filter but keeps the same number chunks.
                        foreach (var chunk in chunks)
                        {
                            var c = chunk.ToList();
                            var chunkResult = await context.GsmCalls
                                .Where(g => c.Contains(g.PhoneNumber) || c.Contains(g.OtherNumber))
                                .Select(g => new CallRecordRow
                                {
                                    Id = g.Id,
                                    PhoneNumber = g.PhoneNumber,
                                    OtherNumber = g.OtherNumber,
                                    OtherFullName = g.OtherFullName,
                                    CallDate = g.CallDate,
                                    Type = g.Type,
                                    Duration = g.Duration,
                                    BaseNumber = g.BaseNumber,
                                    BaseCity = g.BaseCity,
                                    BaseDistrict = g.BaseDistrict,
                                    BaseAddress = g.BaseAddress
                                })
                                .ToListAsync();
                            gsmRecords.AddRange(chunkResult);
                        }
                    }

                    // A row can come back from more than one chunk, for example when its
                    // PhoneNumber is in the first chunk and its OtherNumber in the second; keeping
                    // the first row per Id removes those repeats.
                    gsmRecords = gsmRecords.GroupBy(r => r.Id).Select(grp => grp.First()).ToList();
                }
                else
                {
                    // Without target numbers every call row in the project scope is loaded,
                    // because the date range is only checked after loading.
                    gsmRecords = await gsmQuery
                        .Select(g => new CallRecordRow
                        {
                            Id = g.Id,
                            PhoneNumber = g.PhoneNumber,
                            OtherNumber = g.OtherNumber,
                            OtherFullName = g.OtherFullName,
                            CallDate = g.CallDate,
                            Type = g.Type,
                            Duration = g.Duration,
                            BaseNumber = g.BaseNumber,
                            BaseCity = g.BaseCity,
                            BaseDistrict = g.BaseDistrict,
                            BaseAddress = g.BaseAddress
                        })
                        .ToListAsync();
                }


                // Dates are text that ParseDateValue turns into a nullable value, so the range
                // check has to happen here in memory rather than in the database query.
                foreach (var rec in gsmRecords)
                {
                    var dt = ParseDateValue(rec.CallDate);
                    // Rows whose date cannot be parsed are dropped along with out-of-range rows;
                    // both bounds are inclusive.
                    if (dt == null || dt.Value < pStart || dt.Value > pEnd) continue;

                    // A call needs at least its own number or a base station number to be placed
                    // on the timeline.
                    if (string.IsNullOrWhiteSpace(rec.PhoneNumber) && string.IsNullOrWhiteSpace(rec.BaseNumber)) continue;

                    // The other party's stored full name is passed along with the dictionary so
                    // ResolveContactName can choose among them.
                    string subscriberName = ResolveContactName(rec.PhoneNumber, rec.OtherFullName, subscriberNameDict);
                    
                    // City, district and neighbourhood are derived from the base station columns
                    // and the base number, and FormatLocation joins the same three parts into the
                    // display text.
                    var (city, district, mahalle) = GartaTro.UI.Services.Excel.BaseStationParser.ExtractLocationHierarchy(rec.BaseCity, rec.BaseDistrict, rec.BaseAddress, rec.BaseNumber);

                    // The original date text is kept for display while DateObj drives sorting; an
                    // empty call type falls back to a string-table label, and the description puts
                    // the other number first and adds the other name only when one is stored.
                    resultRecords.Add(new TimelineRecord
                    {
                        DateObj = dt,
                        DateString = rec.CallDate ?? dt.Value.ToString(StringTable.CachedString621()),
                        PhoneNumber = rec.PhoneNumber ?? StringTable.CachedString674(),
                        SubscriberName = subscriberName,
                        RecordType = string.IsNullOrEmpty(rec.Type) ? StringTable.GetStringSlot3163() : rec.Type,
                        Description = $"{StringTable.GetStringSlot3164()}{rec.OtherNumber}{(!string.IsNullOrEmpty(rec.OtherFullName) ? $"{StringTable.CachedString682()}{rec.OtherFullName}{StringTable.CachedString683()}" : StringTable.CachedString628())}",
                        DurationOrSize = rec.Duration ?? Strings.Common_0_Seconds,
                        BaseStation = rec.BaseNumber ?? StringTable.CachedString628(),
                        City = city,
                        District = district,
                        Mahalle = mahalle,
                        Location = FormatLocation(city, district, mahalle)
                    });
                }
            }
            catch (Exception ex)
            {
                // Logged as an error and swallowed, so the message, GPRS and later sections still
                // run with whatever GSM rows were already added.
                Log.Error(ex, StringTable.GetStringSlot3165());
            }

            progress?.Report((55, StringTable.GetStringSlot3166()));

            // 2. Mesaj Kayıtlarını Çek
            try
            {
                // Messages use the same two-sided number match, retry and Id de-duplication as GSM
                // calls, but carry no duration or base station data.
                IQueryable<MessageRecord> msgQuery = context.Messages.AsQueryable();
                if (targetProjectIds.Any())
                {
                    msgQuery = msgQuery.Where(m => m.ProjectId == null || targetProjectIds.Contains(m.ProjectId.Value));
                }

                var msgRecords = new List<MessageEntry>();
                if (normalizedTargets.Any())
                {
                    var chunks = normalizedTargets.Chunk(50).ToList();
                    foreach (var chunk in chunks)
                    {
                        var c = chunk.ToList();
                        var chunkResult = await msgQuery
                            .Where(m => c.Contains(m.PhoneNumber) || c.Contains(m.OtherNumber))
                            .Select(m => new MessageEntry
                            {
                                Id = m.Id,
                                PhoneNumber = m.PhoneNumber,
                                OtherNumber = m.OtherNumber,
                                OtherFullName = m.OtherFullName,
                                MessageDate = m.MessageDate,
                                Type = m.Type
                            })
                            .ToListAsync();
                        msgRecords.AddRange(chunkResult);
                    }

                    // Proje filtresiyle sonuç yoksa filtresiz tekrar dene
                    if (!msgRecords.Any() && targetProjectIds.Any())
                    {
                        // Same rule as for calls: only an entirely empty project-filtered result
                        // triggers the unfiltered retry with the same number chunks.
                        foreach (var chunk in chunks)
                        {
                            var c = chunk.ToList();
                            var chunkResult = await context.Messages
                                .Where(m => c.Contains(m.PhoneNumber) || c.Contains(m.OtherNumber))
                                .Select(m => new MessageEntry
                                {
                                    Id = m.Id,
                                    PhoneNumber = m.PhoneNumber,
                                    OtherNumber = m.OtherNumber,
                                    OtherFullName = m.OtherFullName,
                                    MessageDate = m.MessageDate,
                                    Type = m.Type
                                })
                                .ToListAsync();
                            msgRecords.AddRange(chunkResult);
                        }
                    }

                    // Removes rows repeated across chunks, keeping one per Id.
                    msgRecords = msgRecords.GroupBy(r => r.Id).Select(grp => grp.First()).ToList();
                }
                else
                {
                    msgRecords = await msgQuery
                        .Select(m => new MessageEntry
                        {
                            Id = m.Id,
                            PhoneNumber = m.PhoneNumber,
                            OtherNumber = m.OtherNumber,
                            OtherFullName = m.OtherFullName,
                            MessageDate = m.MessageDate,
                            Type = m.Type
                        })
                        .ToListAsync();
                }


                foreach (var rec in msgRecords)
                {
                    var dt = ParseDateValue(rec.MessageDate);
                    if (dt == null || dt.Value < pStart || dt.Value > pEnd) continue;

                    // Messages are skipped only when both the own and the other number are blank;
                    // there is no base station to fall back on.
                    if (string.IsNullOrWhiteSpace(rec.PhoneNumber) && string.IsNullOrWhiteSpace(rec.OtherNumber)) continue;

                    string subscriberName = ResolveContactName(rec.PhoneNumber, rec.OtherFullName, subscriberNameDict);

                    // Message entries get a fixed text-message label as size, a fixed base station
                    // text and no city, district or neighbourhood values.
                    resultRecords.Add(new TimelineRecord
                    {
                        DateObj = dt,
                        DateString = rec.MessageDate ?? dt.Value.ToString(StringTable.CachedString621()),
                        PhoneNumber = rec.PhoneNumber ?? StringTable.CachedString674(),
                        SubscriberName = subscriberName,
                        RecordType = string.IsNullOrEmpty(rec.Type) ? StringTable.GetStringSlot3167() : rec.Type,
                        Description = $"{StringTable.GetStringSlot3164()}{rec.OtherNumber}{(!string.IsNullOrEmpty(rec.OtherFullName) ? $"{StringTable.CachedString682()}{rec.OtherFullName}{StringTable.CachedString683()}" : StringTable.CachedString628())}",
                        DurationOrSize = Strings.Timeline_Text_Message,
                        BaseStation = StringTable.CachedString628(),
                        Location = StringTable.CachedString674()
                    });
                }
            }
            catch (Exception ex)
            {
                // Failure here keeps the GSM rows and lets the GPRS section run.
                Log.Error(ex, StringTable.GetStringSlot3168());
            }

            progress?.Report((75, StringTable.GetStringSlot3169()));

            // 3. GPRS Kayıtlarını Çek
            try
            {
                // GPRS rows are matched only on the subscriber's own number, since a session has
                // no other party.
                IQueryable<InternetGprsRecord> gprsQuery = context.InternetGprs.AsQueryable();
                if (targetProjectIds.Any())
                {
                    gprsQuery = gprsQuery.Where(g => g.ProjectId == null || targetProjectIds.Contains(g.ProjectId.Value));
                }

                var gprsRecords = new List<GprsRow>();
                if (normalizedTargets.Any())
                {
                    var chunks = normalizedTargets.Chunk(50).ToList();
                    foreach (var chunk in chunks)
                    {
                        var c = chunk.ToList();
                        var chunkResult = await gprsQuery
                            .Where(g => c.Contains(g.PhoneNumber))
                            .Select(g => new GprsRow
                            {
                                Id = g.Id,
                                PhoneNumber = g.PhoneNumber,
                                AccessDate = g.AccessDate,
                                SourceIP = g.SourceIP,
                                Duration = g.Duration,
                                UploadSize = g.UploadSize,
                                DownloadSize = g.DownloadSize,
                                BaseNumber = g.BaseNumber,
                                BaseCity = g.BaseCity,
                                BaseDistrict = g.BaseDistrict,
                                BaseAddress = g.BaseAddress
                            })
                            .ToListAsync();
                        gprsRecords.AddRange(chunkResult);
                    }

                    // Proje filtresiyle sonuç yoksa filtresiz tekrar dene
                    if (!gprsRecords.Any() && targetProjectIds.Any())
                    {
                        // Same retry rule as above: it runs only when the project-filtered result
                        // was empty.
                        foreach (var chunk in chunks)
                        {
                            var c = chunk.ToList();
                            var chunkResult = await context.InternetGprs
                                .Where(g => c.Contains(g.PhoneNumber))
                                .Select(g => new GprsRow
                                {
                                    Id = g.Id,
                                    PhoneNumber = g.PhoneNumber,
                                    AccessDate = g.AccessDate,
                                    SourceIP = g.SourceIP,
                                    Duration = g.Duration,
                                    UploadSize = g.UploadSize,
                                    DownloadSize = g.DownloadSize,
                                    BaseNumber = g.BaseNumber,
                                    BaseCity = g.BaseCity,
                                    BaseDistrict = g.BaseDistrict,
                                    BaseAddress = g.BaseAddress
                                })
                                .ToListAsync();
                            gprsRecords.AddRange(chunkResult);
                        }
                    }

                    // Keeps one row per Id after chunked loading.
                    gprsRecords = gprsRecords.GroupBy(r => r.Id).Select(grp => grp.First()).ToList();
                }
                else
                {
                    gprsRecords = await gprsQuery
                        .Select(g => new GprsRow
                        {
                            Id = g.Id,
                            PhoneNumber = g.PhoneNumber,
                            AccessDate = g.AccessDate,
                            SourceIP = g.SourceIP,
                            Duration = g.Duration,
                            UploadSize = g.UploadSize,
                            DownloadSize = g.DownloadSize,
                            BaseNumber = g.BaseNumber,
                            BaseCity = g.BaseCity,
                            BaseDistrict = g.BaseDistrict,
                            BaseAddress = g.BaseAddress
                        })
                        .ToListAsync();
                }


                foreach (var rec in gprsRecords)
                {
                    var dt = ParseDateValue(rec.AccessDate);
                    if (dt == null || dt.Value < pStart || dt.Value > pEnd) continue;

                    // As with calls, a session needs its own number or a base station number to be
                    // kept.
                    if (string.IsNullOrWhiteSpace(rec.PhoneNumber) && string.IsNullOrWhiteSpace(rec.BaseNumber)) continue;

                    string subscriberName = ResolveContactName(rec.PhoneNumber, null, subscriberNameDict);
                    // Missing sizes count as zero, so 1200 uploaded with no download recorded
                    // gives 1200 bytes for FormatFileSize.
                    long totalBytes = (rec.UploadSize ?? 0) + (rec.DownloadSize ?? 0);

                    var (city, district, mahalle) = GartaTro.UI.Services.Excel.BaseStationParser.ExtractLocationHierarchy(rec.BaseCity, rec.BaseDistrict, rec.BaseAddress, rec.BaseNumber);

                    // GPRS entries always get the same string-table type label; the description
                    // carries the source IP or a placeholder when none is stored.
                    resultRecords.Add(new TimelineRecord
                    {
                        DateObj = dt,
                        DateString = rec.AccessDate ?? dt.Value.ToString(StringTable.CachedString621()),
                        PhoneNumber = rec.PhoneNumber ?? StringTable.CachedString674(),
                        SubscriberName = subscriberName,
                        RecordType = StringTable.GetStringSlot3120(),
                        Description = $"{StringTable.GetStringSlot3170()}{rec.SourceIP ?? StringTable.CachedString674()}",
                        DurationOrSize = FormatFileSize(totalBytes),
                        BaseStation = rec.BaseNumber ?? StringTable.CachedString628(),
                        City = city,
                        District = district,
                        Mahalle = mahalle,
                        Location = FormatLocation(city, district, mahalle)
                    });
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so the WAP and fixed-line section still runs.
                Log.Error(ex, StringTable.GetStringSlot3171());
            }

            // 4. WAP, Sabit Hat (landline), Uluslararası (intl) ve STH Kayıtlarını Çek
            try
            {
                // These four sources are read without change tracking and each through one query,
                // without the chunking or unfiltered retry used above.
                var wapQuery = context.InternetWap.AsNoTracking();
                var landlineCalls = context.LandlineCalls.AsNoTracking();
                var internationalCalls = context.InternationalCalls.AsNoTracking();
                var sthCalls = context.SthCalls.AsNoTracking();

                if (targetProjectIds.Any())
                {
                    wapQuery = wapQuery.Where(w => w.ProjectId == null || targetProjectIds.Contains(w.ProjectId.Value));
                    landlineCalls = landlineCalls.Where(l => l.ProjectId == null || targetProjectIds.Contains(l.ProjectId.Value));
                    internationalCalls = internationalCalls.Where(i => i.ProjectId == null || targetProjectIds.Contains(i.ProjectId.Value));
                    sthCalls = sthCalls.Where(s => s.ProjectId == null || targetProjectIds.Contains(s.ProjectId.Value));
                }

                // The whole variant list goes into each Contains at once; WAP matches only its own
                // number, while the three call tables match either side.
                if (normalizedTargets.Any())
                {
                    wapQuery = wapQuery.Where(w => normalizedTargets.Contains(w.PhoneNumber));
                    landlineCalls = landlineCalls.Where(l => normalizedTargets.Contains(l.PhoneNumber) || normalizedTargets.Contains(l.OtherNumber));
                    internationalCalls = internationalCalls.Where(i => normalizedTargets.Contains(i.PhoneNumber) || normalizedTargets.Contains(i.OtherNumber));
                    sthCalls = sthCalls.Where(s => normalizedTargets.Contains(s.PhoneNumber) || normalizedTargets.Contains(s.OtherNumber));
                }

                // WAP rows are loaded as full entities rather than a projection, then filtered by
                // date in memory.
                var wapRecords = await wapQuery.ToListAsync();

                // Unlike GSM and GPRS, WAP rows are not skipped when both the number and base
                // number are blank.
                foreach (var rec in wapRecords)
                {
                    var dt = ParseDateValue(rec.AccessDate);
                    if (dt == null || dt.Value < pStart || dt.Value > pEnd) continue;

                    string subscriberName = ResolveContactName(rec.PhoneNumber, null, subscriberNameDict);
                    // Missing upload or download sizes count as zero here as well.
                    long totalBytes = (rec.UploadSize ?? 0) + (rec.DownloadSize ?? 0);

                    var (city, district, mahalle) = GartaTro.UI.Services.Excel.BaseStationParser.ExtractLocationHierarchy(rec.BaseCity, rec.BaseDistrict, rec.BaseAddress, rec.BaseNumber);

                    resultRecords.Add(new TimelineRecord
                    {
                        DateObj = dt,
                        DateString = rec.AccessDate ?? dt.Value.ToString(StringTable.CachedString621()),
                        PhoneNumber = rec.PhoneNumber ?? StringTable.CachedString674(),
                        SubscriberName = subscriberName,
                        RecordType = StringTable.GetStringSlot3121(),
                        Description = $"{StringTable.GetStringSlot3170()}{rec.SourceIP ?? StringTable.CachedString674()}",
                        DurationOrSize = FormatFileSize(totalBytes),
                        BaseStation = rec.BaseNumber ?? StringTable.CachedString628(),
                        City = city,
                        District = district,
                        Mahalle = mahalle,
                        Location = FormatLocation(city, district, mahalle)
                    });
                }

                // Each fixed-line source is projected into the same anonymous shape with a Kind
                // label, so the three lists can be concatenated and handled by one loop.
                var landlineList = await landlineCalls
                    .Select(l => new 
                    { 
                        l.PhoneNumber, 
                        l.OtherNumber, 
                        l.OtherFullName, 
                        l.CallDate, 
                        l.Type, 
                        l.Duration, 
                        Kind = Strings.Timeline_Landline_Call 
                    })
                    .ToListAsync();

                var intlList = await internationalCalls
                    .Select(i => new 
                    { 
                        i.PhoneNumber, 
                        i.OtherNumber, 
                        i.OtherFullName, 
                        i.CallDate, 
                        i.Type, 
                        i.Duration, 
                        Kind = StringTable.GetStringSlot3172() 
                    })
                    .ToListAsync();

                var sthList = await sthCalls
                    .Select(s => new 
                    { 
                        s.PhoneNumber, 
                        s.OtherNumber, 
                        s.OtherFullName, 
                        s.CallDate, 
                        s.Type, 
                        s.Duration, 
                        Kind = StringTable.GetStringSlot3173() 
                    })
                    .ToListAsync();

                // Rows stay in landline, international, STH order, which is also their order for
                // equal dates after the stable sort below.
                var combinedFixed = landlineList.Concat(intlList).Concat(sthList);

                foreach (var rec in combinedFixed)
                {
                    var dt = ParseDateValue(rec.CallDate);
                    if (dt == null || dt.Value < pStart || dt.Value > pEnd) continue;

                    // The other party's stored name is passed for name resolution as with GSM
                    // calls.
                    string subscriberName = ResolveContactName(rec.PhoneNumber, rec.OtherFullName, subscriberNameDict);

                    // RecordType is the Kind label alone when the call type is empty, otherwise
                    // the label followed by the type inside the string-table wrappers; these rows
                    // have no base station or location.
                    resultRecords.Add(new TimelineRecord
                    {
                        DateObj = dt,
                        DateString = rec.CallDate ?? dt.Value.ToString(StringTable.CachedString621()),
                        PhoneNumber = rec.PhoneNumber ?? StringTable.CachedString674(),
                        SubscriberName = subscriberName,
                        RecordType = string.IsNullOrEmpty(rec.Type) ? rec.Kind : $"{rec.Kind}{StringTable.CachedString682()}{rec.Type}{StringTable.CachedString683()}",
                        Description = $"{StringTable.GetStringSlot3164()}{rec.OtherNumber}{(!string.IsNullOrEmpty(rec.OtherFullName) ? $"{StringTable.CachedString682()}{rec.OtherFullName}{StringTable.CachedString683()}" : StringTable.CachedString628())}",
                        DurationOrSize = rec.Duration ?? Strings.Common_0_Seconds,
                        BaseStation = StringTable.CachedString628(),
                        Location = StringTable.CachedString674()
                    });
                }
            }
            catch (Exception ex)
            {
                // One try covers WAP and all fixed-line sources, so a failure in a later query
                // leaves WAP rows already added in place but skips the rest of this section.
                Log.Error(ex, StringTable.GetStringSlot3174());
            }

            progress?.Report((92, $"{StringTable.GetStringSlot3175()}{resultRecords.Count:N0}{StringTable.GetStringSlot3176()}"));

            // The total is taken before limiting so callers can show how many rows matched in all.
            int totalFound = resultRecords.Count;
            // OrderBy is stable, so records with the same date keep their insertion order: GSM,
            // messages, GPRS, WAP, landline, international, STH; no null dates reach this point
            // because unparsed rows were skipped.
            var finalRecords = resultRecords.OrderBy(r => r.DateObj).ToList();

            // With maxRecords of 1000 and 1500 matches, the 1000 earliest records are returned;
            // zero or a negative value returns the full sorted list.
            var limitedRecords = maxRecords > 0 ? finalRecords.Take(maxRecords).ToList() : finalRecords;

            progress?.Report((100, $"{StringTable.GetStringSlot3177()}{totalFound:N0}{StringTable.GetStringSlot3178()}"));

            // HasMoreRecords is true only when a limit was set and cut rows off, as in the 1500
            // matches with limit 1000 case.
            return new TimelineAnalysisResult
            {
                Records = limitedRecords,
                TotalRecordsFound = totalFound,
                HasMoreRecords = maxRecords > 0 && totalFound > maxRecords
            };
        }
    }
}
