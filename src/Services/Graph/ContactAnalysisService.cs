/*
 * Builds a list of contacts for one or more phone numbers from stored call and message rows, and
 * scores each contact. GetContactsForNumbersBatchAsync does the work for every public entry point.
 * It finds the project rows whose queried number matches any spelling of the requested numbers,
 * then loads their call and message rows in two queries. It turns each matching row so the
 * requested number sits on the PhoneNumber side, filters by date and time, and groups rows by
 * contact. BuildContactRelation then merges duplicate events through BuildPairAggregates and
 * computes counts, dates and a score capped at 100.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models;
using App.Strings;
using GartaTro.UI.Services.ContactAnalysis;


namespace GartaTro.UI.Services.Graph;


public partial class ContactAnalysisService
{
    /// <summary>
    /// This is the only state the class holds. Each public method reaches the database through it.
    /// </summary>
    private readonly HtsDbContext dbContext;



    public ContactAnalysisService(
                                  HtsDbContext dbContext)
    {
        this.dbContext = dbContext;
    }





    /// <summary>
    /// Wraps the batch method for a single number. The batch result is keyed by normalized form, so
    /// the key is computed the same way here to find this number's list. Blank input, or input that
    /// normalizes to empty, gives an empty list without touching the database.
    /// </summary>
    public async Task<List<ContactRelation>> GetContactsForNumberAsync(
        string phoneNumber,
        string fileName = null,
        string projectName = null,
        DateTime? startDate = null,
        DateTime? endDate = null,
        TimeSpan? startTime = null,
        TimeSpan? endTime = null)
    {
        if (string.IsNullOrWhiteSpace(phoneNumber))
            return new List<ContactRelation>();

        var key = NormalizeNumber(phoneNumber);
        if (string.IsNullOrEmpty(key))
            return new List<ContactRelation>();

        var results = await GetContactsForNumbersBatchAsync(
            new[] { phoneNumber }, fileName, projectName, startDate, endDate, startTime, endTime);

        return results.TryGetValue(key, out var contacts) ? contacts : new List<ContactRelation>();
    }




    /// <summary>
    /// Returns one entry per distinct normalized input number. Each entry lists that number's
    /// contacts sorted by IntensityScore, highest first. Null or blank inputs are skipped.
    /// </summary>
    public async Task<Dictionary<string, List<ContactRelation>>> GetContactsForNumbersBatchAsync(
        IEnumerable<string> phoneNumbers,
        string fileName = null,
        string projectName = null,
        DateTime? startDate = null,
        DateTime? endDate = null,
        TimeSpan? startTime = null,
        TimeSpan? endTime = null)
    {
        // Keys are normalized numbers and values are their spelling variants. When two inputs
        // normalize alike, only the first one's variants are kept.
        var uniqueSourceVariations = new Dictionary<string, List<string>>();

        foreach (var phoneNumber in phoneNumbers ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(phoneNumber))
                continue;
            var normalized = NormalizeNumber(phoneNumber);
            if (string.IsNullOrEmpty(normalized) || uniqueSourceVariations.ContainsKey(normalized))
                continue;
            uniqueSourceVariations[normalized] = GetNumberVariants(phoneNumber);
        }

        // Each accepted number gets an empty list up front, so a lookup by any key succeeds even
        // when nothing is found.
        var results = new Dictionary<string, List<ContactRelation>>();
        foreach (var kvp in uniqueSourceVariations)
            results[kvp.Key] = new List<ContactRelation>();

        if (!uniqueSourceVariations.Any())
            return results;

        // All variants of all numbers go into one list, so a single project query covers the whole
        // batch.
        var allVariations = uniqueSourceVariations.Values.SelectMany(v => v).Distinct().ToList();

        var baseQuery = dbContext.Projects
            .Where(bd => allVariations.Contains(bd.QueriedNumber));

        if (!string.IsNullOrEmpty(projectName))
            baseQuery = baseQuery.Where(bd => bd.ProjectName == projectName);

        if (!string.IsNullOrEmpty(fileName))
        {
            baseQuery = baseQuery.Where(bd =>
                bd.FilePath != null &&
                bd.FilePath.Contains(fileName));
        }

        // Only the Id values are used below, to link call and message rows to these project rows.
        var baseIds = await baseQuery.Select(bd => new
        {
            bd.Id,
            bd.QueriedNumber,
            bd.BaseFileType
        }).ToListAsync();

        // With no matching project rows, each key keeps its empty list.
        if (!baseIds.Any())
            return results;

        // Cast to int? so Contains compares against the nullable ProjectId foreign key inside the
        // query.
        var baseDataIds = baseIds.Select(bd => (int?)bd.Id).Distinct().ToList();

        // Calls and messages for every matched project are loaded once. They are split per number
        // in memory below, so a row can count for any batch number whose spelling appears on
        // either of its sides.
        var callRecords = await dbContext.GsmCalls
               .Where(cr => baseDataIds.Contains(cr.ProjectId))
               .ToListAsync();

        var smsRecords = await dbContext.Messages
                .Where(sr => baseDataIds.Contains(sr.ProjectId))
                .ToListAsync();

        foreach (var kvp in uniqueSourceVariations)
        {
            // A row belongs to this number when either side normalizes to a member of this set.
            // The set holds the normalized form of each variant plus the key itself.
            var sourcePhoneSet = new HashSet<string>(kvp.Value.Select(v => NormalizeNumber(v)));
            sourcePhoneSet.Add(kvp.Key);

            var records = new List<CallLogRecord>();
            string sourceOwnerName = null;

            foreach (var cr in callRecords)
            {
                string callerNormalized = NormalizeNumber(cr.PhoneNumber);
                string receiverNormalized = NormalizeNumber(cr.OtherNumber);
                bool sourceIsCaller = sourcePhoneSet.Contains(callerNormalized);

                if (!sourceIsCaller && !sourcePhoneSet.Contains(receiverNormalized))
                    continue;

                // The owner name is taken from the first call record that carries one; later
                // records never overwrite it. A row names only its other side, so the owner's
                // name comes from rows where the source is that other side.
                if (sourceOwnerName == null)
                {
                    var ownName = sourceIsCaller ? null : cr.OtherFullName;
                    if (!string.IsNullOrWhiteSpace(ownName))
                        sourceOwnerName = ownName.Trim();
                }

                // The row is turned so PhoneNumber is always the source side. Name and identity
                // fields describe the row's other side. They are kept only when the source was
                // PhoneNumber, because otherwise they would describe the source and not the
                // contact.
                records.Add(new CallLogRecord
                {
                    PhoneNumber = (sourceIsCaller ? cr.PhoneNumber : cr.OtherNumber) ?? string.Empty,
                    OtherNumber = (sourceIsCaller ? cr.OtherNumber : cr.PhoneNumber) ?? string.Empty,
                    OtherFullName = sourceIsCaller ? cr.OtherFullName : null,
                    OtherIdentityNo = sourceIsCaller ? cr.OtherIdentityNo : null,
                    CallDate = cr.CallDate,
                    Duration = cr.Duration,
                    Type = cr.Type,
                    IsSms = false,
                    FileName = cr.FileName
                });
            }

            // Message rows are turned the same way. They carry no duration or identity, and
            // MessageDate stands in for the call date.
            foreach (var sr in smsRecords)
            {
                string phoneNorm = NormalizeNumber(sr.PhoneNumber);
                string othersNorm = NormalizeNumber(sr.OtherNumber);
                bool sourceIsPhone = sourcePhoneSet.Contains(phoneNorm);

                if (!sourceIsPhone && !sourcePhoneSet.Contains(othersNorm))
                    continue;

                records.Add(new CallLogRecord
                {
                    PhoneNumber = (sourceIsPhone ? sr.PhoneNumber : sr.OtherNumber) ?? string.Empty,
                    OtherNumber = (sourceIsPhone ? sr.OtherNumber : sr.PhoneNumber) ?? string.Empty,
                    OtherFullName = sourceIsPhone ? sr.OtherFullName : null,
                    CallDate = sr.MessageDate,
                    Type = sr.Type,
                    IsSms = true,
                    FileName = sr.FileName
                });
            }

            // Date and time filters apply separately: the date bounds are inclusive whole days and
            // the time bounds are inclusive times of day; a 22:00–02:00 window spans midnight.
            // Records whose date cannot be parsed are dropped whenever any filter is set.
            if (startDate.HasValue || endDate.HasValue || startTime.HasValue || endTime.HasValue)
            {
                records = records.Where(r =>
                {
                    var d = ParseCallDate(r.CallDate);
                    if (!d.HasValue) return false;
                    if (startDate.HasValue && d.Value.Date < startDate.Value.Date) return false;
                    if (endDate.HasValue && d.Value.Date > endDate.Value.Date) return false;
                    return DateHelper.IsTimeInRange(d.Value.TimeOfDay, startTime, endTime);
                }).ToList();
            }

            // Rows whose contact side is empty are dropped, and so are rows whose contact side is
            // itself one of the source's spellings. Grouping on the normalized form puts two
            // spellings of one contact into the same group.
            var groupedContacts = records
                .Where(r => !string.IsNullOrEmpty(NormalizeNumber(r.OtherNumber)) &&
                            !sourcePhoneSet.Contains(NormalizeNumber(r.OtherNumber)))
                .GroupBy(r => NormalizeNumber(r.OtherNumber))
                .ToList();

            foreach (var group in groupedContacts)
            {
                // No name lookup is passed, so the contact's name comes only from the rows and the
                // owner name found above.
                results[kvp.Key].Add(BuildContactRelation(
                    kvp.Key, group.Key, group.ToList(), fileName, null, sourceOwnerName));
            }

            results[kvp.Key] = results[kvp.Key].OrderByDescending(c => c.IntensityScore).ToList();
        }

        return results;
    }




    /// <summary>
    /// Collects contacts for every distinct queried number under the project and file filters, with
    /// no date or time filters. Lists from different source numbers are joined, so one contact can
    /// appear once per source.
    /// </summary>
    public async Task<List<ContactRelation>> GetAllContactsAsync(
        string fileName = null,
        string projectName = null)
    {
        var baseQuery = dbContext.Projects.AsQueryable();

        if (!string.IsNullOrEmpty(projectName))
            baseQuery = baseQuery.Where(bd => bd.ProjectName == projectName);

        if (!string.IsNullOrEmpty(fileName))
        {
            baseQuery = baseQuery.Where(bd =>
                bd.FilePath != null &&
                bd.FilePath.Contains(fileName));
        }

        var numbers = await baseQuery
            .Select(bd => bd.QueriedNumber)
            .Distinct()
            .ToListAsync();

        // The same filters are passed again so the batch method's project query selects the same
        // rows.
        var batch = await GetContactsForNumbersBatchAsync(numbers, fileName, projectName);

        return batch.Values
            .SelectMany(c => c)
            .OrderByDescending(c => c.IntensityScore)
            .ToList();
    }

    /// <summary>
    /// Collapses one source–contact group into a single ContactRelation. Duplicate rows describing
    /// one event count once, and the source number is compared in normalized form.
    /// </summary>
    private ContactRelation BuildContactRelation(
        string sourcePhoneNumber,
        string targetPhoneNumber,
        List<CallLogRecord> records,
        string fileName,
        Dictionary<string, string> nameLookup = null,
        string sourceOwnerName = null)
    {
        string sourceNormalized = NormalizeNumber(sourcePhoneNumber);
        string groupNormalizedNumber = NormalizeNumber(targetPhoneNumber);

        // Aggregates are the merged events. All counts, durations and dates below come from them,
        // not from the raw rows.
        var aggregates = BuildPairAggregates(sourcePhoneNumber, targetPhoneNumber, records);
        var firstRecord = records.FirstOrDefault() ?? new CallLogRecord();

        var mergedCalls = aggregates.Where(x => !x.IsSms).ToList();
        var mergedSms = aggregates.Where(x => x.IsSms).ToList();

        int totalCallCount = mergedCalls.Count;
        // A call counts as incoming when the resolved receiver is the source and as outgoing when
        // the resolved caller is the source.
        int incomingCallCount = mergedCalls.Count(x => x.ReceiverNorm == sourceNormalized);
        int outgoingCallCount = mergedCalls.Count(x => x.CallerNorm == sourceNormalized);
        int smsCount = mergedSms.Count;
        int totalDurationSeconds = mergedCalls.Sum(x => x.DurationSeconds);

        var allDates = aggregates
            .Where(x => x.ParsedDate.HasValue)
            .Select(x => x.ParsedDate.Value)
            .ToList();

        // Calls weigh twice as much as messages and each minute of talk adds one point. Each part
        // is capped at 50. Example: 10 calls, 5 messages and 1800 seconds give min(25,50)=25 plus
        // min(30,50)=30, so the score is 55. 30 calls and 4000 seconds cap both parts and score
        // 100.
        int volumeScore = Math.Min((totalCallCount * 2) + smsCount, 50);
        double durationScore = Math.Min(totalDurationSeconds / 60.0, 50.0);
        double finalScore = Math.Min(volumeScore + durationScore, 100.0);

        // İsim eşleme
        string targetFullName = null;
        if (nameLookup != null)
        {
            if (!string.IsNullOrEmpty(groupNormalizedNumber) &&
                nameLookup.TryGetValue(groupNormalizedNumber, out var found) &&
                !string.IsNullOrEmpty(found))
                targetFullName = found;
            else if (!string.IsNullOrEmpty(targetPhoneNumber) &&
                     nameLookup.TryGetValue(targetPhoneNumber, out var foundOther) &&
                     !string.IsNullOrEmpty(foundOther))
                targetFullName = foundOther;
        }

        // Without a lookup hit, the name is the first non-blank one that differs from the owner's
        // name. Aggregates come first and are in date order, then the raw rows.
        if (string.IsNullOrEmpty(targetFullName))
        {
            targetFullName = aggregates
                .Select(x => x.OtherFullName)
                .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n) && n != sourceOwnerName);

            if (string.IsNullOrEmpty(targetFullName))
            {
                targetFullName = records
                    .Select(r => r.OtherFullName)
                    .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n) && n != sourceOwnerName);
            }
        }

        // Falls back to the first raw row's identity number, which may itself be null.
        string targetIdentityNo = aggregates
            .Select(x => x.OtherIdentityNo)
            .FirstOrDefault(i => !string.IsNullOrEmpty(i))
            ?? firstRecord.OtherIdentityNo;

        var relation = new ContactRelation
        {
            SourcePhoneNumber = sourcePhoneNumber,
            TargetPhoneNumber = targetPhoneNumber,
            TargetFullName = targetFullName,
            TargetIdentityNo = targetIdentityNo,
            TotalCallCount = totalCallCount,
            IncomingCallCount = incomingCallCount,
            OutgoingCallCount = outgoingCallCount,
            SmsCount = smsCount,
            TotalDurationSeconds = totalDurationSeconds
        };
        // Only aggregates with a parsed date count here. A group whose dates all failed to parse
        // gets null first and last dates.
        relation.FirstContactDate = allDates.Any() ? allDates.Min() : (DateTime?)null;
        relation.LastContactDate = allDates.Any() ? allDates.Max() : (DateTime?)null;
        relation.IntensityScore = finalScore;
        relation.FileName = fileName;
        return relation;
    }

    /// <summary>
    /// Merges rows that describe the same event, such as one call present in both parties' files,
    /// into one aggregate each. Rows are visited in parsed-date order, with unparsed dates first as
    /// DateTime.MinValue, and ties are broken by the raw date text. This ordering means each
    /// aggregate's date comes from its earliest row.
    /// </summary>
    private List<ContactPairAggregate> BuildPairAggregates(
        string sourcePhoneNumber,
        string targetPhoneNumber,
        List<CallLogRecord> records)
    {
        if (records == null || records.Count == 0)
        {
            return new List<ContactPairAggregate>();
        }

        string sourceNormalized = NormalizeNumber(sourcePhoneNumber);
        var results = new List<ContactPairAggregate>();

        var orderedRecords = records
            .Select(r => new
            {
                Record = r,
                ParsedDate = ParseCallDate(r.CallDate),
                DurationSec = !r.IsSms && !string.IsNullOrEmpty(r.Duration) ? ParseDurationSeconds(r.Duration) : 0
            })
            .OrderBy(x => x.ParsedDate ?? DateTime.MinValue)
            .ThenBy(x => x.Record.CallDate)
            .ToList();

        foreach (var item in orderedRecords)
        {
            var group = item.Record;
            var phoneNorm = NormalizeNumber(group.PhoneNumber);
            var otherNorm = NormalizeNumber(group.OtherNumber);
            // The row's type text decides who called whom, and the perspective tag records which
            // side the source was on for this row.
            var (callerNorm, receiverNorm) = ResolveCallerAndReceiver(phoneNorm, otherNorm, sourceNormalized, group.Type);
            var groupPerspective = callerNorm == sourceNormalized ? StringTable.CachedString618() : StringTable.CachedString617();

            string fileName = !string.IsNullOrEmpty(group.FileName) ? group.FileName.Trim() : null;

            ContactPairAggregate matched = null;
            var bestDateDiff = double.MaxValue;

            foreach (var merged in results)
            {
                if (merged.IsSms != group.IsSms) continue;
                if (merged.CallerNorm != callerNorm) continue;
                if (merged.ReceiverNorm != receiverNorm) continue;
                // An aggregate that already holds this file cannot take another row from the same
                // file. Two rows in one file are treated as two events.
                if (fileName != null && merged.FileNames.Contains(fileName)) continue;
                // A row without a file name cannot join a file-less aggregate that already has the
                // same perspective, unless both carry the same non-empty raw date.
                if (fileName == null && merged.FileNames.Count == 0 &&
                    merged.SourcePerspectives.Contains(groupPerspective) &&
                    (string.IsNullOrEmpty(group.CallDate) || group.CallDate != merged.RawDate))
                    continue;

                bool isMatch = false;
                double dateDiff = double.MaxValue;

                // Identical non-empty raw dates match outright with a difference of 0. Otherwise
                // parsed dates must be within 3 seconds: 10:00:00 and 10:00:02 match, 10:00:00 and
                // 10:00:05 do not.
                if (!string.IsNullOrEmpty(group.CallDate) &&
                    !string.IsNullOrEmpty(merged.RawDate) &&
                    group.CallDate == merged.RawDate)
                {
                    isMatch = true;
                    dateDiff = 0;
                }
                else if (item.ParsedDate.HasValue && merged.ParsedDate.HasValue)
                {
                    dateDiff = Math.Abs((item.ParsedDate.Value - merged.ParsedDate.Value).TotalSeconds);
                    if (dateDiff <= 3)
                    {
                        isMatch = true;
                    }
                }

                if (!isMatch)
                {
                    continue;
                }

                // Durations must agree within 3 seconds unless the row is a message or either
                // duration is unknown. For example, 120 and 122 agree, but 120 and 130 do not.
                // Among passing aggregates the smallest date difference wins, and on a tie the
                // earlier aggregate stays.
                if (group.IsSms || item.DurationSec <= 0 || merged.DurationSeconds <= 0 ||
                    Math.Abs(item.DurationSec - merged.DurationSeconds) <= 3)
                {
                    if (dateDiff < bestDateDiff)
                    {
                        bestDateDiff = dateDiff;
                        matched = merged;
                    }
                }
            }

            // When a row is merged, its file and perspective are added and the longer duration is
            // kept. Name and identity are filled in only where the aggregate still has none.
            if (matched != null)
            {
                if (fileName != null)
                    matched.FileNames.Add(fileName);
                matched.SourcePerspectives.Add(groupPerspective);

                if (item.DurationSec > matched.DurationSeconds)
                    matched.DurationSeconds = item.DurationSec;

                if (string.IsNullOrEmpty(matched.OtherFullName) && !string.IsNullOrEmpty(group.OtherFullName))
                {
                    matched.OtherFullName = group.OtherFullName;
                }

                if (string.IsNullOrEmpty(matched.OtherIdentityNo) && !string.IsNullOrEmpty(group.OtherIdentityNo))
                {
                    matched.OtherIdentityNo = group.OtherIdentityNo;
                }
            }
            else
            {
                // With no match, the row starts a new aggregate that later rows can join.
                var merged = new ContactPairAggregate
                {
                    CallerNorm = callerNorm,
                    ReceiverNorm = receiverNorm,
                    IsSms = group.IsSms,
                    RawDate = group.CallDate,
                    ParsedDate = item.ParsedDate,
                    DurationSeconds = item.DurationSec,
                    OtherFullName = group.OtherFullName,
                    OtherIdentityNo = group.OtherIdentityNo
                };

                if (fileName != null)
                    merged.FileNames.Add(fileName);

                merged.SourcePerspectives.Add(groupPerspective);
                results.Add(merged);
            }
        }

        return results;
    }

    /// <summary>
    /// Returns normalized caller and receiver. The two table-string checks work on trimmed,
    /// lower-cased type text. With the first, the source is the receiver and the other side is the
    /// caller. With the second, the source is the caller. Otherwise the shared incoming and
    /// outgoing checks get the raw type. With no usable type, a source on the phone side is taken
    /// as the caller.
    /// </summary>
    private static (string Caller, string Receiver) ResolveCallerAndReceiver(
        string phoneNorm,
        string otherNorm,
        string sourceNorm,
        string type)
    {
        if (!string.IsNullOrWhiteSpace(type))
        {
            string typeText = type.Trim().ToLowerInvariant();
            if (typeText.Contains(StringTable.CachedString619()))
                return (otherNorm == sourceNorm ? phoneNorm : otherNorm, sourceNorm);
            if (typeText.Contains(StringTable.CachedString620()))
                return (sourceNorm, phoneNorm == sourceNorm ? otherNorm : phoneNorm);
            if (IsIncomingCallType(type))
                return (otherNorm, phoneNorm);
            if (IsOutgoingCallType(type))
                return (phoneNorm, otherNorm);
        }

        if (phoneNorm == sourceNorm)
            return (phoneNorm, otherNorm);
        return (otherNorm, phoneNorm);
    }

    /// <summary>
    /// Delegates to ContactRecordMatcherService, so this class and that service classify type text
    /// the same way.
    /// </summary>
    private static bool IsIncomingCallType(string type)
    {
        return ContactRecordMatcherService.IsIncomingCallType(type);
    }

    private static bool IsOutgoingCallType(string type)
    {
        return ContactRecordMatcherService.IsOutgoingCallType(type);
    }

    /// <summary>
    /// Every comparison in the class goes through this, so dictionary keys, sets and groups agree
    /// on one form of each number.
    /// </summary>
    private static string NormalizeNumber(string raw)
    {
        return PhoneNumberHelper.NormalizePhoneNumber(raw);
    }

    /// <summary>
    /// Variants are used only for the project query and the per-number match set.
    /// </summary>
    private static List<string> GetNumberVariants(string phoneNumber)
    {
        return PhoneNumberHelper.GetPhoneNumberVariations(phoneNumber);
    }

    /// <summary>
    /// Tries six fixed formats with a null format provider, which means the current culture, and
    /// the first that parses wins. It then falls back to a general parse under the current culture.
    /// Empty or unparseable text gives null.
    /// </summary>
    private DateTime? ParseCallDate(string? dateStr)
    {
        if (string.IsNullOrEmpty(dateStr)) return null;
        foreach (var fmt in new[] { StringTable.CachedString621(), StringTable.CachedString622(), StringTable.CachedString496(), StringTable.CachedString623(), StringTable.CachedString624(), StringTable.CachedString625() })
        {
            if (DateTime.TryParseExact(dateStr, fmt, null, System.Globalization.DateTimeStyles.None, out var d))
                return d;
        }
        if (DateTime.TryParse(dateStr, out var result))
            return result;
        return null;
    }




    /// <summary>
    /// Turns duration text into whole seconds, returning 0 when nothing parses. The number found
    /// next to each table-string marker is used as is, times 60 or times 3600, and one more marker
    /// gives 0 directly.
    /// </summary>
    private int ParseDurationSeconds(string? durationStr)
    {
        if (string.IsNullOrEmpty(durationStr)) return 0;
        var str = durationStr.Trim().ToLowerInvariant();
        if (str.Contains(StringTable.CachedString626()) || str.Contains(StringTable.CachedString627()))
        {
            // If the text left after removing the markers does not parse, control falls through to
            // the plain and colon forms below.
            if (int.TryParse(str.Replace(StringTable.CachedString626(), StringTable.CachedString628()).Replace(StringTable.CachedString627(), StringTable.CachedString628()).Replace(StringTable.GetString355(), StringTable.CachedString628()).Trim(), out var s)) return s;
        }
        else if (str.Contains(StringTable.CachedString629()) || str.Contains(StringTable.CachedString630()))
        {
            if (int.TryParse(str.Replace(StringTable.CachedString629(), StringTable.CachedString628()).Replace(StringTable.CachedString630(), StringTable.CachedString628()).Replace(StringTable.GetString355(), StringTable.CachedString628()).Trim(), out var m)) return m * 60;
        }
        else if (str.Contains(StringTable.CachedString631()) || str.Contains(StringTable.CachedString632()))
        {
            if (int.TryParse(str.Replace(StringTable.CachedString631(), StringTable.CachedString628()).Replace(StringTable.CachedString632(), StringTable.CachedString628()).Replace(StringTable.GetString355(), StringTable.CachedString628()).Trim(), out var h)) return h * 3600;
        }
        else if (str.Contains(StringTable.CachedString633())) { return 0; }
        // A plain integer is taken as seconds. Colon forms follow: "1:02:03" gives 3723 and "4:05"
        // gives 245. Any other text gives 0.
        if (int.TryParse(str, out var simpleSecs)) return simpleSecs;
        var parts = durationStr.Split(':');
        if (parts.Length == 3 && int.TryParse(parts[0], out var h3) && int.TryParse(parts[1], out var m3) && int.TryParse(parts[2], out var s3))
            return h3 * 3600 + m3 * 60 + s3;
        if (parts.Length == 2 && int.TryParse(parts[0], out var m2) && int.TryParse(parts[1], out var s2))
            return m2 * 60 + s2;
        return 0;
    }




    /// <summary>
    /// The single-number list is already sorted, and this keeps its first topN entries. A topN of
    /// zero or less returns an empty list.
    /// </summary>
    public async Task<List<ContactRelation>> GetTopContactsAsync(
        string phoneNumber,
        int topN = 10,
        string? fileName = null,
        string? projectName = null,
        DateTime? startDate = null,
        DateTime? endDate = null,
        TimeSpan? startTime = null,
        TimeSpan? endTime = null)
    {
        var allContacts = await GetContactsForNumberAsync(
            phoneNumber, fileName, projectName,
            startDate, endDate, startTime, endTime);

        return allContacts
            .OrderByDescending(c => c.IntensityScore)
            .Take(topN)
            .ToList();
    }




    /// <summary>
    /// Summarizes one number's contacts with no date or time filters. The average is total seconds
    /// over total calls across all contacts, so 600 seconds over 4 calls gives 150. ActiveDaysCount
    /// is the inclusive calendar span from the earliest first contact to the latest last contact,
    /// so a span ending two days after it starts counts 3. It does not count distinct active days.
    /// </summary>
    public async Task<ContactStatistics> GetContactStatisticsAsync(
        string phoneNumber,
        string fileName = null,
        string projectName = null)
    {
        var contacts = await GetContactsForNumberAsync(
            phoneNumber, fileName, projectName);

        return new ContactStatistics
        {
            TotalUniqueContacts = contacts.Count,
            TotalCalls = contacts.Sum(c => c.TotalCallCount),
            TotalSms = contacts.Sum(c => c.SmsCount),
            TotalDurationSeconds = contacts.Sum(c => c.TotalDurationSeconds),
            AverageCallDuration = contacts.Any(c => c.TotalCallCount > 0)
                ? contacts.Sum(c => c.TotalDurationSeconds) / (double)contacts.Sum(c => c.TotalCallCount)
                : 0,
            TopContacts = contacts.OrderByDescending(c => c.IntensityScore).Take(10).ToList(),
            MaxIntensityScore = contacts.Any() ? contacts.Max(c => c.IntensityScore) : 0,
            ActiveDaysCount = contacts.Any(c => c.FirstContactDate.HasValue)
                ? (int)(contacts.Max(c => c.LastContactDate ?? c.FirstContactDate)!.Value.Date - contacts.Min(c => c.FirstContactDate)!.Value.Date).TotalDays + 1
                : 0
        };
    }

    /// <summary>
    /// One merged event between a caller and a receiver. File names and perspective tags are
    /// compared without regard to case.
    /// </summary>
    private class ContactPairAggregate
    {
        public string CallerNorm { get; set; } = string.Empty;
        public string ReceiverNorm { get; set; } = string.Empty;
        public bool IsSms { get; set; }
        public string RawDate { get; set; }
        public DateTime? ParsedDate { get; set; }
        public int DurationSeconds { get; set; }
        public string OtherFullName { get; set; }
        public string OtherIdentityNo { get; set; }
        public HashSet<string> FileNames { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> SourcePerspectives { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A call or message row after turning, with the source number always on the PhoneNumber side.
    /// </summary>
    private class CallLogRecord
    {
        public string PhoneNumber { get; set; } = string.Empty;
        public string OtherNumber { get; set; } = string.Empty;
        public string OtherFullName { get; set; }
        public string OtherIdentityNo { get; set; }
        public string CallDate { get; set; }
        public string Duration { get; set; }
        public string Type { get; set; }
        public bool IsSms { get; set; }
        public string FileName { get; set; }
    }
}
