/*
 * Describes one co-location finding: the time window, matched text, location parts, base number,
 * match type, distance and the list of participating lines. Display properties such as
 * DistanceDisplay, IsExactMatch and MultiSubscriberBadge are computed on each read from those
 * stored values, so they never go stale. The BaseNumber setter runs every value through
 * CleanCoordinateZeros, which strips a trailing distance suffix, applies a fixed chain of regex
 * rewrites and merges "↔" pairs. The static FormatSignalTimes helpers turn a list of timestamps
 * into day-grouped text, with a character cap, or into bare times when the session window already
 * names the day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using App.Strings;
using GartaTro.UI.Services.Excel;

namespace GartaTro.UI.Models.Analysis;

/// <summary>
/// Gelişmiş Multi-Subscriber Conjunction sonucu.
/// Birbirinden FARKLI 3+ abonenin aynı minute-bucket'ta aynı hücre/adresten iletişim yapması.
/// </summary>
public class CoLocationResult
{
    private string _timeWindow = string.Empty;
    public string TimeWindow
    {
        get => _timeWindow;
        set => _timeWindow = value;
    }

    private string _matches = string.Empty;
    public string Matches
    {
        get => _matches;
        set => _matches = value;
    }

    private string _city;
    public string City
    {
        get => _city;
        set => _city = value;
    }

    private string _district;
    public string District
    {
        get => _district;
        set => _district = value;
    }

    private string _mahalle;
    public string Mahalle
    {
        get => _mahalle;
        set => _mahalle = value;
    }

    public string LocationSummary
    {
        get
        {
            // A placeholder string is returned only when all three parts are null or empty. If any
            // part is set, the formatter receives all three, including the empty ones.
            if (string.IsNullOrEmpty(City)
                && string.IsNullOrEmpty(District)
                && string.IsNullOrEmpty(Mahalle))
            {
                return StringTable.CachedString674();
            }

            return BaseStationParser.FormatCityDistrictMahalle(City, District, Mahalle);
        }
    }

    private string _baseNumber = string.Empty;
    /// <summary>Baz/hücre numarası.</summary>
    public string BaseNumber
    {
        get => _baseNumber;
        // Values are cleaned on the way in, so the stored value is already cleaned and a null
        // value is stored as an empty string.
        set => _baseNumber = CleanCoordinateZeros(value);
    }

    /// <summary>UI gösterimi: gereksiz sıfırları temizlenmiş baz numarası.</summary>
    public string DisplayBaseNumber => CleanCoordinateZeros(BaseNumber);

    private string _matchType = StringTable.CL_ExactCellMatch();
    /// <summary>Eşleşme türü.</summary>
    public string MatchType
    {
        get => _matchType;
        set => _matchType = value;
    }

    /// <summary>
    /// Starts at 0, not null. A fresh result therefore counts as an exact match and shows the
    /// exact-match text until a distance is assigned.
    /// </summary>
    private double? _distanceMeters = 0;
    /// <summary>Merkez nokta mesafesi (metre). Null = hesaplanmadı.</summary>
    public double? DistanceMeters
    {
        get => _distanceMeters;
        set => _distanceMeters = value;
    }

    /// <summary>UI gösterimi: tam eşleşme veya yaklaşık mesafe (metre).</summary>
    public string DistanceDisplay
    {
        get
        {
            // A missing distance is shown as exact only when MatchType marks an exact match;
            // otherwise the placeholder is shown. Zero or negative distances are always exact.
            // Larger values are rounded with Math.Round's default to-even rule, so 152.6 shows as
            // 153 and 152.5 as 152.
            if (!DistanceMeters.HasValue)
                return IsExactMatch ? StringTable.CL_CellExactMatchShort() : StringTable.CachedString674();

            if (DistanceMeters.Value <= 0)
                return StringTable.CL_CellExactMatchShort();

            return $"{StringTable.CL_ApproxPrefix()}{Math.Round(DistanceMeters.Value).ToString(StringTable.CL_DistanceFormat())}{StringTable.CL_MetersAway()}";
        }
    }

    /// <summary>Tam eşleşme mi? (exact-match)</summary>
    public bool IsExactMatch =>
        MatchType.StartsWith(StringTable.CL_ExactCellMatch(), StringComparison.OrdinalIgnoreCase) ||
        (DistanceMeters.HasValue && DistanceMeters.Value <= 0);

    // ── Çok Abonesi İşaretleyici (Multi-Subscriber) ────────────

    /// <summary>Katılımcı sayısı (Abone/Hat sayısı).</summary>
    public int ParticipantCount => Participants?.Count ?? 0;

    /// <summary>3 veya daha fazla farklı hat birleşimi var mı? (Çok abonesi)</summary>
    public bool IsMultiSubscriber => ParticipantCount >= 3;

    /// <summary>UI gösterimi: katılımcı sayısına göre rozet metni.</summary>
    public string MultiSubscriberBadge
    {
        // Counts of 4 or more show the number followed by a suffix, e.g. 5 gives "5" plus that
        // suffix. Exactly 3 gets its own text. Every count below 3, including 0 and 1, falls to
        // the two-line text.
        get => ParticipantCount switch
        {
            >= 4 => $"{ParticipantCount}{StringTable.CL_ExcessHatFound()}",
            3 => StringTable.CL_SuspiciousThreeHat(),
            _ => StringTable.CL_LegacyTwoHat()
        };
    }

    /// <summary>Penceredeki baz geçişi sayısı (PDF raporunun özet satırı okur; analiz doldurmaz).</summary>
    public int TransitionCount { get; set; }

    /// <summary>Birden çok bulgunun birleştirilmesiyle oluşan sonuç mu?</summary>
    public bool IsConsolidated { get; set; }

    /// <summary>Toplam katılımcı sayısı gösterimi.</summary>
    public string ParticipantCountDisplay => $"{ParticipantCount}{StringTable.CL_PhoneLineHi()}";

    /// <summary>
    /// The setter accepts null. ParticipantCount treats null as 0, so the badges still work then.
    /// </summary>
    private List<CoLocationParticipant> _participants = new();
    public List<CoLocationParticipant> Participants
    {
        get => _participants;
        set => _participants = value;
    }

    /// <summary>
    /// Baz numarasındaki gereksiz sıfırları temizler; "↔" ile ayrılmış eşleşme çiftlerini tekilleştirip birleştirir.
    /// </summary>
    public static string CleanCoordinateZeros(string? text)
    {
        // The pair branch runs only when the text contains "↔". Any other text goes through the
        // same suffix strip and single-value cleaning at the end.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        // Eşleşme çiftleri ("A ↔ B") — ikisini birleştirip temizle
        if (text.Contains('↔'))
        {
            // The distance suffix is captured from the whole text before splitting, because each
            // part has its own suffix removed below.
            var distMatch = Regex.Match(text, StringTable.CL_DistanceSuffixPattern(), RegexOptions.IgnoreCase);
            var distSuffix = distMatch.Success ? distMatch.Value.Trim() : null;

            var parts = text.Split('↔', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var cleaned = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in parts)
            {
                // Parts that clean to blank are dropped. Duplicates are compared without regard to
                // case, and the first spelling is kept in its original order.
                var value = CleanSingleCoordinate(StripTrailingDistanceSuffix(part));
                if (string.IsNullOrWhiteSpace(value))
                    continue;
                if (seen.Add(value))
                    cleaned.Add(value);
            }

            if (cleaned.Count == 0)
                return string.Empty;

            // With one survivor, e.g. "A ↔ a", only that value is returned, and the captured
            // distance suffix is not reattached.
            if (cleaned.Count == 1)
                return cleaned[0];

            var conjunction = string.Join(StringTable.CL_ConjunctionSeparator(), cleaned);
            // The suffix is added back only when it does not match the pattern for a different or
            // other match.
            if (!string.IsNullOrEmpty(distSuffix) &&
                !Regex.IsMatch(distSuffix, StringTable.CL_DifferentOtherPattern(), RegexOptions.IgnoreCase))
            {
                return conjunction + StringTable.CL_SuffixSeparator() + distSuffix;
            }

            return conjunction;
        }

        return CleanSingleCoordinate(StripTrailingDistanceSuffix(text));
    }

    /// <summary>
    /// Koordinat metninin sonundaki eşleşme mesafesi ekini kaldırır.
    /// </summary>
    public static string StripTrailingDistanceSuffix(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        // Removes only what the trailing-distance pattern matches, then trims the surrounding
        // whitespace.
        return Regex.Replace(text, StringTable.CL_TrailingDistancePattern(), string.Empty, RegexOptions.IgnoreCase).Trim();
    }

    private static string CleanSingleCoordinate(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        string s = text;

        // The seven rewrites run in sequence, each on the previous result, so reordering them
        // changes the output.
        s = Regex.Replace(s, StringTable.CL_CoordinatePattern1(), StringTable.CL_CoordinateReplacement1());
        s = Regex.Replace(s, StringTable.CL_CoordinatePattern2(), StringTable.CL_CoordinateReplacement1());
        s = Regex.Replace(s, StringTable.CL_CoordinatePattern3(), StringTable.CL_CoordinateReplacement3());
        s = Regex.Replace(s, StringTable.CL_CoordinatePattern4(), StringTable.CL_CoordinateReplacement4());
        s = Regex.Replace(s, StringTable.CL_CoordinatePattern5(), StringTable.CL_CoordinateReplacement5());
        s = Regex.Replace(s, StringTable.CL_CoordinatePattern6(), StringTable.CL_CoordinateReplacement6());
        s = Regex.Replace(s, StringTable.CL_CoordinatePattern7(), StringTable.CL_SuffixSeparator());

        // Trims whitespace, then strips trailing commas.
        return s.Trim().TrimEnd(',');
    }

    public static string FormatSignalTimesForSession(
        List<DateTime>? rawDates,
        string? fallback = null,
        string? sessionTimeWindow = null)
    {
        // With no dates, a blank fallback gives the placeholder. A single-line fallback longer
        // than 12 characters, with ':' at index 10 and its first ten characters matching the start
        // of the session window, is shortened to the trimmed text after index 11. This drops the
        // day prefix the window already shows.
        if (rawDates == null || rawDates.Count == 0)
        {
            if (string.IsNullOrWhiteSpace(fallback)) return StringTable.CachedString674();
            if (!string.IsNullOrWhiteSpace(sessionTimeWindow) &&
                !fallback.Contains('\n') &&
                fallback.Length > 12 &&
                fallback[10] == ':' &&
                sessionTimeWindow.AsSpan().StartsWith(fallback.AsSpan(0, 10), StringComparison.Ordinal))
            {
                return fallback[11..].Trim();
            }

            return fallback;
        }

        // Dates are sorted and grouped by calendar day. The shortcut applies only when all of them
        // fall on one day.
        var grouped = rawDates.OrderBy(x => x).GroupBy(d => d.Date).ToList();
        if (grouped.Count == 1 && !string.IsNullOrWhiteSpace(sessionTimeWindow))
        {
            var day = grouped[0].Key.ToString(StringTable.CachedString496());
            // The window must start with that day in the same format, and its remainder must hold
            // no other date per CL_DatePattern. Otherwise the full day-prefixed format is used.
            if (sessionTimeWindow.StartsWith(day, StringComparison.Ordinal)
                && !Regex.IsMatch(sessionTimeWindow[day.Length..], StringTable.CL_DatePattern()))
            {
                var times = grouped[0].Select(d => d.ToString(StringTable.UITIME_HH_MM_SS())).Distinct();
                return string.Join(StringTable.CachedString723(), times);
            }
        }

        return FormatSignalTimes(rawDates, fallback);
    }

    public static string FormatSignalTimes(List<DateTime>? rawDates, string? fallback = null)
    {
        // The fallback is returned unchanged even if it is whitespace; only null becomes the
        // placeholder.
        if (rawDates == null || rawDates.Count == 0)
            return fallback ?? StringTable.CachedString674();

        // Limits the combined length of the day blocks.
        const int maxChars = 28000;
        var grouped = rawDates.OrderBy(x => x).GroupBy(d => d.Date).ToList();
        var blocks = new List<string>();
        var usedChars = 0;

        for (var gi = 0; gi < grouped.Count; gi++)
        {
            var g = grouped[gi];
            // Within a day, times keep sorted order, and repeats of the same second appear once.
            var times = g.Select(d => d.ToString(StringTable.UITIME_HH_MM_SS())).Distinct();
            var block = g.Key.ToString(StringTable.CachedString496()) + StringTable.CL_DateTimesSeparator() + string.Join(StringTable.CachedString723(), times);
            // The overflowing day is counted as remaining. With 10 days and the 7th overflowing,
            // gi is 6 and the marker reports 4. If the first block alone exceeds the cap, only the
            // marker is returned.
            if (usedChars + block.Length > maxChars)
            {
                var remaining = grouped.Count - gi;
                blocks.Add($"{StringTable.CL_SignalTimesMorePrefix()}{remaining}{StringTable.CL_SignalTimesMoreSuffix()}");
                break;
            }

            blocks.Add(block);
            // Adds one character per block on top of its length, so the tally equals the joined
            // length only when the separator is one character long.
            usedChars += block.Length + 1;
        }

        return string.Join(StringTable.App_UiString_Control_68(), blocks);
    }
}
