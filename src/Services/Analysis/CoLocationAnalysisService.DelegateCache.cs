/*
 * Holds the nested helpers used by the co-location service. One part is a static cache of LINQ
 * delegates: each slot is filled with ??= from methods on a shared singleton the first time it is
 * used, and the same delegate is reused afterwards. Small holder classes carry a time window, an
 * anchor record, a date range or a record set, so their methods can be passed as predicates.
 * AnalysisScope turns raw located-call rows into CallRecord values with a resolved base, city,
 * district and coordinates, caching base-string parses per scope. Three participant builders group
 * records by phone into a CoLocationParticipant; they differ in where the location fields come
 * from. Every field initialised with null! must be assigned before its owner's methods run.
 */
using App.Records;
using App.Strings;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services.Excel;

namespace GartaTro.UI.Services.Analysis;

/// <summary>
/// Co-Location (Ortak Konum) analizi servisi.
/// Belirli zaman penceresi ve mesafe esigi ile iki hat arasinda ayni konumda bulunma tespiti yapar.
/// </summary>
public partial class CoLocationAnalysisService : ICoLocationAnalysisService
{
    private sealed partial class AnalysisDelegateCache
    {
        /// <summary>
        /// Single shared instance whose methods back the static delegate slots below; code outside
        /// this class reaches those methods only through it.
        /// </summary>
        internal static readonly AnalysisDelegateCache Instance = new();

        /// <summary>
        /// Each slot stays null until its first caller stores a delegate with ??=, and that stored
        /// delegate is reused on later calls.
        /// </summary>
        internal static Func<CallRecord, bool>? RecordFilterA, RecordFilterB;
        internal static Func<CallRecord, DateTime>? RecordDateKeyA, RecordDateKeyC, RecordDateKeyF, RecordDateKeyG, RecordDateKeyM, RecordParsedDate;
        internal static Func<CallRecord, string>? RecordNameKeyD, RecordNameKeyG, RecordNameKeyH, RecordNameKeyL, RecordBaseNumber;
        internal static Func<DateTime, DateTime>? DateKeyIdentity, DateKeyIdentityB, DateKeyIdentityC, DateKeyIdentityD;
        internal static Func<string, bool>? TextFilterB, TextFilterC, TextFilterD, TextHasContent;

        internal DateTime RecordDateKeyO(CallRecord record) => record.ParsedDate;

        internal DateTime SelectDate(DateTime date) => date;

        internal string RecordBaseNumberKey(CallRecord record) => record.BaseNumber;

        internal DateTime RecordParsedDateValue(CallRecord record) => record.ParsedDate;

        internal DateTime ReturnDate(DateTime date) => date;

        internal string RecordBaseNumberValue(CallRecord record) => record.BaseNumber;

        /// <summary>
        /// Whitespace-only text counts as blank here, so a base number of only spaces is dropped by
        /// the filters that use this.
        /// </summary>
        internal bool SelectText(string text) => !string.IsNullOrWhiteSpace(text);

        internal bool IsNonBlankA(string text) => !string.IsNullOrWhiteSpace(text);

        /// <summary>
        /// Uses IsNullOrEmpty rather than IsNullOrWhiteSpace, so a city made only of spaces still
        /// counts as present.
        /// </summary>
        internal bool HasCityB(CoLocationParticipant participant) => !string.IsNullOrEmpty(participant.City);

        internal bool HasDistrictB(CoLocationParticipant participant) => !string.IsNullOrEmpty(participant.District);

        internal bool HasMahalleB(CoLocationParticipant participant) => !string.IsNullOrEmpty(participant.Mahalle);

        internal string DescribeParticipantWithDate(CoLocationParticipant participant)
        {
            // Joins name, number and full date with separator strings taken from StringTable, in
            // that fixed order.
            return $"{participant.Name}{StringTable.CachedString682()}{participant.Number}{StringTable.GetStringSlot3058()}{participant.FullDate}{StringTable.GetStringSlot2905()}";
        }

        /// <summary>
        /// A result with no distance yields 0, so it cannot be told apart from one whose distance
        /// really is zero metres.
        /// </summary>
        internal double ResultDistanceA(CoLocationResult result) => result.DistanceMeters.GetValueOrDefault();

        internal string ResultBaseNumberA(CoLocationResult result) => result.BaseNumber;

