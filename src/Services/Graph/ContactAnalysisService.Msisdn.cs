/*
 * Builds the contact network of one phone line. It reads every call, landline, international, STH
 * and message row in which a variant of the given number appears on either side, optionally
 * limited by source file, project, date and time of day, and turns each row into a CallLogRecord.
 * It then groups the records by the normalised other party, looks up subscriber names for those
 * parties and the line itself, and returns one ContactRelation per party, highest IntensityScore
 * first. AnalysisRequest carries the call's parameters and its time filter, and ContactQueryBatch
 * holds the state the steps share. OwnerNumber must be set before any row is converted, and
 * NamesByNumber and OwnerName must be filled before BuildRelation runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Serilog;
using GartaTro.UI.Models;
using GartaTro.UI.Services.ContactAnalysis;

namespace GartaTro.UI.Services.Graph
{
    /// <summary>
    /// MSISDN/Kişi Analizi servisi.
    /// Seçili bir hattın tüm CDR, SMS/MMS ve sabit hat kayıtlarını analiz eder
    /// ve iletişim ilişkilerini (ContactRelation) oluşturur.
    /// </summary>
    public partial class ContactAnalysisService
    {
        /// <summary>
        /// MSISDN Analizi yap - tek bir hattın iletişim ağını çıkar.
        /// </summary>
        public async Task<List<ContactRelation>> AnalyzeMsisdnAsync(
            string msisdn,
            string? dataSource = null,
            string? projectName = null,
            DateTime? startDate = null,
            DateTime? endDate = null,
            TimeSpan? startTime = null,
            TimeSpan? endTime = null)
        {
            // Service is set to this instance so that MatchesTimeFilter and BuildRelation can
            // reach ParseCallDate and BuildContactRelation from inside the helper objects.
            var request = new AnalysisRequest
            {
                FileName = dataSource,
                ProjectName = projectName,
                Service = this,
                MinDate = startDate,
                MaxDate = endDate,
                MinTime = startTime,
                MaxTime = endTime,
                Msisdn = msisdn
            };

            // The suffix is added only when at least one of the four limits is set, which is the
            // same test that later decides whether the time filter runs.
            string dateFilterInfo = request.MinDate.HasValue || request.MaxDate.HasValue || request.MinTime.HasValue || request.MaxTime.HasValue
                ? " (tarih/saat filtresi uygulanıyor)"
                : "";
            Log.Information("[MSISDN-ANALIZ] '{Msisdn}' analizi başlatılıyor... Kaynak={Source}, Proje={Project}{DateFilter}",
                request.Msisdn, request.FileName ?? "ALL", request.ProjectName ?? "ALL", dateFilterInfo);

            try
            {
                var batch = new ContactQueryBatch();
                batch.Request = request;
                // The variants of the input number are the values matched against both sides of
                // every row. When GetNumberVariants yields none, no query is built and an empty
                // list is returned.
                batch.PhoneNumbers = GetNumberVariants(batch.Request.Msisdn);
                if (batch.PhoneNumbers.Count == 0)
                {
                    return new List<ContactRelation>();
                }

                // A row matches when either its own side or its other side equals any variant, so
                // both outgoing and incoming traffic is found. Nothing runs here: filters keep
                // composing until ToListAsync.
                var cdrsQuery = dbContext.GsmCalls.AsNoTracking()
                    .Where(c => (c.PhoneNumber != null && batch.PhoneNumbers.Contains(c.PhoneNumber)) || 
                               (c.OtherNumber != null && batch.PhoneNumbers.Contains(c.OtherNumber)));
                
                var messagesQuery = dbContext.Messages.AsNoTracking()
                    .Where(m => (m.PhoneNumber != null && batch.PhoneNumbers.Contains(m.PhoneNumber)) ||
                               (m.OtherNumber != null && batch.PhoneNumbers.Contains(m.OtherNumber)));

                var landlineQuery = dbContext.LandlineCalls.AsNoTracking()
                    .Where(l => (l.PhoneNumber != null && batch.PhoneNumbers.Contains(l.PhoneNumber)) ||
                               (l.OtherNumber != null && batch.PhoneNumbers.Contains(l.OtherNumber)));

                var internationalQuery = dbContext.InternationalCalls.AsNoTracking()
                    .Where(i => (i.PhoneNumber != null && batch.PhoneNumbers.Contains(i.PhoneNumber)) ||
                               (i.OtherNumber != null && batch.PhoneNumbers.Contains(i.OtherNumber)));

                var sthQuery = dbContext.SthCalls.AsNoTracking()
                    .Where(s => (s.PhoneNumber != null && batch.PhoneNumbers.Contains(s.PhoneNumber)) ||
                               (s.OtherNumber != null && batch.PhoneNumbers.Contains(s.OtherNumber)));

                // Kaynak dosya filtresi
                if (!string.IsNullOrEmpty(batch.Request.FileName))
                {
                    // The file filter is an exact equality on FileName and is applied to all five
                    // queries alike.
                    cdrsQuery = cdrsQuery.Where(c => c.FileName == batch.Request.FileName);
                    messagesQuery = messagesQuery.Where(m => m.FileName == batch.Request.FileName);
                    landlineQuery = landlineQuery.Where(l => l.FileName == batch.Request.FileName);
                    internationalQuery = internationalQuery.Where(i => i.FileName == batch.Request.FileName);
                    sthQuery = sthQuery.Where(s => s.FileName == batch.Request.FileName);
                }

                // Proje filtresi
                batch.ProjectIds = null;
                if (!string.IsNullOrEmpty(batch.Request.ProjectName))
                {
                    // Several projects can share one name, so every matching Id is kept and later
                    // used with Contains.
                    batch.ProjectIds = await dbContext.Projects.AsNoTracking()
                        .Where(p => p.ProjectName == batch.Request.ProjectName)
                        .Select(p => p.Id)
                        .ToListAsync();
                    if (batch.ProjectIds.Any())
                    {
                        // Once the project filter applies, rows with a null ProjectId are excluded
                        // as well.
                        cdrsQuery = cdrsQuery.Where(c => c.ProjectId != null && batch.ProjectIds.Contains(c.ProjectId.Value));
                        messagesQuery = messagesQuery.Where(m => m.ProjectId != null && batch.ProjectIds.Contains(m.ProjectId.Value));
                        landlineQuery = landlineQuery.Where(l => l.ProjectId != null && batch.ProjectIds.Contains(l.ProjectId.Value));
                        internationalQuery = internationalQuery.Where(i => i.ProjectId != null && batch.ProjectIds.Contains(i.ProjectId.Value));
                        sthQuery = sthQuery.Where(s => s.ProjectId != null && batch.ProjectIds.Contains(s.ProjectId.Value));
                    }
                }

                // Every project is loaded, whatever the project filter says. Nothing below reads
                // the map yet.
                batch.ProjectOwners = await dbContext.Projects.AsNoTracking()
                    .Select(p => new { p.Id, p.QueriedNumber, p.BaseFileType })
                    .ToDictionaryAsync(x => x.Id, x => (x.QueriedNumber, x.BaseFileType));

                // The normalised owner number is kept apart from the raw input. Both later serve
                // as lookup keys, and OwnerName is tried with the normalised one first.
                batch.OwnerNumber = NormalizeNumber(batch.Request.Msisdn);

                // Each of the four call tables is projected into the same nine-field ContactRow
                // shape, so that their results can be merged into one list.
                var cdrs = await cdrsQuery.Select(c => new ContactRow<int?, string, string, string, string, string, string, string, string>(c.ProjectId, c.PhoneNumber, c.OtherNumber, c.OtherFullName, c.OtherIdentityNo, c.CallDate, c.Duration, c.Type, c.FileName)).ToListAsync();
                var landlines = await landlineQuery.Select(l => new ContactRow<int?, string, string, string, string, string, string, string, string>(l.ProjectId, l.PhoneNumber, l.OtherNumber, l.OtherFullName, l.OtherIdentityNo, l.CallDate, l.Duration, l.Type, l.FileName)).ToListAsync();
                var internationals = await internationalQuery.Select(i => new ContactRow<int?, string, string, string, string, string, string, string, string>(i.ProjectId, i.PhoneNumber, i.OtherNumber, i.OtherFullName, i.OtherIdentityNo, i.CallDate, i.Duration, i.Type, i.FileName)).ToListAsync();
                var sths = await sthQuery.Select(s => new ContactRow<int?, string, string, string, string, string, string, string, string>(s.ProjectId, s.PhoneNumber, s.OtherNumber, s.OtherFullName, s.OtherIdentityNo, s.CallDate, s.Duration, s.Type, s.FileName)).ToListAsync();

                // The landline, international and STH rows are appended to the CDR list, in that
                // order, and are afterwards treated as calls.
                cdrs.AddRange(landlines);
                cdrs.AddRange(internationals);
                cdrs.AddRange(sths);

                // Messages fill the CallDate slot with MessageDate, so the time filter and the
                // later steps read them the same way as calls.
                var messages = await messagesQuery.Select(m => new ContactRow<int?, string, string, string, string, string, string, string, string>(m.ProjectId, m.PhoneNumber, m.OtherNumber, m.OtherFullName, m.OtherIdentityNo, m.MessageDate, m.Duration, m.Type, m.FileName)).ToListAsync();

                // The two Selects are lazy and run at the ToList below. By then OwnerNumber has
                // been set, which ToRecord compares against.
                var callRecords = cdrs.Select(batch.BuildCallRecord);
                var smsRecords = messages.Select(batch.BuildSmsRecord);
                var allContactRecords = callRecords.Concat(smsRecords).ToList();

                // The time filter runs in memory after loading, because CallDate is a string that
                // only ParseCallDate can turn into a date.
                if (batch.Request.MinDate.HasValue || batch.Request.MaxDate.HasValue || batch.Request.MinTime.HasValue || batch.Request.MaxTime.HasValue)
                {
                    allContactRecords = allContactRecords.Where(batch.Request.MatchesTimeFilter).ToList();
                }

                // An empty result, whether no rows matched at all or the time filter removed them
                // all, logs a warning and returns an empty list.
                if (!allContactRecords.Any())
                {
                    Log.Warning("[MSISDN-ANALIZ] '{Msisdn}' için CDR/SMS kaydı bulunamadı", batch.Request.Msisdn);
                    return new List<ContactRelation>();
                }

                // Records are grouped by the normalised other party. A call where the line is
                // PhoneNumber and B is OtherNumber, and an SMS where B is PhoneNumber and the line
                // is OtherNumber, both get the key normalised B and end up in one group.
                var relationsGrouped = allContactRecords
                    .Where(batch.HasCounterpart)
                    .GroupBy(batch.ResolveCounterpart)
                    .ToList();

                // Subscriber lookup is limited to the same projects only when the project filter
                // found IDs.
                var subscribers = dbContext.Subscribers.AsNoTracking();
                if (batch.ProjectIds != null && batch.ProjectIds.Any())
                {
                    subscribers = subscribers.Where(s => s.ProjectId != null && batch.ProjectIds.Contains(s.ProjectId.Value));
                }

                // The lookup keys are every counterpart plus the owner number in both its
                // normalised and raw form. Empty keys and duplicates are removed.
                var lookupKeys = relationsGrouped.Select(g => g.Key)
                    .Concat(new[] { batch.OwnerNumber, batch.Request.Msisdn })
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Distinct()
                    .ToList();

                // Each key is widened to its variants, so a subscriber stored under any of these
                // formats still matches.
                var numbers = lookupKeys.SelectMany(GetNumberVariants).Distinct().ToList();

                // SQLite parametre limitine takılmamak için parça parça sorgula
                var contactPairs = new List<(string PhoneNumber, string FullName)>();
                // For example, 1,234 numbers give offsets 0, 500 and 1000, which means three
                // queries of 500, 500 and 234 numbers.
                for (int offset = 0; offset < numbers.Count; offset += 500)
                {
                    var chunk = numbers.Skip(offset).Take(500).ToList();
                    // Missing name parts become empty strings, and Trim removes the space left
                    // when either part is missing.
                    var rows = await subscribers
                        .Where(s => s.PhoneNumber != null && chunk.Contains(s.PhoneNumber))
                        .Select(s => new { s.PhoneNumber, FullName = ((s.Name ?? "") + " " + (s.Surname ?? "")).Trim() })
                        .ToListAsync();
                    foreach (var row in rows)
                    {
                        if (!string.IsNullOrEmpty(row.PhoneNumber))
                        {
                            contactPairs.Add((row.PhoneNumber, row.FullName));
                        }
                    }
                }

                // Keys compare case-insensitively. Each name is stored under both the normalised
                // and the raw subscriber number, so either form finds it later.
                batch.NamesByNumber = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in contactPairs)
                {
                    // Names that SubscriberLookupService.IsPlaceholderName flags are skipped
                    // entirely and never enter the map.
                    if (!SubscriberLookupService.IsPlaceholderName(pair.FullName))
                    {
                        string normalized = NormalizeNumber(pair.PhoneNumber);
                        if (!string.IsNullOrEmpty(normalized))
                        {
                            // When several subscribers share a key, the longest name wins. A
                            // 5-character name followed by a 9-character one leaves the
                            // 9-character name, and a later name of equal length does not replace
                            // it.
                            if (!batch.NamesByNumber.TryGetValue(normalized, out var existing) || pair.FullName.Length > existing.Length)
                            {
                                batch.NamesByNumber[normalized] = pair.FullName;
                            }
                        }
                        if (!string.IsNullOrEmpty(pair.PhoneNumber))
                        {
                            if (!batch.NamesByNumber.TryGetValue(pair.PhoneNumber, out var existingRaw) || pair.FullName.Length > existingRaw.Length)
                            {
                                batch.NamesByNumber[pair.PhoneNumber] = pair.FullName;
                            }
                        }
                    }
                }

                // OwnerName takes the owner's subscriber name from NamesByNumber, first by the
                // normalised number and then by the raw input. It stays empty or null when neither
                // key is present.
                batch.NamesByNumber.TryGetValue(batch.OwnerNumber, out batch.OwnerName);
                // The raw input is tried only when the normalised key gave nothing, for example
                // when the subscriber row stored the number exactly as the user typed it.
                if (string.IsNullOrEmpty(batch.OwnerName))
                {
                    batch.NamesByNumber.TryGetValue(batch.Request.Msisdn, out batch.OwnerName);
                }

                // Each group becomes one relation. OrderByDescending is stable, so relations with
                // equal scores keep the order in which their counterparts first appeared in the
                // records.
                var result = relationsGrouped
                    .Select(batch.BuildRelation)
                    .OrderByDescending(r => r.IntensityScore)
                    .ToList();
                Log.Information("[MSISDN-ANALIZ] Analiz tamamlandı: {Count} ilişki", result.Count);
                return result;
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown with a bare throw, so callers see the original
                // exception and stack trace.
                Log.Error(ex, "[MSISDN-ANALIZ] Analiz sırasında hata oluştu");
                throw;
            }
        }

        /// <summary>Parameters of one AnalyzeMsisdnAsync call.</summary>
        private sealed class AnalysisRequest
        {
            /// <summary>
            /// Service must be assigned before MatchesTimeFilter is called, because it is
            /// dereferenced there.
            /// </summary>
            public ContactAnalysisService Service = null!;
            public string Msisdn = string.Empty;
            public string? ProjectName, FileName;
            public DateTime? MinDate, MaxDate;
            public TimeSpan? MinTime, MaxTime;

            // Same window as GetContactsForNumbersBatchAsync: inclusive whole days and inclusive
            // times of day, spanning midnight when MinTime is later than MaxTime; a record whose
            // date cannot be parsed is dropped.
            public bool MatchesTimeFilter(CallLogRecord r)
            {
                // Only the .Date parts of MinDate and MaxDate are compared, so a MinDate carrying
                // a time of 15:30 still admits a record at 00:05 on that same day.
                var d = Service.ParseCallDate(r.CallDate);
                return d.HasValue
                    && (!MinDate.HasValue || d.Value.Date >= MinDate.Value.Date)
                    && (!MaxDate.HasValue || d.Value.Date <= MaxDate.Value.Date)
                    && GartaTro.UI.Helpers.DateHelper.IsTimeInRange(d.Value.TimeOfDay, MinTime, MaxTime);
            }
        }

        /// <summary>What the steps of one AnalyzeMsisdnAsync call share.</summary>
        private sealed class ContactQueryBatch
        {
            public AnalysisRequest Request = null!;
            /// <summary>
            /// These are the variants of the input number that every query filter matches against.
            /// </summary>
            public List<string> PhoneNumbers = new();
            /// <summary>
            /// Null means no project name was given. It is the same list that later limits the
            /// subscriber lookup.
            /// </summary>
            public List<int>? ProjectIds;
            /// <summary>
            /// This is replaced by a case-insensitive dictionary once the subscriber rows have been
            /// read.
            /// </summary>
            public Dictionary<string, string> NamesByNumber = new();
            /// <summary>
            /// The value stays empty until it is set before rows are converted. ToRecord,
            /// ResolveCounterpart and HasCounterpart all compare against it.
            /// </summary>
            public string OwnerNumber = string.Empty;
            /// <summary>
            /// The value stays null until the name lookup runs, and it may remain null or empty
            /// when neither form of the number has a subscriber name.
            /// </summary>
            public string? OwnerName;
            public Dictionary<int, (string? QueriedNumber, string? BaseFileType)> ProjectOwners = new();

            /// <summary>
            /// The two builders differ only in the IsSms flag they pass to ToRecord.
            /// </summary>
            public CallLogRecord BuildCallRecord(ContactRow<int?, string, string, string, string, string, string, string, string> r) => ToRecord(r, false);
            public CallLogRecord BuildSmsRecord(ContactRow<int?, string, string, string, string, string, string, string, string> r) => ToRecord(r, true);

            // A row names only its other side, so where the line is that other side the name and
            // identity are the line's own and are dropped.
            private CallLogRecord ToRecord(ContactRow<int?, string, string, string, string, string, string, string, string> r, bool isSms)
            {
                // A row counts as the line's own when its PhoneNumber normalises to OwnerNumber.
                // For a row whose PhoneNumber is B and whose OtherNumber is the line, own is false
                // and the name and identity are set to null.
                bool own = NormalizeNumber(r.PhoneNumber) == OwnerNumber;
                return new CallLogRecord
                {
                    PhoneNumber = r.PhoneNumber ?? string.Empty, OtherNumber = r.OtherNumber ?? string.Empty,
                    OtherFullName = own ? r.OtherFullName : null, OtherIdentityNo = own ? r.OtherIdentityNo : null,
                    CallDate = r.CallDate, Duration = r.Duration, Type = r.Type, IsSms = isSms, FileName = r.FileName
                };
            }

            // The counterpart is the normalised side that is not the line.
            public string ResolveCounterpart(CallLogRecord r) => NormalizeNumber(NormalizeNumber(r.PhoneNumber) == OwnerNumber ? r.OtherNumber : r.PhoneNumber);

            /// <summary>
            /// Records whose other side is empty, or that normalise to the line itself, as in a
            /// call to its own number, are left out before grouping.
            /// </summary>
            public bool HasCounterpart(CallLogRecord r) => ResolveCounterpart(r) is { Length: > 0 } k && k != OwnerNumber;

            /// <summary>
            /// Each group is handed to BuildContactRelation together with the owner number, the
            /// group key, its records, the file filter, the name map and the owner name, which the
            /// steps above must already have filled.
            /// </summary>
            public ContactRelation BuildRelation(IGrouping<string, CallLogRecord> g) =>
                Request.Service.BuildContactRelation(OwnerNumber, g.Key, g.ToList(), Request.FileName, NamesByNumber, OwnerName);
        }
    }

    /// <summary>One record row as the queries above read it; stands in for an anonymous type.</summary>
    public sealed record ContactRow<T1, T2, T3, T4, T5, T6, T7, T8, T9>(
        T1 ProjectId, T2 PhoneNumber, T3 OtherNumber, T4 OtherFullName, T5 OtherIdentityNo, T6 CallDate, T7 Duration, T8 Type, T9 FileName);
}
