/*
 * Pairs two parties' call or message records into matched rows and supplies the parsing and
 * classification helpers that the pairing uses. MatchRecordsByDateTime turns each list into
 * RecordEntry values holding the parsed date, the duration in seconds and the direction, and drops
 * near-duplicates within each list. For every first-list entry it then looks for a second-list
 * entry of the opposite direction that is close in time and duration, or that has an identical raw
 * date string when the date does not parse. Second-list entries left unpaired become rows of their
 * own, and CalculateTotalDurationFromMatched sums durations over such rows. Direction and record
 * type are decided by substring tests against StringTable values after folding Turkish i variants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;
using GartaTro.UI.Models.ContactAnalysis;

namespace GartaTro.UI.Services.ContactAnalysis;

public class ContactRecordMatcherService
{
    /// <summary>
    /// Largest gap, in seconds, between two parsed timestamps that can still pair: 10:00:00 matches
    /// 10:00:03 but not 10:00:04.
    /// </summary>
    public const int TimeToleranceSeconds = 3;
    /// <summary>
    /// Largest difference between parsed durations for a pair: 120 s matches 125 s but not 126 s.
    /// </summary>
    public const int DurationToleranceSeconds = 5;

    /// <summary>
    /// True when the normalized type contains any of six StringTable markers; null, empty or
    /// whitespace input gives false.
    /// </summary>
    public static bool IsIncomingCallType(string callType)
    {
        if (string.IsNullOrWhiteSpace(callType))
            return false;

        // Folds 'İ', 'I' and 'ı' to a plain 'i' before invariant lowercasing, so types written
        // with Turkish casing compare equal to their ASCII-lowercase form.
        var normalized = callType.Trim()
            .Replace('İ', 'i').Replace('I', 'i').Replace('ı', 'i')
            .ToLowerInvariant();

        return normalized.Contains(StringTable.lob())
            || normalized.Contains(StringTable.lod())
            || normalized.Contains(StringTable.CachedString619())
            || normalized.Contains(StringTable.loe())
            || normalized.Contains(StringTable.lof())
            || normalized.Contains(StringTable.log());
    }

    public static bool IsOutgoingCallType(string callType)
    {
        if (string.IsNullOrWhiteSpace(callType))
            return false;

        var normalized = callType.Trim()
            .Replace('İ', 'i').Replace('I', 'i').Replace('ı', 'i')
            .ToLowerInvariant();

        // The incoming test wins, so a type containing both an incoming and an outgoing marker is
        // never reported as outgoing.
        if (IsIncomingCallType(callType))
            return false;

        return normalized.Contains(StringTable.loh())
            || normalized.Contains(StringTable.loi())
            || normalized.Contains(StringTable.CachedString620())
            || normalized.Contains(StringTable.loj())
            || normalized.Contains(StringTable.lok())
            || normalized.Contains(StringTable.lol())
            || normalized.Contains(StringTable.lom())
            || normalized.Contains(StringTable.loo())
            || normalized.Contains(StringTable.lop());
    }

    /// <summary>
    /// Returns one row per deduplicated first-list entry plus one row per unpaired second-list
    /// entry, sorted by CallDateTime.
    /// </summary>
    public List<MatchedContactRecord> MatchRecordsByDateTime(
        List<MutualContactRecord> records1,
        List<MutualContactRecord> records2)
    {
        var matchedRecords = new List<MatchedContactRecord>();
        // Holds second-list records already attached, so that each search first prefers records
        // that are still free.
        var pairedSecondRecords = new HashSet<MutualContactRecord>();

        Serilog.Log.Debug($"{StringTable.lot()}{records1.Count}{StringTable.lou()}{records2.Count}{StringTable.lov()}");

        // Entries whose date failed to parse (MinValue) are sorted last by mapping them to
        // MaxValue, with ties ordered by raw date string; deduplication keeps the first entry of
        // each duplicate group in this order.
        var set1 = DeduplicateParsedRecords(records1
            .Select(r => new RecordEntry
            {
                Record = r,
                DateTime = ParseDate(r.Date),
                DurationSeconds = ParseDurationToSeconds(r.Duration),
                IsIncoming = IsIncomingCallType(r.Type)
            })
            .OrderBy(x => x.DateTime == DateTime.MinValue ? DateTime.MaxValue : x.DateTime)
            .ThenBy(x => x.Record.Date)
            .ToList());

        var set2 = DeduplicateParsedRecords(records2
            .Select(r => new RecordEntry
            {
                Record = r,
                DateTime = ParseDate(r.Date),
                DurationSeconds = ParseDurationToSeconds(r.Duration),
                IsIncoming = IsIncomingCallType(r.Type)
            })
            .OrderBy(x => x.DateTime == DateTime.MinValue ? DateTime.MaxValue : x.DateTime)
            .ThenBy(x => x.Record.Date)
            .ToList());

        var totalMatched = 0;

        foreach (var r1 in set1)
        {
            var matched = new MatchedContactRecord
            {
                CallDateTime = r1.DateTime,
                Record1 = r1.Record
            };

            RecordEntry? r2Item = null;

            // A candidate must have the opposite direction flag to r1 and fall within both
            // tolerances; among candidates the nearest time wins, then the nearest duration.
            if (r1.DateTime != DateTime.MinValue)
            {
                r2Item = set2
                    .Where(x => !pairedSecondRecords.Contains(x.Record))
                    .Where(x => x.IsIncoming != r1.IsIncoming)
                    .Where(x => x.DateTime != DateTime.MinValue
                        && Math.Abs((x.DateTime - r1.DateTime).TotalSeconds) <= TimeToleranceSeconds)
                    .Where(x => Math.Abs(x.DurationSeconds - r1.DurationSeconds) <= DurationToleranceSeconds)
                    .OrderBy(x => Math.Abs((x.DateTime - r1.DateTime).TotalSeconds))
                    .ThenBy(x => Math.Abs(x.DurationSeconds - r1.DurationSeconds))
                    .FirstOrDefault();

                // When every close candidate is already paired, the search runs again without that
                // filter, so one second-list record can end up in several rows.
                if (r2Item == null)
                {
                    r2Item = set2
                        .Where(x => x.IsIncoming != r1.IsIncoming)
                        .Where(x => x.DateTime != DateTime.MinValue
                            && Math.Abs((x.DateTime - r1.DateTime).TotalSeconds) <= TimeToleranceSeconds)
                        .Where(x => Math.Abs(x.DurationSeconds - r1.DurationSeconds) <= DurationToleranceSeconds)
                        .OrderBy(x => Math.Abs((x.DateTime - r1.DateTime).TotalSeconds))
                        .ThenBy(x => Math.Abs(x.DurationSeconds - r1.DurationSeconds))
                        .FirstOrDefault();
                }
            }
            else if (!string.IsNullOrEmpty(r1.Record.Date))
            {
                // When r1's date did not parse but its raw text exists, pairing needs an exact
                // Date string match with the opposite direction, again trying free records first
                // and then any record.
                r2Item = set2
                    .Where(x => !pairedSecondRecords.Contains(x.Record))
                    .Where(x => x.IsIncoming != r1.IsIncoming)
                    .Where(x => x.Record.Date == r1.Record.Date)
                    .FirstOrDefault();

                if (r2Item == null)
                {
                    r2Item = set2
                        .Where(x => x.IsIncoming != r1.IsIncoming)
                        .Where(x => x.Record.Date == r1.Record.Date)
                        .FirstOrDefault();
                }
            }

            // A row with no partner is still added, with Record2 left null.
            if (r2Item != null)
            {
                matched.Record2 = r2Item.Record;
                pairedSecondRecords.Add(r2Item.Record);
                totalMatched++;
            }

            matchedRecords.Add(matched);
        }

        // Second-list entries that were never attached become rows with only Record2 set.
        foreach (var r2 in set2.Where(x => !pairedSecondRecords.Contains(x.Record)))
        {
            matchedRecords.Add(new MatchedContactRecord
            {
                CallDateTime = r2.DateTime,
                Record2 = r2.Record
            });
        }

        Serilog.Log.Debug($"{StringTable.low()}{totalMatched}{StringTable.lox()}{matchedRecords.Count}{StringTable.loy()}");

        // MinValue sorts earliest, so rows with unparsed dates come first in the result; OrderBy
        // is stable, so equal times keep their insertion order.
        return matchedRecords.OrderBy(m => m.CallDateTime).ToList();
    }

    /// <summary>
    /// Keeps the first of any entries that share a parsed DateTime, direction, case-insensitive
    /// RecordType and trimmed BaseNumber and whose durations differ by at most 2 s. Entries with
    /// unparsed dates are never dropped, and lists of zero or one entry are returned unchanged.
    /// Each item is compared with every kept item, so the cost grows quadratically.
    /// </summary>
    private static List<RecordEntry> DeduplicateParsedRecords(List<RecordEntry> parsedList)
    {
        if (parsedList.Count <= 1) return parsedList;

        var result = new List<RecordEntry>(parsedList.Count);

        foreach (var item in parsedList)
        {
            var current = item;
            if (current.DateTime != DateTime.MinValue &&
                result.Any(existing =>
                    existing.DateTime == current.DateTime &&
                    existing.IsIncoming == current.IsIncoming &&
                    string.Equals(existing.Record.RecordType, current.Record.RecordType, StringComparison.OrdinalIgnoreCase) &&
                    Math.Abs(existing.DurationSeconds - current.DurationSeconds) <= 2 &&
                    string.Equals(existing.Record.BaseNumber?.Trim(), current.Record.BaseNumber?.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            result.Add(item);
        }

        return result;
    }

    /// <summary>
    /// Adds one duration per row, taken from Record1 when it is present and from Record2 otherwise;
    /// rows with no record or an empty Duration add nothing.
    /// </summary>
    public TimeSpan CalculateTotalDurationFromMatched(List<MatchedContactRecord> matchedRecords)
    {
        var totalSeconds = 0;
        var processedRecords = new HashSet<MutualContactRecord>();
        var processedKeys = new HashSet<string>();

        foreach (var matched in matchedRecords)
        {
            var record = matched.Record1 ?? matched.Record2;
            if (record != null && !string.IsNullOrEmpty(record.Duration))
            {
                // Skips a row whose Record2 object was already counted, so a second-list record
                // attached to several rows through the fallback search counts once.
                if (matched.Record2 != null && !processedRecords.Add(matched.Record2))
                    continue;

                if (matched.Record1 != null)
                {
                    // Also skips rows whose Record1 repeats the Date, Duration and Type text of an
                    // earlier counted row.
                    var key = $"{matched.Record1.Date}{StringTable.loz()}{matched.Record1.Duration}{StringTable.loz()}{matched.Record1.Type}";
                    if (!processedKeys.Add(key))
                        continue;
                }

                // A duration that cannot be parsed adds 0.
                var durationSeconds = ParseDurationToSeconds(record.Duration);
                totalSeconds += durationSeconds;
            }
        }

        return TimeSpan.FromSeconds(totalSeconds);
    }

    /// <summary>
    /// Returns 0 for null, blank or unrecognised text.
    /// </summary>
    public int ParseDurationToSeconds(string duration)
    {
        if (string.IsNullOrWhiteSpace(duration))
            return 0;

        // Replaces two StringTable substrings with a third before the unit checks.
        var trimmed = duration.Trim().Replace(StringTable.GetString355(), StringTable.CachedString628()).Replace(StringTable.lpa(), StringTable.CachedString628()).Trim();

        // Text ending in either StringTable suffix is read as a plain count of seconds once the
        // suffix is removed; if the remainder does not parse, the later checks are tried.
        if (trimmed.EndsWith(StringTable.CachedString626(), StringComparison.OrdinalIgnoreCase))
        {
            var numberStr = trimmed.Replace(StringTable.CachedString626(), StringTable.CachedString628(), StringComparison.OrdinalIgnoreCase).Trim();
            if (int.TryParse(numberStr, out int saniye)) return saniye;
        }

        if (trimmed.EndsWith(StringTable.CachedString633(), StringComparison.OrdinalIgnoreCase))
        {
            var numberStr = trimmed.Replace(StringTable.CachedString633(), StringTable.CachedString628(), StringComparison.OrdinalIgnoreCase).Trim();
            if (int.TryParse(numberStr, out int sn)) return sn;
        }

        // Text containing the StringTable marker is split on ':'. For example, "01:02:03" gives
        // 3600 + 120 + 3 = 3723, and "2:05" gives 125. Other part counts fall through to the plain
        // integer parse.
        if (trimmed.Contains(StringTable.lpb()))
        {
            var parts = trimmed.Split(':');
            if (parts.Length == 3 &&
                int.TryParse(parts[0], out int h) &&
                int.TryParse(parts[1], out int m) &&
                int.TryParse(parts[2], out int s))
            {
                return h * 3600 + m * 60 + s;
            }
            else if (parts.Length == 2 &&
                     int.TryParse(parts[0], out int m2) &&
                     int.TryParse(parts[1], out int s2))
            {
                return m2 * 60 + s2;
            }
        }

        // A bare integer such as "45" is taken as 45 seconds.
        if (int.TryParse(trimmed, out int rawSeconds))
            return rawSeconds;

        return 0;
    }

    /// <summary>
    /// Returns MinValue as the "no date" value for null, empty or unparseable input.
    /// ProjectDateHelper is tried first, then DateTime.TryParse with the current culture.
    /// </summary>
    public DateTime ParseDate(string dateStr)
    {
        if (string.IsNullOrEmpty(dateStr))
            return DateTime.MinValue;

        if (GartaTro.UI.Helpers.ProjectDateHelper.TryParseDateTime(dateStr, out var parsed))
            return parsed;

        if (DateTime.TryParse(dateStr, out var parsedStd))
            return parsedStd;

        return DateTime.MinValue;
    }

    /// <summary>
    /// Uses the same folding as the call-type checks and tests for three StringTable markers.
    /// </summary>
    public static bool IsSmsRecordType(string recordType)
    {
        if (string.IsNullOrWhiteSpace(recordType))
            return false;

        var normalized = recordType.Trim()
            .Replace('İ', 'i').Replace('I', 'i').Replace('ı', 'i')
            .ToLowerInvariant();

        return normalized.Contains(StringTable.loq())
            || normalized.Contains(StringTable.lor())
            || normalized.Contains(StringTable.los());
    }

    public static bool IsIncomingSmsType(string smsType)
    {
        return IsIncomingCallType(smsType);
    }

    /// <summary>
    /// This is the plain complement of the incoming check, so null, blank or unrecognised types
    /// count as outgoing here, unlike IsOutgoingCallType.
    /// </summary>
    public static bool IsOutgoingSmsType(string smsType)
    {
        return !IsIncomingCallType(smsType);
    }

    /// <summary>
    /// Parse results are computed once per record so the filters and sorts do not reparse them; as
    /// a class, it lets FirstOrDefault yield null when nothing matches.
    /// </summary>
    private sealed class RecordEntry
    {
        public required MutualContactRecord Record { get; init; }
        public DateTime DateTime { get; init; }
        public int DurationSeconds { get; init; }
        public bool IsIncoming { get; init; }
    }
}