        internal DateTime RecordDateA(CallRecord record) => record.ParsedDate;

        internal string RecordPhoneA(CallRecord record) => record.PhoneNumber;

        internal string RecordPhoneB(CallRecord record) => record.PhoneNumber;

        internal DateTime RecordDateB(CallRecord record) => record.ParsedDate;

        internal DateTime DateIdentityB(DateTime date) => date;

        internal string RecordBaseNumberB(CallRecord record) => record.BaseNumber;

        internal bool IsNonBlankB(string text) => !string.IsNullOrWhiteSpace(text);

        internal DateTime RecordDateC(CallRecord record) => record.ParsedDate;

        internal DateTime RecordDateD(CallRecord record) => record.ParsedDate;

        internal bool HasCityC(CoLocationParticipant participant) => !string.IsNullOrEmpty(participant.City);

        internal bool HasDistrictC(CoLocationParticipant participant) => !string.IsNullOrEmpty(participant.District);

        internal bool HasMahalleC(CoLocationParticipant participant) => !string.IsNullOrEmpty(participant.Mahalle);

        internal string DescribeParticipantB(CoLocationParticipant participant)
        {
            return participant.Name + StringTable.CachedString682() + participant.Number + StringTable.CachedString683();
        }

        /// <summary>
        /// Materialises the group once so the FirstOrDefault, Min, Max and Select passes below do
        /// not enumerate the grouping again. GroupBy never yields an empty group, so records[0]
        /// exists and Min and Max do not throw. Latitude and longitude are searched separately, so
        /// they may come from different records, and each falls back to 0 when no record has a
        /// non-zero value. For example, latitudes null, 0 and 39.9 give 39.9.
        /// </summary>
        internal LocationBatchRange<string, CallRecord, double, double, List<CallRecord>, DateTime, DateTime, HashSet<string>> BuildClusterB(IGrouping<string, CallRecord> group)
        {
            var records = group.ToList();
            var latitude = records.FirstOrDefault(RecordFilterA ??= Instance.HasNonZeroLatitude)?.Latitude ?? 0d;
            var longitude = records.FirstOrDefault(RecordFilterB ??= Instance.HasNonZeroLongitude)?.Longitude ?? 0d;
            var minDate = records.Min(RecordDateKeyF ??= Instance.ClusterMinDateKey);
            var maxDate = records.Max(RecordDateKeyG ??= Instance.ClusterMaxDateKey);
            // The HashSet removes repeated phones, so a phone with many calls in the cluster
            // appears once.
            var phones = new HashSet<string>(records.Select(RecordNameKeyH ??= Instance.ClusterPhoneKey));

            return new LocationBatchRange<string, CallRecord, double, double, List<CallRecord>, DateTime, DateTime, HashSet<string>>(
                group.Key, records[0], latitude, longitude, records, minDate, maxDate, phones);
        }

        /// <summary>
        /// A stored latitude of exactly 0 is treated as missing, the same as null.
        /// </summary>
        internal bool HasNonZeroLatitude(CallRecord record) => record.Latitude.HasValue && record.Latitude.Value != 0d;

        internal bool HasNonZeroLongitude(CallRecord record) => record.Longitude.HasValue && record.Longitude.Value != 0d;

        internal DateTime ClusterMinDateKey(CallRecord record) => record.ParsedDate;

        internal DateTime ClusterMaxDateKey(CallRecord record) => record.ParsedDate;

        internal string ClusterPhoneKey(CallRecord record) => record.PhoneNumber;

        internal bool ClusterHasCoordinates(LocationBatchRange<string, CallRecord, double, double, List<CallRecord>, DateTime, DateTime, HashSet<string>> cluster)
        {
            // The cluster counts as located only when both values are non-zero, so a point lying
            // exactly on the equator or the prime meridian is treated as having no coordinates.
            return cluster.Latitude != 0d && cluster.Longitude != 0d;
        }

        internal double ClusterLatitudeKey(LocationBatchRange<string, CallRecord, double, double, List<CallRecord>, DateTime, DateTime, HashSet<string>> cluster)
        {
            return cluster.Latitude;
        }

        /// <summary>
        /// The pair's third element holds the distance, which is what this key returns.
        /// </summary>
        internal double PairDistanceB((CallEndpoint, CallEndpoint, double) pair) => pair.Item3;

