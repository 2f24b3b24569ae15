/*
 * Aggregates co-location results: the constructor folds a result's base numbers and participants
 * into case-insensitive sets and a participant map keyed by number, then RecalculateStats derives
 * the date span and the widest spread between participant coordinates. MergeFrom replays another
 * accumulator's bases, coordinates and participants through the same AddParticipant path, so an
 * entry with a repeated number is merged rather than added twice. The constructor and MergeFrom
 * both end with RecalculateStats, which keeps the stats in line with the collections.
 */
using System.Globalization;
using App.Strings;
using GartaTro.UI.Models.Analysis;

namespace GartaTro.UI.Services.Analysis;

public partial class CoLocationAnalysisService : ICoLocationAnalysisService
{
    private sealed partial record CallRecord
    {
        /// <summary>
        /// The backing field starts from the BaseMahalleText value. An init assignment to
        /// BaseMahalle replaces it.
        /// </summary>
        private string? baseMahalleText = BaseMahalleText;

        public string BaseMahalle
        {
            get => baseMahalleText;
            init => baseMahalleText = value;
        }
    }

    /// <summary>
    /// Holds one base number with its first call record, a single latitude/longitude and the full
    /// list of records.
    /// </summary>
    private sealed record CallEndpoint(string BaseNo, CallRecord First, double Latitude, double Longitude, List<CallRecord> Records);

    private sealed partial class CoLocationAccumulator
    {
        /// <summary>
        /// Keyed by participant number, ignoring case. AddParticipant merges a repeated number into
        /// the stored entry instead of overwriting it.
        /// </summary>
        private readonly Dictionary<string, CoLocationParticipant> participantMap = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> baseIdSet = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> rawBaseSet = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A list with a linear duplicate check. Duplicates must match the tuple exactly, so
        /// coordinates that differ in the last digit count as separate points.
        /// </summary>
        private readonly List<(double, double)> coordList = new();
        private readonly List<DateTime> signalDateList = new();
        /// <summary>
        /// These stay at default(DateTime) until a signal date is collected, because
        /// RecalculateStats only updates them when dates exist.
        /// </summary>
        private DateTime minDateValue;
        private DateTime maxDateValue;
        private double maxDistanceValue;
        private bool strictSameValue;

        /// <summary>
        /// These return the live collections. A caller that changes them alters the accumulator
        /// without the stats being recomputed.
        /// </summary>
        public Dictionary<string, CoLocationParticipant> ParticipantsByPhone => participantMap;
        public HashSet<string> BaseIdentifiers => baseIdSet;
        public HashSet<string> RawBases => rawBaseSet;
        public List<(double, double)> DistinctCoordinates => coordList;
        public List<DateTime> AllSignalDates => signalDateList;

        public DateTime MinDate
        {
            get => minDateValue;
            private set => minDateValue = value;
        }

        public DateTime MaxDate
        {
            get => maxDateValue;
            private set => maxDateValue = value;
        }

        public double MaxDistance
        {
            get => maxDistanceValue;
            private set => maxDistanceValue = value;
        }

        public bool IsStrictlySameBase
        {
            get => strictSameValue;
            private set => strictSameValue = value;
        }

        public CoLocationAccumulator(CoLocationResult result)
        {
            IsStrictlySameBase = result.IsExactMatch;
            // A null distance becomes 0. RecalculateStats at the end of the constructor then
            // replaces this value with the spread computed from the participant coordinates.
            MaxDistance = result.DistanceMeters.GetValueOrDefault();

            foreach (var rawBase in ExpandBaseNumbers(result.BaseNumber))
            {
                RawBases.Add(rawBase);
                var baseId = ExtractBaseIdentifier(rawBase);
                if (!string.IsNullOrEmpty(baseId))
                    BaseIdentifiers.Add(baseId);
            }

            foreach (var participant in result.Participants)
                AddParticipant(participant);

            RecalculateStats();
        }

