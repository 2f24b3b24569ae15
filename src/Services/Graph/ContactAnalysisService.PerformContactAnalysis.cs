/*
 * Builds, for each seed phone number, a list of counterpart contacts drawn from stored call and
 * message records, one row per counterpart. Seeds are trimmed and expanded to raw and normalized
 * spellings, and those spellings drive chunked queries over four call sources and the message
 * source, narrowed by record file name and by the projects whose name equals FirstNumber. Fetched
 * rows are turned so the seed side is the source, converted to ContactRelation objects, optionally
 * filtered by date and time of day through a local function, and collapsed per normalized
 * counterpart. Subscriber names are looked up in chunks for every number seen on either side of
 * the fetched rows. Any exception is logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GartaTro.UI.Models;
using GartaTro.UI.Services.ContactAnalysis;

namespace GartaTro.UI.Services.Graph
{
    public partial class ContactAnalysisService
    {
        /// <summary>
        /// Returns a dictionary keyed case-insensitively by every distinct trimmed seed from
        /// PhoneNumbers, each mapped to a list that may be empty. FirstNumber is compared with
        /// project names and SecondNumber with record file names, and either is ignored when null
        /// or empty. The four date and time bounds apply only in the per-seed filtering near the
        /// end.
        /// </summary>
        public async Task<Dictionary<string, List<ContactRelation>>> PerformContactAnalysisAsync(string? FirstNumber, string? SecondNumber, DateTime? StartDate, DateTime? EndDate, TimeSpan? StartTime, TimeSpan? EndTime, IEnumerable<string> PhoneNumbers)
        {
            var relationsByNumber = new Dictionary<string, List<ContactRelation>>(StringComparer.OrdinalIgnoreCase);
            // Blank and whitespace-only entries are dropped, and Distinct runs after Trim, so "
            // 555 " and "555" become one seed.
            var numbers = PhoneNumbers
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n.Trim())
                .Distinct()
                .ToList();

            // Nothing is queried for an empty seed list; the caller gets an empty dictionary.
            if (numbers.Count == 0) return relationsByNumber;

            // Every seed gets an entry up front, so a seed with no matching records still appears
            // with an empty list.
            foreach (var seed in numbers)
                relationsByNumber[seed] = new List<ContactRelation>();

            try
            {
                // Each seed maps to the set of spellings that are searched: the trimmed input plus
                // its normalized form when NormalizeNumber returns a non-empty value. These sets
                // later decide which fetched rows belong to which seed.
                var contactsByNumber = numbers.ToDictionary(n => n, n =>
                {
                    var variants = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { n };
                    var normalized = NormalizeNumber(n);
                    if (!string.IsNullOrEmpty(normalized))
                        variants.Add(normalized);
                    return variants;
                });

                var aliases = numbers.ToDictionary(n => n, n => NormalizeNumber(n));

                // Flattens all seeds' spellings into one distinct list; this list, not the seeds,
                // is what the chunked record queries search.
                var keys = contactsByNumber.Values
                    .SelectMany(s => s)
                    .Distinct()
                    .ToList();

                // Resolve Project IDs for the loaded HTS files
                List<int>? ProjectIdList = null;
                // When no project carries this name the list stays empty, and the project filter
                // below is then skipped, so records from every project are searched.
                if (!string.IsNullOrEmpty(FirstNumber))
                {
                    ProjectIdList = await dbContext.Projects
                        .AsNoTracking()
                        .Where(p => p.ProjectName == FirstNumber)
                        .Select(p => p.Id)
                        .ToListAsync();
                }

                // Loads id, queried number and base file type for every project, unfiltered, so a
                // project number can be resolved for any project id a record carries.
                var ProjectOwnerMap = await dbContext.Projects
                    .AsNoTracking()
                    .Select(p => new { p.Id, p.QueriedNumber, p.BaseFileType })
                    .ToDictionaryAsync(p => p.Id, p => (p.QueriedNumber, p.BaseFileType));

                // The five record queries are only composed here; nothing runs against the
                // database until ToListAsync in the chunk loop, so the filters added next become
                // part of each query.
                var cdrRecords = dbContext.GsmCalls.AsNoTracking().AsQueryable();
                var messageRecords = dbContext.Messages.AsNoTracking().AsQueryable();
                var landlineCallRecords = dbContext.LandlineCalls.AsNoTracking().AsQueryable();
                var internationalCallRecords = dbContext.InternationalCalls.AsNoTracking().AsQueryable();
                var otherCallRecords = dbContext.SthCalls.AsNoTracking().AsQueryable();

                if (!string.IsNullOrEmpty(SecondNumber))
                {
                    // Only records whose FileName equals SecondNumber exactly remain, in all five
                    // sources.
                    cdrRecords = cdrRecords.Where(c => c.FileName == SecondNumber);
                    messageRecords = messageRecords.Where(c => c.FileName == SecondNumber);
                    landlineCallRecords = landlineCallRecords.Where(c => c.FileName == SecondNumber);
                    internationalCallRecords = internationalCallRecords.Where(c => c.FileName == SecondNumber);
                    otherCallRecords = otherCallRecords.Where(c => c.FileName == SecondNumber);
                }

                // Filter by the loaded HTS projects
                if (ProjectIdList != null && ProjectIdList.Count > 0)
                {
                    // Records without a project id are excluded while this filter is active.
                    cdrRecords = cdrRecords.Where(c => c.ProjectId != null && ProjectIdList.Contains(c.ProjectId.Value));
                    messageRecords = messageRecords.Where(c => c.ProjectId != null && ProjectIdList.Contains(c.ProjectId.Value));
                    landlineCallRecords = landlineCallRecords.Where(c => c.ProjectId != null && ProjectIdList.Contains(c.ProjectId.Value));
                    internationalCallRecords = internationalCallRecords.Where(c => c.ProjectId != null && ProjectIdList.Contains(c.ProjectId.Value));
                    otherCallRecords = otherCallRecords.Where(c => c.ProjectId != null && ProjectIdList.Contains(c.ProjectId.Value));
                }

                // Rows from the four call sources share one tuple shape ending in CallDate;
                // message rows go to a separate list because their date field is MessageDate.
                var pendingRows = new List<(int? ProjectId, string PhoneNumber, string OtherNumber, string OtherFullName, string OtherIdentityNo, string CallDate, string Duration, string Type, string FileName)>();
                var rows = new List<(int? ProjectId, string PhoneNumber, string OtherNumber, string OtherFullName, string OtherIdentityNo, string MessageDate, string Duration, string Type, string FileName)>();

                // Keys are searched 500 at a time so each Contains list stays bounded when
                // translated into the query. With 1,200 keys the loop runs three times, with 500,
                // 500 and 200 keys, and each pass issues five queries.
                const int chunkSize = 500;
                for (int index = 0; index < keys.Count; index += chunkSize)
                {
                    var Names = keys.Skip(index).Take(chunkSize).ToList();

                    // A record matches when either side equals a key in this chunk, which catches
                    // records the seed made and records it received. A record whose two sides fall
                    // in different chunks is fetched twice; the per-counterpart collapse later
                    // keeps one row, so the copy does not change the result.
                    var cdrs = await cdrRecords
                        .Where(c => (c.PhoneNumber != null && Names.Contains(c.PhoneNumber)) ||
                                    (c.OtherNumber != null && Names.Contains(c.OtherNumber)))
                        .Select(c => new { c.ProjectId, c.PhoneNumber, c.OtherNumber, c.OtherFullName, c.OtherIdentityNo, c.CallDate, c.Duration, c.Type, c.FileName })
                        .ToListAsync();
                    foreach (var c in cdrs) pendingRows.Add((c.ProjectId, c.PhoneNumber, c.OtherNumber, c.OtherFullName, c.OtherIdentityNo, c.CallDate, c.Duration, c.Type, c.FileName));

                    var landlines = await landlineCallRecords
                        .Where(c => (c.PhoneNumber != null && Names.Contains(c.PhoneNumber)) ||
                                    (c.OtherNumber != null && Names.Contains(c.OtherNumber)))
                        .Select(c => new { c.ProjectId, c.PhoneNumber, c.OtherNumber, c.OtherFullName, c.OtherIdentityNo, c.CallDate, c.Duration, c.Type, c.FileName })
                        .ToListAsync();
                    foreach (var c in landlines) pendingRows.Add((c.ProjectId, c.PhoneNumber, c.OtherNumber, c.OtherFullName, c.OtherIdentityNo, c.CallDate, c.Duration, c.Type, c.FileName));

                    var intls = await internationalCallRecords
                        .Where(c => (c.PhoneNumber != null && Names.Contains(c.PhoneNumber)) ||
                                    (c.OtherNumber != null && Names.Contains(c.OtherNumber)))
                        .Select(c => new { c.ProjectId, c.PhoneNumber, c.OtherNumber, c.OtherFullName, c.OtherIdentityNo, c.CallDate, c.Duration, c.Type, c.FileName })
                        .ToListAsync();
                    foreach (var c in intls) pendingRows.Add((c.ProjectId, c.PhoneNumber, c.OtherNumber, c.OtherFullName, c.OtherIdentityNo, c.CallDate, c.Duration, c.Type, c.FileName));

                    var others = await otherCallRecords
                        .Where(c => (c.PhoneNumber != null && Names.Contains(c.PhoneNumber)) ||
                                    (c.OtherNumber != null && Names.Contains(c.OtherNumber)))
                        .Select(c => new { c.ProjectId, c.PhoneNumber, c.OtherNumber, c.OtherFullName, c.OtherIdentityNo, c.CallDate, c.Duration, c.Type, c.FileName })
                        .ToListAsync();
                    foreach (var c in others) pendingRows.Add((c.ProjectId, c.PhoneNumber, c.OtherNumber, c.OtherFullName, c.OtherIdentityNo, c.CallDate, c.Duration, c.Type, c.FileName));

                    // Messages use the same two-sided match but project MessageDate in place of
                    // CallDate.
                    var sms = await messageRecords
                        .Where(c => (c.PhoneNumber != null && Names.Contains(c.PhoneNumber)) ||
                                    (c.OtherNumber != null && Names.Contains(c.OtherNumber)))
                        .Select(c => new { c.ProjectId, c.PhoneNumber, c.OtherNumber, c.OtherFullName, c.OtherIdentityNo, c.MessageDate, c.Duration, c.Type, c.FileName })
                        .ToListAsync();
                    foreach (var m in sms) rows.Add((m.ProjectId, m.PhoneNumber, m.OtherNumber, m.OtherFullName, m.OtherIdentityNo, m.MessageDate, m.Duration, m.Type, m.FileName));
                }

                // Gather all numbers involved dynamically
                var allInvolvedPhoneNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Every non-empty number on either side of any fetched row is collected, so
                // counterparts are included alongside the seeds.
                foreach (var c in pendingRows)
                {
                    if (!string.IsNullOrEmpty(c.PhoneNumber)) allInvolvedPhoneNumbers.Add(c.PhoneNumber);
                    if (!string.IsNullOrEmpty(c.OtherNumber)) allInvolvedPhoneNumbers.Add(c.OtherNumber);
                }
                foreach (var m in rows)
                {
                    if (!string.IsNullOrEmpty(m.PhoneNumber)) allInvolvedPhoneNumbers.Add(m.PhoneNumber);
                    if (!string.IsNullOrEmpty(m.OtherNumber)) allInvolvedPhoneNumbers.Add(m.OtherNumber);
                }

                // Batch fetch subscriber names stored in the database
                var subscribers = dbContext.Subscribers.AsNoTracking().AsQueryable();
                // Subscribers get the same project restriction as the records when projects were
                // resolved from FirstNumber.
                if (ProjectIdList != null && ProjectIdList.Count > 0)
                {
                    subscribers = subscribers.Where(s => s.ProjectId != null && ProjectIdList.Contains(s.ProjectId.Value));
                }

                var ids = allInvolvedPhoneNumbers.ToList();
                // Maps both the stored and the normalized phone number to a subscriber full name,
                // keyed case-insensitively.
                var AliasLookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Same 500-per-query chunking as the record queries, here over the collected raw
                // numbers; subscribers are matched on their stored number as is, without
                // normalization.
                for (int index = 0; index < ids.Count; index += chunkSize)
                {
                    var IdentityNumbers = ids.Skip(index).Take(chunkSize).ToList();
                    // The full name is Name and Surname joined by a space with missing parts
                    // treated as empty, then trimmed, so a subscriber with only a name yields just
                    // the name and one with neither yields an empty string.
                    var subRows = await subscribers
                        .Where(s => s.PhoneNumber != null && IdentityNumbers.Contains(s.PhoneNumber))
                        .Select(s => new { s.PhoneNumber, FullName = (s.Name ?? "") + " " + (s.Surname ?? "") })
                        .Select(s => new { s.PhoneNumber, FullName = s.FullName.Trim() })
                        .ToListAsync();
                    
                    foreach (var row in subRows)
                    {
                        // Names that SubscriberLookupService.IsPlaceholderName rejects never enter
                        // the lookup.
                        if (SubscriberLookupService.IsPlaceholderName(row.FullName))
                            continue;

                        var normPhone = NormalizeNumber(row.PhoneNumber);
                        if (!string.IsNullOrEmpty(normPhone))
                        {
                            // When several subscribers share a number the longest name wins and,
                            // on equal length, the first one seen stays; a three-letter name
                            // followed by a nine-letter one keeps the nine-letter one.
                            if (!AliasLookup.TryGetValue(normPhone, out string? existing) || row.FullName.Length > existing!.Length)
                                AliasLookup[normPhone] = row.FullName;
                        }

                        // The raw number gets its own entry under the same longest-wins rule, so
                        // either spelling finds a name.
                        if (!string.IsNullOrEmpty(row.PhoneNumber))
                        {
                            if (!AliasLookup.TryGetValue(row.PhoneNumber, out string? existing) || row.FullName.Length > existing!.Length)
                                AliasLookup[row.PhoneNumber] = row.FullName;
                        }
                    }
                }

                foreach (var SourceKey in numbers)
                {
                    // The spellings of this seed; a row is claimed by the seed when either of its
                    // sides is in this set.
                    var ExcludedNumbers = contactsByNumber[SourceKey];
                    var OwnerNumber = aliases[SourceKey];

                    // A row belongs to this seed when either side matches the raw or normalized
                    // seed form. That covers records the seed made and records the seed received.
                    // A row with the seed on its other side is turned round, so its owner becomes
                    // the counterpart; the row's other name belongs to the seed and is dropped.
                    var onlyCdrs = pendingRows.Where(c => (c.PhoneNumber != null && ExcludedNumbers.Contains(c.PhoneNumber)) || (c.OtherNumber != null && ExcludedNumbers.Contains(c.OtherNumber)))
                        .Select(c => c.PhoneNumber != null && ExcludedNumbers.Contains(c.PhoneNumber) ? c : c with { PhoneNumber = c.OtherNumber, OtherNumber = c.PhoneNumber, OtherFullName = null!, OtherIdentityNo = null! })
                        .Select(c => new ContactRelation
                        {
                            SourcePhoneNumber = c.PhoneNumber,
                            TargetPhoneNumber = c.OtherNumber,
                            TargetFullName = ContactRelation.FirstValidName(c.OtherFullName, ContactRelation.GetSubscriberNameFallback(c.OtherNumber)),
                            TotalCallCount = 1,
                            TotalDurationSeconds = (int)ParseDuration(c.Duration),
                            FirstContactDate = ParseCallDate(c.CallDate),
                            LastContactDate = ParseCallDate(c.CallDate),
                            Relationship = c.Type ?? "CDR",
                            TargetIdentityNo = c.OtherIdentityNo,
                            ProjectId = c.ProjectId,
                            ProjectNumber = c.ProjectId != null && ProjectOwnerMap.TryGetValue(c.ProjectId.Value, out var pData1) && !string.Equals(pData1.QueriedNumber, "temp", StringComparison.OrdinalIgnoreCase)
                                                                ? pData1.QueriedNumber
                                                                : (string.IsNullOrEmpty(c.FileName) ? "Bilinmiyor" : c.FileName)
                        })
                        .ToList();

                    // Message rows go through the same claim-and-flip as call rows but set
                    // SmsCount instead of TotalCallCount and fall back to "SMS" when Type is null.
                    // In both lists ProjectNumber is the project's queried number when the project
                    // is known and that number is not "temp" in any letter case; otherwise it is
                    // the record's file name, or "Bilinmiyor" when the file name is empty. The int
                    // cast truncates, so a duration of 12.9 becomes 12.
                    var onlySms = rows.Where(c => (c.PhoneNumber != null && ExcludedNumbers.Contains(c.PhoneNumber)) || (c.OtherNumber != null && ExcludedNumbers.Contains(c.OtherNumber)))
                        .Select(c => c.PhoneNumber != null && ExcludedNumbers.Contains(c.PhoneNumber) ? c : c with { PhoneNumber = c.OtherNumber, OtherNumber = c.PhoneNumber, OtherFullName = null!, OtherIdentityNo = null! })
                        .Select(c => new ContactRelation
                        {
                            SourcePhoneNumber = c.PhoneNumber,
                            TargetPhoneNumber = c.OtherNumber,
                            TargetFullName = ContactRelation.FirstValidName(c.OtherFullName, ContactRelation.GetSubscriberNameFallback(c.OtherNumber)),
                            SmsCount = 1,
                            TotalDurationSeconds = (int)ParseDuration(c.Duration),
                            FirstContactDate = ParseCallDate(c.MessageDate),
                            LastContactDate = ParseCallDate(c.MessageDate),
                            Relationship = c.Type ?? "SMS",
                            TargetIdentityNo = c.OtherIdentityNo,
                            ProjectId = c.ProjectId,
                            ProjectNumber = c.ProjectId != null && ProjectOwnerMap.TryGetValue(c.ProjectId.Value, out var pData2) && !string.Equals(pData2.QueriedNumber, "temp", StringComparison.OrdinalIgnoreCase)
                                                                ? pData2.QueriedNumber
                                                                : (string.IsNullOrEmpty(c.FileName) ? "Bilinmiyor" : c.FileName)
                        })
                        .ToList();

                    // Calls come before messages here, and that order decides which row wins a
                    // duration tie at the collapse step, since the descending sort keeps the
                    // original order of equal rows.
                    var combined = onlyCdrs.Concat(onlySms).ToList();

                    // The filter runs only when at least one bound is set, because
                    // MatchesDateFilter rejects rows with no parsed date.
                    if (StartDate.HasValue || EndDate.HasValue || StartTime.HasValue || EndTime.HasValue)
                    {
                        combined = combined.Where(MatchesDateFilter).ToList();
                    }

                    // With nothing left the seed keeps an empty list and the grouping below is
                    // skipped.
                    if (!combined.Any()) {
                        relationsByNumber[SourceKey] = new List<ContactRelation>();
                        continue;
                    }

                    // Rows without a counterpart number are dropped, and counterparts are grouped
                    // by normalized number, so spellings that NormalizeNumber maps to the same
                    // value merge into one contact.
                    var grouped = combined
                        .Where(c => !string.IsNullOrEmpty(c.TargetPhoneNumber))
                        .GroupBy(c => NormalizeNumber(c.TargetPhoneNumber))
                        .ToList();

                    // TargetFileType receives the subscriber name stored for the seed, first under
                    // its normalized form and then under the trimmed input when that gives
                    // nothing.
                    string? TargetFileType;
                    AliasLookup.TryGetValue(OwnerNumber, out TargetFileType);
                    if (string.IsNullOrEmpty(TargetFileType))
                        AliasLookup.TryGetValue(SourceKey, out TargetFileType);

                    // Each counterpart collapses to a single representative row, the one with the
                    // longest parsed duration. Its count stays 1 and its dates are that row's
                    // alone, so nothing here sums counts or durations across the group.
                    var contactRelations = grouped.Select(group => group.OrderByDescending(c => c.TotalDurationSeconds).First()).ToList();
                    // The final order is by IntensityScore, highest first. Nothing above sets it, so
                    // every score is 0 and the grouping order stays.
                    relationsByNumber[SourceKey] = contactRelations
                        .OrderByDescending(c => c.IntensityScore)
                        .ToList();
                }
                // Each seed's entry has been replaced inside the loop, so the dictionary holds
                // every seed exactly once.
                return relationsByNumber;
            }
            catch (Exception ex)
            {
                // The bare throw rethrows the same exception with its original stack trace after
                // logging.
                Serilog.Log.Error(ex, $"PerformContactAnalysisAsync error");
                throw;
            }

            // The date filter reads FirstContactDate only, and each row has it equal to
            // LastContactDate at this point. An unparseable date excludes the row whenever any bound
            // is set. Date bounds compare calendar days inclusively, and time bounds compare time
            // of day on every day. A start later than the end spans midnight: StartTime 22:00 with
            // EndTime 06:00 keeps 23:30 and 05:00.
            bool MatchesDateFilter(ContactRelation relation)
            {
                // ParseCallDate falls back to the current culture, so how stored date strings
                // parse may depend on the machine's regional settings.
                if (relation.FirstContactDate is not DateTime date)
                    return false;
                // Only the calendar day is compared, so any time on the start or end day passes
                // these two checks.
                if (StartDate.HasValue && date.Date < StartDate.Value.Date)
                    return false;
                if (EndDate.HasValue && date.Date > EndDate.Value.Date)
                    return false;
                // Time bounds are checked on the time of day alone, once both day checks have
                // passed.
                return GartaTro.UI.Helpers.DateHelper.IsTimeInRange(date.TimeOfDay, StartTime, EndTime);
            }
        }

        /// <summary>
        /// Converts a stored duration string to seconds, returning 0 for null, empty or unparseable
        /// input. The first attempt allows exponents and signs, so "1e2" gives 100, while a
        /// clock-style value such as "00:01:30" matches neither attempt and counts as 0.
        /// </summary>
        private double ParseDuration(string duration)
        {
            if (string.IsNullOrEmpty(duration)) return 0;
            // Thousands separators are not accepted, so a decimal comma such as "12,5" fails here
            // and is read as 12.5 by the second attempt.
            if (double.TryParse(duration, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out double seconds))
                return seconds;
            // Commas become points before the retry, so "1,234.5" turns into "1.234.5", which
            // fails and yields 0.
            if (double.TryParse(duration.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double parsed))
                return parsed;
            return 0;
        }
    }
}