        internal DateTime RecordDateE(CallRecord record) => record.ParsedDate;

        internal DateTime RecordDateF(CallRecord record) => record.ParsedDate;

        internal DateTime RecordDateG(CallRecord record) => record.ParsedDate;

        internal string RecordPhoneC(CallRecord record) => record.PhoneNumber;

        internal string RecordPhoneD(CallRecord record) => record.PhoneNumber;

        internal DateTime RecordDateH(CallRecord record) => record.ParsedDate;

        internal DateTime RecordDateI(CallRecord record) => record.ParsedDate;

        internal string RecordPhoneE(CallRecord record) => record.PhoneNumber;

        internal DateTime RecordDateJ(CallRecord record) => record.ParsedDate;

        internal DateTime DateIdentityC(DateTime date) => date;

        internal string RecordBaseNumberC(CallRecord record) => record.BaseNumber;

        internal bool IsNonBlankC(string text) => !string.IsNullOrWhiteSpace(text);

        internal bool HasCityD(CoLocationParticipant participant) => !string.IsNullOrEmpty(participant.City);

        internal bool HasDistrictD(CoLocationParticipant participant) => !string.IsNullOrEmpty(participant.District);

        internal bool HasMahalleD(CoLocationParticipant participant) => !string.IsNullOrEmpty(participant.Mahalle);

        internal string DescribeParticipantC(CoLocationParticipant participant)
        {
            return participant.Name + StringTable.CachedString682() + participant.Number + StringTable.CachedString683();
        }

        internal string ResultTimeWindow(CoLocationResult result) => result.TimeWindow;

        internal double ResultDistanceB(CoLocationResult result) => result.DistanceMeters.GetValueOrDefault();

        internal string ResultBaseNumberB(CoLocationResult result) => result.BaseNumber;

        internal bool ResultIsExactMatch(CoLocationResult result) => result.IsExactMatch;

        internal bool ResultIsMultiSubscriber(CoLocationResult result) => result.IsMultiSubscriber;

        internal string RecordPhoneF(CallRecord record) => record.PhoneNumber;

        internal DateTime RecordDateK(CallRecord record) => record.ParsedDate;

        internal string RecordPhoneG(CallRecord record) => record.PhoneNumber;

        /// <summary>
        /// The three date formatters share one format string from StringTable, so all of them
        /// produce the same output for the same date.
        /// </summary>
        internal string FormatDateA(DateTime date) => date.ToString(StringTable.CachedString622());

        internal string FormatDateB(DateTime date) => date.ToString(StringTable.CachedString622());

        internal string FormatDateC(DateTime date) => date.ToString(StringTable.CachedString622());

        /// <summary>
        /// Seeds a new accumulator from one result; AccumulatorMinDate then reads the earliest date
        /// it holds.
        /// </summary>
        internal CoLocationAccumulator CreateAccumulator(CoLocationResult result) => new CoLocationAccumulator(result);

        internal DateTime AccumulatorMinDate(CoLocationAccumulator accumulator) => accumulator.MinDate;
    }

    /// <summary>
    /// Mutable holder for the window, so every filter that references the same instance sees the
    /// same value.
    /// </summary>
    private sealed class TimeWindow
    {
        public TimeSpan Window;
    }

    private sealed class NearbyCallFilter
    {
        public CallRecord Anchor = null!;
        public TimeWindow Scope = null!;

        /// <summary>
        /// Calls from the anchor's own phone are always rejected. Calls from any other phone pass
        /// when the absolute gap is within the window, boundary included. With a 15-minute window
        /// and the anchor at 10:00, a call at 10:12 gives 12 ≤ 15 and passes, one at 09:45 gives
        /// exactly 15 and passes, and one at 10:16 fails.
        /// </summary>
        internal bool IsNearby(CallRecord other)
        {
            if (other.PhoneNumber != Anchor.PhoneNumber)
                return Math.Abs((other.ParsedDate - Anchor.ParsedDate).TotalMinutes) <= Scope.Window.TotalMinutes;
            return false;
        }

        /// <summary>
        /// Absolute difference, so calls before and after the anchor measure the same way.
        /// </summary>
        internal double MinutesFromAnchor(CallRecord other)
        {
            return Math.Abs((other.ParsedDate - Anchor.ParsedDate).TotalMinutes);
        }
    }