        private void AddParticipant(CoLocationParticipant participant)
        {
            // Participants without a number are dropped entirely, so none of their coordinates,
            // bases or dates are counted.
            if (string.IsNullOrWhiteSpace(participant.Number))
                return;

            // Keeps only coordinates inside the valid ranges and treats (0, 0) as a missing
            // position. For example, (91, 30) and (0, 0) are skipped, while (41.0, 29.0) is added.
            if (participant.Latitude.HasValue && participant.Longitude.HasValue
                && participant.Latitude.Value >= -90 && participant.Latitude.Value <= 90
                && participant.Longitude.Value >= -180 && participant.Longitude.Value <= 180
                && !(participant.Latitude.Value == 0 && participant.Longitude.Value == 0))
            {
                var coordinate = (participant.Latitude.Value, participant.Longitude.Value);
                if (!DistinctCoordinates.Any(existing => existing == coordinate))
                    DistinctCoordinates.Add(coordinate);
            }

            if (!string.IsNullOrWhiteSpace(participant.BaseNumber))
            {
                foreach (var rawBase in ExpandBaseNumbers(participant.BaseNumber))
                {
                    RawBases.Add(rawBase);
                    var baseId = ExtractBaseIdentifier(rawBase);
                    if (!string.IsNullOrEmpty(baseId))
                        BaseIdentifiers.Add(baseId);
                }
            }

            if (!ParticipantsByPhone.TryGetValue(participant.Number, out var existingParticipant))
            {
                // The stored copy gets its base text rebuilt from the distinct expanded pieces. If
                // nothing expands, the participant is stored unchanged.
                var joinedBases = string.Join(StringTable.neq(), ExpandBaseNumbers(participant.BaseNumber).Distinct(StringComparer.OrdinalIgnoreCase));
                ParticipantsByPhone[participant.Number] = !string.IsNullOrEmpty(joinedBases)
                    ? participant with { BaseNumber = joinedBases }
                    : participant;

                // RawDates take precedence. When they are present, the early return skips FullDate
                // parsing.
                if (participant.RawDates != null && participant.RawDates.Count > 0)
                {
                    AllSignalDates.AddRange(participant.RawDates);
                    return;
                }

                if (!string.IsNullOrWhiteSpace(participant.FullDate))
                {
                    // FullDate is split on commas, semicolons and line breaks. Each piece is tried
                    // against dateFormats with the invariant culture, then with the general
                    // current-culture parse, and pieces that fail both are skipped.
                    foreach (var datePart in participant.FullDate.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (DateTime.TryParseExact(datePart.Trim(), dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                            || DateTime.TryParse(datePart.Trim(), out parsed))
                        {
                            AllSignalDates.Add(parsed);
                        }
                    }
                }
            }
            else
            {
                // Only RawDates feed the merged list, which is de-duplicated and sorted ascending.
                // For example, [t2, t1] plus [t1] gives [t1, t2].
                var mergedDates = (existingParticipant.RawDates ?? new List<DateTime>())
                    .Concat(participant.RawDates ?? new List<DateTime>())
                    .Distinct()
                    .OrderBy(d => d)
                    .ToList();

                // Builds an ordered union of both base lists, with the existing pieces first,
                // comparing case-insensitively, so the first spelling seen wins.
                var mergedBases = new List<string>();
                var seenBases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var rawBase in ExpandBaseNumbers(existingParticipant.BaseNumber).Concat(ExpandBaseNumbers(participant.BaseNumber)))
                {
                    if (seenBases.Add(rawBase))
                        mergedBases.Add(rawBase);
                }

                // If neither side expands to any piece, this falls back to the existing text, or
                // to a StringTable value when that text is null.
                var baseText = mergedBases.Count > 0
                    ? string.Join(StringTable.neq(), mergedBases)
                    : existingParticipant.BaseNumber ?? StringTable.CachedString628();

                // Keeps the existing name. Each location field takes the existing value unless it
                // is null, so the first non-null value seen for a number sticks.
                ParticipantsByPhone[participant.Number] = new CoLocationParticipant(
                    existingParticipant.Name,
                    participant.Number,
                    FormatDateSummary(mergedDates),
                    mergedDates,
                    baseText,
                    existingParticipant.Latitude ?? participant.Latitude,
                    existingParticipant.Longitude ?? participant.Longitude,
                    existingParticipant.City ?? participant.City,
                    existingParticipant.District ?? participant.District,
                    existingParticipant.Mahalle ?? participant.Mahalle);

                // Adds the incoming participant's dates to the list, keeping all dates gathered so far.
                if (participant.RawDates != null && participant.RawDates.Count > 0)
                {
                    AllSignalDates.AddRange(participant.RawDates);
                }
                else if (!string.IsNullOrWhiteSpace(participant.FullDate))
                {
                    foreach (var datePart in participant.FullDate.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (DateTime.TryParseExact(datePart.Trim(), dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                            || DateTime.TryParse(datePart.Trim(), out parsed))
                        {
                            AllSignalDates.Add(parsed);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Bases merge through the sets and coordinates through the same linear check. Participants
        /// then pass through AddParticipant, which also re-adds their bases, coordinates and dates.
        /// </summary>
        public void MergeFrom(CoLocationAccumulator other)
        {
            foreach (var rawBase in other.RawBases)
                RawBases.Add(rawBase);

            foreach (var baseId in other.BaseIdentifiers)
                BaseIdentifiers.Add(baseId);

            foreach (var coordinate in other.DistinctCoordinates)
            {
                if (!DistinctCoordinates.Any(existing => existing == coordinate))
                    DistinctCoordinates.Add(coordinate);
            }

            foreach (var participant in other.ParticipantsByPhone.Values)
                AddParticipant(participant);

            // A merge can only clear strictness: if either side is non-strict, the merged result
            // is non-strict.
            if (!other.IsStrictlySameBase)
                IsStrictlySameBase = false;

            RecalculateStats();
        }

        public void RecalculateStats()
        {
            // With no dates, MinDate and MaxDate keep their previous values.
            if (AllSignalDates.Count > 0)
            {
                MinDate = AllSignalDates.Min();
                MaxDate = AllSignalDates.Max();
            }

            double maxDist = 0;
            // Compares every pair of coordinates, so the cost grows with the square of the count.
            // For example, four points need six distance calls.
            if (DistinctCoordinates.Count > 1)
            {
                for (int i = 0; i < DistinctCoordinates.Count; i++)
                {
                    for (int k = i + 1; k < DistinctCoordinates.Count; k++)
                    {
                        double dist = CalculateDistanceMeters(
                            DistinctCoordinates[i].Item1, DistinctCoordinates[i].Item2,
                            DistinctCoordinates[k].Item1, DistinctCoordinates[k].Item2);
                        if (dist > maxDist)
                            maxDist = dist;
                    }
                }
            }

            // Fewer than two coordinates leave MaxDistance at 0. A spread over 1 meter clears
            // IsStrictlySameBase, but a small spread never sets it back to true.
            MaxDistance = maxDist;
            if (maxDist > 1)
                IsStrictlySameBase = false;
        }
    }
}