    private sealed class RecordDateRangeFilter
    {
        public DateTime Start;
        public DateTime End;

        /// <summary>
        /// Both bounds are inclusive, so a record stamped exactly at Start or End is kept.
        /// </summary>
        internal bool IsInRange(CallRecord record) => record.ParsedDate >= Start && record.ParsedDate <= End;
    }

    private sealed class SubsetFilter
    {
        public HashSet<CallRecord> Records = null!;

        /// <summary>
        /// True when every record in Records also appears in the list; membership follows
        /// CallRecord's equality.
        /// </summary>
        internal bool ListContainsRecords(List<CallRecord> list) => Records.IsSubsetOf(list);

        /// <summary>
        /// Checks the opposite direction by copying the list into a set first. When both checks are
        /// true, the list and Records hold the same distinct records.
        /// </summary>
        internal bool ListIsWithinRecords(List<CallRecord> list) => new HashSet<CallRecord>(list).IsSubsetOf(Records);
    }

    /// <summary>
    /// Per-run analysis state. The phone aliases, base caches, date and time limits and display
    /// names set here drive ParseRecord and the participant builders.
    /// </summary>
    private sealed class AnalysisScope
    {
        public string Name = null!;
        public List<int> Indexes = null!;
        public HashSet<int> IndexSet = null!;
        public List<string> Phones = null!;
        /// <summary>
        /// Keyed by the raw base-number string, so each distinct string is parsed at most once per
        /// scope.
        /// </summary>
        public Dictionary<string, (string?, string?, string?, double?, double?)> BaseInfoCache = null!;
        public Dictionary<string, string> PhoneAliases = null!;
        public DateTime StartDate;
        public DateTime EndDate;
        public TimeSpan? TimeRangeStart;
        public TimeSpan? TimeRangeEnd;
        public Dictionary<string, (double Latitude, double Longitude)> BaseCoordinates = null!;
        public Dictionary<string, string>? DisplayNames;
        public TimeSpan ClusterWindow;
        public Func<IGrouping<string, CallRecord>, CoLocationParticipant>? ParticipantBuilder;
        public Func<List<CallRecord>, IEnumerable<List<CallRecord>>>? ClusterSplitter;
        public Func<List<CallRecord>, IEnumerable<List<CallRecord>>>? ClusterSplitterB;
        public Func<IGrouping<string, CallRecord>, CoLocationParticipant>? ParticipantBuilderB;

        /// <summary>
        /// An empty or null input returns all nulls and is not cached. Coordinates are kept only
        /// when the parser returns both items; otherwise they stay null. The tuple is cached even
        /// when its parts are null, so a string that failed to parse is not parsed again.
        /// </summary>
        internal (string? BaseNo, string? City, string? District, double? Latitude, double? Longitude) ResolveBaseInfo(string baseNumber)
        {
            if (string.IsNullOrEmpty(baseNumber))
                return (null, null, null, null, null);

            if (BaseInfoCache.TryGetValue(baseNumber, out var cached))
                return cached;

            var (baseNo, city, district) = ParseRawBaseNumber(baseNumber);
            double? latitude = null;
            double? longitude = null;
            var stationInfo = BaseStationParser.ParseBaseStationInfo(baseNumber);
            if (stationInfo.Item5.HasValue && stationInfo.Item6.HasValue)
            {
                latitude = stationInfo.Item5;
                longitude = stationInfo.Item6;
            }

            var info = (baseNo, city, district, latitude, longitude);
            BaseInfoCache[baseNumber] = info;
            return info;
        }

        /// <summary>
        /// Returns null when the date cannot be parsed, falls outside StartDate..EndDate, or has a
        /// time of day outside the optional time range, and also when the base is missing or
        /// invalid. Otherwise it fills gaps from the base string, checks the coordinates and falls
        /// back to a boundary lookup for city and district.
        /// </summary>
        internal CallRecord? ParseRecord(LocatedCall<string, string, string, string, string, string, double?, double?> raw)
        {
            // Replaces the raw number with its registered alias when one exists; otherwise the raw
            // number is kept.
            var phone = PhoneAliases.TryGetValue(raw.PhoneNumber, out var alias) ? alias : raw.PhoneNumber;

            if (!ProjectDateHelper.TryParseDateTime(raw.CallDate, out var callDate))
                return null;
            // Inclusive on both ends, matching RecordDateRangeFilter.
            if (callDate < StartDate || callDate > EndDate)
                return null;
            if (!DateHelper.IsTimeInRange(callDate.TimeOfDay, TimeRangeStart, TimeRangeEnd))
                return null;

            var baseNo = raw.BaseNo;
            var city = raw.BaseCity;
            var district = raw.BaseDistrict;
            var baseNumber = raw.BaseNumber;
            var latitude = raw.Latitude;
            var longitude = raw.Longitude;

            // Fields already on the row win. City or district is replaced when it is empty or
            // looks like a coordinate. Coordinates are replaced when either one is missing or both
            // are 0, and only if the parsed pair is complete.
            if (!string.IsNullOrEmpty(baseNumber))
            {
                var info = ResolveBaseInfo(baseNumber);
                if (string.IsNullOrEmpty(baseNo))
                    baseNo = info.BaseNo;
                if (string.IsNullOrEmpty(city) || BaseStationParser.IsCoordinateLike(city))
                    city = info.City;
                if (string.IsNullOrEmpty(district) || BaseStationParser.IsCoordinateLike(district))
                    district = info.District;
                if (!latitude.HasValue || !longitude.HasValue || (latitude.Value == 0d && longitude.Value == 0d))
                {
                    if (info.Latitude.HasValue && info.Longitude.HasValue)
                    {
                        latitude = info.Latitude;
                        longitude = info.Longitude;
                    }
                }
            }

            // Runs after the fallbacks so the hierarchy extraction sees the filled values; the
            // Mahalle value comes only from here.
            var (hierarchyCity, hierarchyDistrict, mahalle) = BaseStationParser.ExtractLocationHierarchy(city, district, null, baseNumber);
            city = hierarchyCity;
            district = hierarchyDistrict;

            // Validity is checked after enrichment, so a base number filled in from the cache is
            // checked too. The row is dropped when both identifiers are empty or when either
            // non-empty one is invalid.
            var invalidBaseNo = !string.IsNullOrEmpty(baseNo) && IsInvalidBaseNumber(baseNo);
            var invalidBaseNumber = !string.IsNullOrEmpty(baseNumber) && IsInvalidBaseNumber(baseNumber);
            if ((string.IsNullOrEmpty(baseNo) && string.IsNullOrEmpty(baseNumber)) || invalidBaseNo || invalidBaseNumber)
                return null;

            // Takes the coordinates straight from the base-number parse when they are still
            // missing or both 0.
            if (!latitude.HasValue || !longitude.HasValue || (latitude.Value == 0d && longitude.Value == 0d))
            {
                if (!string.IsNullOrEmpty(baseNumber))
                {
                    var stationInfo = BaseStationParser.ParseBaseStationInfo(baseNumber);
                    if (stationInfo.Item5.HasValue && stationInfo.Item6.HasValue)
                    {
                        latitude = stationInfo.Item5;
                        longitude = stationInfo.Item6;
                    }
                }
            }

            // Looks up BaseCoordinates by base number only when a value is absent. A remaining (0,
            // 0) pair has both values, so it skips this lookup and is cleared just below.
            if (!latitude.HasValue || !longitude.HasValue)
            {
                if (!string.IsNullOrEmpty(baseNo) && BaseCoordinates.TryGetValue(baseNo, out var coordinates))
                {
                    latitude = coordinates.Latitude;
                    longitude = coordinates.Longitude;
                }
            }

            if (latitude.HasValue && longitude.HasValue)
            {
                // Out-of-range or (0, 0) coordinates are cleared as a pair. For example, latitude
                // 39.9 with longitude 200 leaves both null.
                if (latitude.Value < -90d || latitude.Value > 90d || longitude.Value < -180d || longitude.Value > 180d
                    || (latitude.Value == 0d && longitude.Value == 0d))
                {
                    latitude = null;
                    longitude = null;
                }
            }

            // The boundary lookup needs both coordinates. Because it uses ??=, it fills only the
            // field that is still null and keeps a city or district already found.
            if (string.IsNullOrEmpty(city) || string.IsNullOrEmpty(district))
            {
                if (latitude.HasValue && longitude.HasValue
                    && TurkishBoundaryService.TryResolveCityAndDistrictFromCoordinate(latitude.Value, longitude.Value, out var boundaryCity, out var boundaryDistrict))
                {
                    city ??= boundaryCity;
                    district ??= boundaryDistrict;
                }
            }

            // The stored base falls back from baseNo to baseNumber to the empty string, so it is
            // never null.
            return new CallRecord(phone, callDate, baseNo ?? baseNumber ?? string.Empty, city, district, baseNumber, latitude, longitude, mahalle);
        }

        /// <summary>
        /// The display name comes from DisplayNames when the phone has an entry; otherwise it is
        /// the phone. Location fields come from the group's first record.
        /// </summary>
        internal CoLocationParticipant BuildParticipant(IGrouping<string, CallRecord> group)
        {
            var phone = group.Key;
            var displayName = phone;
            if (DisplayNames != null && DisplayNames.TryGetValue(phone, out var name))
                displayName = name;

            // Duplicates are removed before sorting, so calls at 10:05, 09:00 and 10:05 give the
            // list 09:00, 10:05.
            var dates = group
                .Select(AnalysisDelegateCache.RecordDateKeyA ??= AnalysisDelegateCache.Instance.RecordDateKeyO)
                .Distinct()
                .OrderBy(AnalysisDelegateCache.DateKeyIdentityB ??= AnalysisDelegateCache.Instance.SelectDate)
                .ToList();
            var dateSummary = FormatDateSummary(dates);
            var baseNumbers = group
                .Select(AnalysisDelegateCache.RecordNameKeyD ??= AnalysisDelegateCache.Instance.RecordBaseNumberKey)
                .Where(AnalysisDelegateCache.TextFilterB ??= AnalysisDelegateCache.Instance.IsNonBlankA)
                .Distinct()
                .ToList();
            var first = group.First();
            // With no usable base numbers it falls back to the first record's BaseNumber, then its
            // BaseNo, then a placeholder string from StringTable. Each piece passes through
            // CleanCoordinateZeros either way.
            var baseText = baseNumbers.Count > 0
                ? string.Join(StringTable.ListSeparator(), baseNumbers.Select(CoLocationResult.CleanCoordinateZeros))
                : CoLocationResult.CleanCoordinateZeros(first.BaseNumber ?? first.BaseNo ?? StringTable.CachedString628());

            return new CoLocationParticipant(displayName, phone, dateSummary, dates, baseText,
                first.Latitude, first.Longitude, first.BaseCity, first.BaseDistrict, first.BaseMahalle);
        }

        /// <summary>
        /// Both splitters cut the records with the same ClusterWindow, so they return the same
        /// clusters for the same input.
        /// </summary>
        internal IEnumerable<List<CallRecord>> SplitClusters(List<CallRecord> records)
        {
            return SplitIntoTimeClusters(records, ClusterWindow);
        }

        internal IEnumerable<List<CallRecord>> SplitClustersB(List<CallRecord> records)
        {
            return SplitIntoTimeClusters(records, ClusterWindow);
        }

        /// <summary>
        /// Builds the same participant as BuildParticipant but fills its own delegate slots.
        /// </summary>
        internal CoLocationParticipant BuildParticipantB(IGrouping<string, CallRecord> group)
        {
            var phone = group.Key;
            var displayName = phone;
            if (DisplayNames != null && DisplayNames.TryGetValue(phone, out var name))
                displayName = name;

            var dates = group
                .Select(AnalysisDelegateCache.RecordDateKeyM ??= AnalysisDelegateCache.Instance.RecordDateJ)
                .Distinct()
                .OrderBy(AnalysisDelegateCache.DateKeyIdentityD ??= AnalysisDelegateCache.Instance.DateIdentityC)
                .ToList();
            var dateSummary = FormatDateSummary(dates);
            var baseNumbers = group
                .Select(AnalysisDelegateCache.RecordNameKeyL ??= AnalysisDelegateCache.Instance.RecordBaseNumberC)
                .Where(AnalysisDelegateCache.TextFilterD ??= AnalysisDelegateCache.Instance.IsNonBlankC)
                .Distinct()
                .ToList();
            var first = group.First();
            var baseText = baseNumbers.Count > 0
                ? string.Join(StringTable.ListSeparator(), baseNumbers.Select(CoLocationResult.CleanCoordinateZeros))
                : CoLocationResult.CleanCoordinateZeros(first.BaseNumber ?? first.BaseNo ?? StringTable.CachedString628());

            return new CoLocationParticipant(displayName, phone, dateSummary, dates, baseText,
                first.Latitude, first.Longitude, first.BaseCity, first.BaseDistrict, first.BaseMahalle);
        }
    }

    /// <summary>
    /// Builds participants whose location fields and fallback base text come from Anchor, not from
    /// the group. Every participant built through one context therefore shares the anchor's
    /// coordinates, city, district and Mahalle. Display names are read from Scope.
    /// </summary>
    private sealed class CoLocationGroupContext
    {
        public CallRecord Anchor = null!;
        public AnalysisScope Scope = null!;

        internal CoLocationParticipant BuildParticipant(IGrouping<string, CallRecord> group)
        {
            var phone = group.Key;
            var displayName = phone;
            if (Scope.DisplayNames != null && Scope.DisplayNames.TryGetValue(phone, out var name))
                displayName = name;

            var dates = group
                .Select(AnalysisDelegateCache.RecordParsedDate ??= AnalysisDelegateCache.Instance.RecordParsedDateValue)
                .Distinct()
                .OrderBy(AnalysisDelegateCache.DateKeyIdentity ??= AnalysisDelegateCache.Instance.ReturnDate)
                .ToList();
            var dateSummary = FormatDateSummary(dates);
            var baseNumbers = group
                .Select(AnalysisDelegateCache.RecordBaseNumber ??= AnalysisDelegateCache.Instance.RecordBaseNumberValue)
                .Where(AnalysisDelegateCache.TextHasContent ??= AnalysisDelegateCache.Instance.SelectText)
                .Distinct()
                .ToList();
            // With no non-blank base numbers in the group, the anchor's base is used instead.
            var baseText = baseNumbers.Count > 0
                ? string.Join(StringTable.ListSeparator(), baseNumbers.Select(CoLocationResult.CleanCoordinateZeros))
                : CoLocationResult.CleanCoordinateZeros(Anchor.BaseNumber ?? Anchor.BaseNo ?? StringTable.CachedString628());

            return new CoLocationParticipant(displayName, phone, dateSummary, dates, baseText,
                Anchor.Latitude, Anchor.Longitude, Anchor.BaseCity, Anchor.BaseDistrict, Anchor.BaseMahalle);
        }
    }

    /// <summary>
    /// Gives the same result as CoLocationGroupContext, using separate delegate slots; Anchor and
    /// Scope must be set before BuildParticipant runs.
    /// </summary>
    private sealed class GroupParticipantFactory
    {
        public CallRecord Anchor = null!;
        public AnalysisScope Scope = null!;

        internal CoLocationParticipant BuildParticipant(IGrouping<string, CallRecord> group)
        {
            var phone = group.Key;
            var displayName = phone;
            if (Scope.DisplayNames != null && Scope.DisplayNames.TryGetValue(phone, out var name))
                displayName = name;

            var dates = group
                .Select(AnalysisDelegateCache.RecordDateKeyC ??= AnalysisDelegateCache.Instance.RecordDateB)
                .Distinct()
                .OrderBy(AnalysisDelegateCache.DateKeyIdentityC ??= AnalysisDelegateCache.Instance.DateIdentityB)
                .ToList();
            var dateSummary = FormatDateSummary(dates);
            var baseNumbers = group
                .Select(AnalysisDelegateCache.RecordNameKeyG ??= AnalysisDelegateCache.Instance.RecordBaseNumberB)
                .Where(AnalysisDelegateCache.TextFilterC ??= AnalysisDelegateCache.Instance.IsNonBlankB)
                .Distinct()
                .ToList();
            var baseText = baseNumbers.Count > 0
                ? string.Join(StringTable.ListSeparator(), baseNumbers.Select(CoLocationResult.CleanCoordinateZeros))
                : CoLocationResult.CleanCoordinateZeros(Anchor.BaseNumber ?? Anchor.BaseNo ?? StringTable.CachedString628());

            return new CoLocationParticipant(displayName, phone, dateSummary, dates, baseText,
                Anchor.Latitude, Anchor.Longitude, Anchor.BaseCity, Anchor.BaseDistrict, Anchor.BaseMahalle);
        }
    }
}
