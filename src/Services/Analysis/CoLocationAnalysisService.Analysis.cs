/*
 * Finds phone numbers that were seen on the same base station, or on bases within a distance
 * limit, using GSM call, internet GPRS and internet WAP rows, with or without a time threshold.
 * AnalyzeCoLocationsAsync loads the rows for the given numbers and their variations and fills
 * per-analysis fields: the hour window, the date range, the variation map and two coordinate
 * caches. It then turns each row into a CallRecord through CreateCallRecord, which reads those
 * fields, so they must be set before any record is built. Records are grouped by BaseNo. A
 * threshold of -1 runs a base-only pass that ignores time, and any other value runs time
 * clustering; each adds a neighbouring-base pass when a distance is given. Either way, the results
 * are merged by ConsolidateMultiSubscriberCoLocations and sorted.
 */
using App.Records;
using Microsoft.EntityFrameworkCore;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GartaTro.UI.Services.Analysis;

public partial class CoLocationAnalysisService : ICoLocationAnalysisService
{
    /// <summary>
    /// Hour-of-day bounds copied from the caller at the start of each analysis and handed to every
    /// record build as TimeRangeStart and TimeRangeEnd.
    /// </summary>
    private TimeSpan? _startTime;
    private TimeSpan? _endTime;
    /// <summary>
    /// Date range of the analysis, set from the caller's dates only after the rows are loaded and
    /// before records are built.
    /// </summary>
    private DateTime _minDate;
    private DateTime _maxDate;
    /// <summary>
    /// Maps each number variation back to the input number it came from; rebuilt for every analysis
    /// and passed to record builds as PhoneAliases.
    /// </summary>
    private Dictionary<string, string> _numberVariationMap = new();
    /// <summary>
    /// BaseNo to coordinates, compared without case, filled by the prefill loop before records are
    /// built and handed to every record build as BaseCoordinates.
    /// </summary>
    private Dictionary<string, (double Lat, double Lon)> _baseNoToLocationCache = new();
    /// <summary>
    /// Raw base text to its parsed base number, city, district and coordinates, with ordinal keys;
    /// the prefill loop and the record builds share it through AnalysisScope.BaseInfoCache.
    /// </summary>
    private Dictionary<string, (string bNo, string city, string dist, double? lat, double? lon)> _recordBaseCoords = new();

    /// <summary>
    /// Parses a raw base text once per analysis; later calls for the same text read the cache.
    /// </summary>
    private (string bNo, string city, string dist, double? lat, double? lon) ResolveBaseCoordinates(string baseNumber)
        => new AnalysisScope { BaseInfoCache = _recordBaseCoords }.ResolveBaseInfo(baseNumber);

    /// <summary>
    /// Builds the record for one raw row with this analysis' number map, date and hour window and
    /// base caches; null when the row is dropped.
    /// </summary>
    private CallRecord? CreateCallRecord(string phoneNumber, string callDate, string baseNo, string baseCity, string baseDistrict, string baseNumber, double? latitude, double? longitude)
        => new AnalysisScope
        {
            PhoneAliases = _numberVariationMap,
            StartDate = _minDate,
            EndDate = _maxDate,
            TimeRangeStart = _startTime,
            TimeRangeEnd = _endTime,
            BaseInfoCache = _recordBaseCoords,
            BaseCoordinates = _baseNoToLocationCache
        }.ParseRecord(new LocatedCall<string, string, string, string, string, string, double?, double?>(phoneNumber, callDate, baseNo, baseCity, baseDistrict, baseNumber, latitude, longitude));

    /// <summary>
    /// Returns an empty list when fewer than two usable numbers are given. A timeThresholdMinutes
    /// of -1 selects base-only mode, and other values set the allowed gap between records. A
    /// locationThresholdMeters of 0 or less turns off the neighbouring-base passes.
    /// </summary>
    public async Task<List<CoLocationResult>> AnalyzeCoLocationsAsync(
        IEnumerable<string> phoneNumbers,
        DateTime startDate,
        DateTime endDate,
        int timeThresholdMinutes,
        int locationThresholdMeters,
        string? projectName,
        Dictionary<string, string>? nameMap,
        IProgress<(int percentage, string detail, string log)>? progress,
        TimeSpan? startTime,
        TimeSpan? endTime)
    {
        // Stored in fields because CreateCallRecord reads them later; they are set before the
        // count check, so they change even when no analysis runs.
        _startTime = startTime;
        _endTime = endTime;

        progress?.Report((10, "Veriler Hazırlanıyor", "Sorgular ve hedef numaralar hazırlanıyor..."));
        // Blank entries are dropped and exact duplicates removed; the same number written in two
        // forms still counts as two entries here.
        var phones = phoneNumbers.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct().ToList();
        // A co-location needs two distinct numbers, so nothing is queried otherwise.
        if (phones.Count < 2) return new List<CoLocationResult>();

        // One context serves all three queries and is disposed when the method returns.
        using var context = await contextFactory.CreateDbContextAsync();

        // Null means no project filter; a null or empty name leaves it null, and a list restricts
        // every source to those ids.
        List<int>? projectIds = null;
        if (!string.IsNullOrEmpty(projectName))
        {
            // An unknown project name yields an empty id list, and the filters below then match
            // no records.
            projectIds = await context.Projects
                .Where(p => p.ProjectName == projectName)
                .Select(p => p.Id)
                .ToListAsync();
        }

        // Projects that hold base reference files are excluded from GSM call records
        var baseFileProjectIds = (await context.Projects
            .AsNoTracking()
            .Where(p => p.BaseFileType != null && (p.BaseFileType == "IP" || p.BaseFileType == "LOCATION"))
            .Select(p => p.Id)
            .ToListAsync()).ToHashSet();

        // Every variation of every input number is used as the database filter on PhoneNumber, so
        // rows stored in any of those forms are found.
        var numberVariations = phones.SelectMany(GetNumberVariations).Distinct().ToList();
        // Rebuilt for each analysis so that variations from an earlier call do not map numbers in
        // this one.
        _numberVariationMap = new Dictionary<string, string>();
        foreach (var phone in phones)
        {
            foreach (var variation in GetNumberVariations(phone))
            {
                // When two input numbers share a variation, the later number in phones wins,
                // because the indexer overwrites.
                _numberVariationMap[variation] = phone;
            }
        }

        var cdrQuery = context.GsmCalls.AsNoTracking();
        if (projectIds != null)
        {
            // Rows without a ProjectId are dropped once a project is selected.
            cdrQuery = cdrQuery.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
        }
        // Added only when base-file projects exist, and rows without a ProjectId pass it. Only GSM
        // calls get this exclusion; the GPRS and WAP queries do not.
        if (baseFileProjectIds.Count > 0)
        {
            cdrQuery = cdrQuery.Where(c => c.ProjectId == null || !baseFileProjectIds.Contains(c.ProjectId.Value));
        }
        // A row must match a variation and carry BaseNo or BaseNumber, since a row with neither
        // cannot be placed on a base. Only the eight columns used later are selected.
        var cdrRecords = await cdrQuery.Where(c => numberVariations.Contains(c.PhoneNumber) && (!string.IsNullOrEmpty(c.BaseNo) || !string.IsNullOrEmpty(c.BaseNumber)))
            .Select(c => new { c.PhoneNumber, c.CallDate, c.BaseNo, c.BaseCity, c.BaseDistrict, c.BaseNumber, c.Latitude, c.Longitude })
            .ToListAsync();

        // The count is of raw GSM rows, before any record is dropped.
        progress?.Report((35, "İnternet Log Kayıtları Taranıyor", $"{cdrRecords.Count} GSM kaydı bulundu. Internet GPRS loglarına geçiliyor..."));

        var internetGprsQuery = context.InternetGprs.AsNoTracking();
        if (projectIds != null)
        {
            internetGprsQuery = internetGprsQuery.Where(i => i.ProjectId != null && projectIds.Contains(i.ProjectId.Value));
        }
        // Renaming AccessDate to CallDate gives this projection the same names, types and order as
        // the GSM one, so all three anonymous types are one type and the Concat below compiles.
        var gprsRecords = await internetGprsQuery.Where(i => numberVariations.Contains(i.PhoneNumber) && (!string.IsNullOrEmpty(i.BaseNo) || !string.IsNullOrEmpty(i.BaseNumber)))
            .Select(c => new { c.PhoneNumber, CallDate = c.AccessDate, c.BaseNo, c.BaseCity, c.BaseDistrict, c.BaseNumber, c.Latitude, c.Longitude })
            .ToListAsync();

        var internetWapQuery = context.InternetWap.AsNoTracking();
        if (projectIds != null)
        {
            internetWapQuery = internetWapQuery.Where(i => i.ProjectId != null && projectIds.Contains(i.ProjectId.Value));
        }
        var wapRecords = await internetWapQuery.Where(i => numberVariations.Contains(i.PhoneNumber) && (!string.IsNullOrEmpty(i.BaseNo) || !string.IsNullOrEmpty(i.BaseNumber)))
            .Select(c => new { c.PhoneNumber, CallDate = c.AccessDate, c.BaseNo, c.BaseCity, c.BaseDistrict, c.BaseNumber, c.Latitude, c.Longitude })
            .ToListAsync();

        progress?.Report((65, "Kayıtlar Birleştiriliyor", $"{cdrRecords.Count + gprsRecords.Count + wapRecords.Count} adet log tarihe göre sıralanıyor ve filtreleniyor..."));

        _minDate = startDate.Date;
        // Runs to 23:59:59 of the end day, so the whole end day is inside the range.
        _maxDate = endDate.Date.AddDays(1).AddSeconds(-1);

        // GSM rows come first, then GPRS, then WAP. The GroupBy calls below keep this order, so
        // every first-record pick follows it.
        var allRecords = cdrRecords
            .Concat(gprsRecords)
            .Concat(wapRecords)
            .ToList();

        // Both caches are created fresh before the prefill loop; BaseNo keys ignore case, while
        // raw base text keys do not.
        _baseNoToLocationCache = new Dictionary<string, (double Lat, double Lon)>(StringComparer.OrdinalIgnoreCase);
        _recordBaseCoords = new Dictionary<string, (string bNo, string city, string dist, double? lat, double? lon)>(StringComparer.Ordinal);

        // The prefill pass learns one point per BaseNo from the rows themselves. bNo, lat and lon
        // are local corrections that feed only the cache; records are still built from the raw
        // fields below.
        foreach (var raw in allRecords)
        {
            // A point is cached only with a BaseNo, both coordinates in range and not exactly 0,0.
            // Later rows for the same BaseNo overwrite earlier ones, so the last valid row in list
            // order sets the point.
            string? bNo = raw.BaseNo;
            double? lat = raw.Latitude;
            double? lon = raw.Longitude;

            // A parsed base text fills a missing BaseNo and, when the row has no usable
            // coordinates, supplies its own.
            if (!string.IsNullOrEmpty(raw.BaseNumber))
            {
                var cached = ResolveBaseCoordinates(raw.BaseNumber);
                if (string.IsNullOrEmpty(bNo)) bNo = cached.bNo;

                // Zero coordinates are invalid — treat as missing and fall back to BTS cache
                if (lat.HasValue && lon.HasValue && lat.Value == 0 && lon.Value == 0)
                {
                    // Treating 0,0 as missing lets the parsed coordinates replace it.
                    lat = null;
                    lon = null;
                }

                // The row's own coordinates win; the parsed ones are used only when the row lacks
                // one and both parsed parts exist.
                if ((!lat.HasValue || !lon.HasValue) && cached.lat.HasValue && cached.lon.HasValue)
                {
                    lat = cached.lat;
                    lon = cached.lon;
                }
            }

            // Coordinate boundary checks before caching
            if (!string.IsNullOrEmpty(bNo) &&
                lat.HasValue && lon.HasValue &&
                lat.Value is >= -90 and <= 90 &&
                lon.Value is >= -180 and <= 180)
            {
                // Do not cache 0,0 coordinates — they are invalid placeholders
                if (lat.Value != 0 || lon.Value != 0) _baseNoToLocationCache[bNo] = (lat.Value, lon.Value);
            }
        }

        // Each raw row becomes a CallRecord with the fields set above; rows for which
        // CreateCallRecord returns null are dropped.
        var records = allRecords
            .Select(c => CreateCallRecord(c.PhoneNumber, c.CallDate, c.BaseNo, c.BaseCity, c.BaseDistrict, c.BaseNumber, c.Latitude, c.Longitude))
            .Where(r => r != null)
            .Select(r => r!)
            .ToList();

        // The count is taken after dropped rows are removed.
        progress?.Report((80, "Analiz Motoru Başlıyor", $"{records.Count} geçerli kayıt analiz ediliyor. Zaman dilimi ve mekan eşleşmeleri aranıyor..."));

        // Every pass starts from these BaseNo groups, and a group holding one number can never
        // give a same-base match.
        var groupedByBase = records
            .GroupBy(r => r.BaseNo)
            .ToList();

        // Base-only mode: every number seen on the same base is a match, regardless of time
        if (timeThresholdMinutes == -1)
        {
            var baseResults = new List<CoLocationResult>();
            // Pair keys matched on a shared base; the neighbouring pass skips these pairs so they
            // are not reported again as near bases.
            var matchedPairs = new HashSet<string>();

            foreach (var group in groupedByBase)
            {
                var groupPhones = group.Select(r => r.PhoneNumber).Distinct().ToList();

                // For group of N different phones @ same baseNo: each pair is a match
                if (groupPhones.Count > 1)
                {
                    var first = group.First();
                    // One participant per number, taken from its first record in list order, which
                    // is not necessarily its earliest.
                    var participants = group.GroupBy(r => r.PhoneNumber)
                        .Select(g => {
                            var part = g.First();
                            return new CoLocationParticipant {
                                Number   = part.PhoneNumber,
                                Time     = part.ParsedDate,
                                BaseNo   = part.BaseNo,
                                Latitude = part.Latitude, Longitude = part.Longitude,
                                City     = part.BaseCity,
                                District = part.BaseDistrict,
                                Mahalle  = part.BaseMahalle
                            };
                        }).ToList();

                    // Track all phone pairs found in this base group
                    for (int i = 0; i < groupPhones.Count; i++)
                    {
                        for (int j = i + 1; j < groupPhones.Count; j++)
                        {
                            // Every unordered pair on this base gets a key, e.g. numbers A, B and
                            // C give keys for AB, AC and BC.
                            matchedPairs.Add(BuildPairKey(groupPhones[i], groupPhones[j]));
                        }
                    }

                    // Location comes from the first participant with a non-blank value, else from
                    // the group's first record, even if that is blank too.
                    var city = participants.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.City))?.City ?? first.BaseCity;
                    var district = participants.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.District))?.District ?? first.BaseDistrict;
                    var mahalle = participants.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.Mahalle))?.Mahalle ?? first.BaseMahalle;

                    if (string.IsNullOrEmpty(city) || string.IsNullOrEmpty(district) || string.IsNullOrEmpty(mahalle))
                    {
                        (string? Il, string? Ilce, string? Mahalle) h = BaseStationParser.ExtractLocationHierarchy(city, district, null, first.BaseNumber);
                        // ??= fills only nulls, so an empty string from the records stays empty
                        // after the hierarchy parse.
                        city ??= h.Il;
                        district ??= h.Ilce;
                        mahalle ??= h.Mahalle;
                    }

                    // Two numbers give ÇİFT, three give ÜÇLÜ, and N of four or more give ÇOKLU'N',
                    // e.g. five give ÇOKLU'5'. Distance is 0 because all share one base.
                    baseResults.Add(new CoLocationResult
                    {
                        TimeWindow         = "Tüm Dönem",
                        MatchType          = groupPhones.Count < 3 ? "ÇİFT" : (groupPhones.Count < 4 ? "ÜÇLÜ" : $"ÇOKLU'{groupPhones.Count}'"),
                        DistanceMeters     = 0,
                        Matches            = string.Join(", ", participants.Select(p => p.Number)),
                        BaseNumber         = first.BaseNumber ?? "Bilinmiyor",
                        City               = city,
                        District           = district,
                        Mahalle            = mahalle,
                        Participants       = participants
                    });
                }
            }

            // Different BaseNo but within the neighbouring base radius
            if (locationThresholdMeters > 0)
            {
                // One entry per base group, placed at its first record's coordinates. A missing
                // coordinate counts as 0, and a base at exactly 0,0 is left out. Sorting by
                // latitude lets the sweep below stop early.
                var batches = groupedByBase
                    .Select(g => new
                    {
                        Key = g.Key,
                        First = g.First(),
                        Latitude = g.First().Latitude ?? 0,
                        Longitude = g.First().Longitude ?? 0,
                        Records = g.ToList(),
                        PhoneNumbers = g.Select(r => r.PhoneNumber).ToHashSet()
                    })
                    .Where(b => b.Latitude != 0 || b.Longitude != 0)
                    .OrderBy(b => b.Latitude)
                    .ToList();

                // Degrees of latitude that cover the limit, at 110574 m per degree plus a tiny
                // margin; e.g. 500 m gives about 0.004523 degrees.
                double latSearchMargin = (locationThresholdMeters / 110574.0) + 0.000001; // ~110.5km per degree lat + buffer
                var baseGridPairs = new List<(CallEndpoint First, CallEndpoint Second, double Distance)>();

                for (int i = 0; i < batches.Count; i++)
                {
                    var b1 = batches[i];
                    double maxLat = b1.Latitude + latSearchMargin;

                    // A degree of longitude shrinks with cos(latitude). The floor of 0.1 caps the
                    // margin at ten times its equator value. E.g. at latitude 60 the cosine is
                    // 0.5, so 500 m gives about 0.008984 degrees.
                    double b1CosLat = Math.Cos(b1.Latitude * Math.PI / 180.0);
                    if (b1CosLat < 0.1) b1CosLat = 0.1;
                    double lonSearchMargin = (locationThresholdMeters / (111320.0 * b1CosLat)) + 0.000001;

                    // Only later, more northern entries are compared, so each pair of bases is
                    // tested once, using b1's longitude margin.
                    for (int j = i + 1; j < batches.Count; j++)
                    {
                        var b2 = batches[j];
                        // Every later entry lies beyond maxLat as well, so the inner loop can end.
                        if (b2.Latitude > maxLat) break;

                        if (Math.Abs(b1.Longitude - b2.Longitude) > lonSearchMargin) continue;
                        // Two bases that saw only the same single number cannot yield a pair of
                        // different numbers.
                        if (b1.PhoneNumbers.Count == 1 && b2.PhoneNumbers.Count == 1 && b1.PhoneNumbers.SetEquals(b2.PhoneNumbers)) continue;

                        double distMeters = CalculateDistanceMeters(b1.Latitude, b1.Longitude, b2.Latitude, b2.Longitude);

                        // The margins only prefilter; the computed distance decides, and the limit
                        // is inclusive.
                        if (distMeters <= locationThresholdMeters)
                        {
                            baseGridPairs.Add((
                                new CallEndpoint(b1.Key, b1.First, b1.Latitude, b1.Longitude, b1.Records),
                                new CallEndpoint(b2.Key, b2.First, b2.Latitude, b2.Longitude, b2.Records),
                                distMeters));
                        }
                    }
                }

                // Nearest base pairs come first, so a phone pair is credited to the closest pair
                // of bases and farther ones skip it.
                baseGridPairs = baseGridPairs.OrderBy(p => p.Distance).ToList();
                var consumedPairs = new HashSet<string>();

                foreach (var (left, right, distMeters) in baseGridPairs)
                {
                    var leftRecords = left.Records;
                    var rightRecords = right.Records;
                    var leftPhones = leftRecords.Select(r => r.PhoneNumber).Distinct().ToList();
                    var rightPhones = rightRecords.Select(r => r.PhoneNumber).Distinct().ToList();
                    // A phone pair is new when it was neither matched on a shared base nor claimed
                    // by a closer pair of bases.
                    bool hasUnconsumedUnion = false;
                    var pairsToMark = new List<string>();

                    foreach (var p1 in leftPhones)
                    {
                        foreach (var p2 in rightPhones)
                        {
                            if (p1 != p2)
                            {
                                string pairKey = BuildPairKey(p1, p2);
                                if (!matchedPairs.Contains(pairKey) && !consumedPairs.Contains(pairKey))
                                {
                                    hasUnconsumedUnion = true;
                                    pairsToMark.Add(pairKey);
                                }
                            }
                        }
                    }

                    // One new phone pair is enough for a result, which then lists every number on
                    // both bases, including pairs already reported.
                    if (hasUnconsumedUnion)
                    {
                        foreach (var marked in pairsToMark)
                        {
                            consumedPairs.Add(marked);
                        }

                        // Left records come before right ones and each number keeps its first
                        // record, so a number seen on both bases appears once, with its left
                        // record.
                        var participants = leftRecords.Concat(rightRecords).ToList().GroupBy(r => r.PhoneNumber)
                            .Select(g => {
                                var part = g.First();
                                return new CoLocationParticipant {
                                    Number   = part.PhoneNumber,
                                    Time     = part.ParsedDate,
                                    BaseNo   = part.BaseNo,
                                    Latitude = part.Latitude, Longitude = part.Longitude,
                                    City     = part.BaseCity,
                                    District = part.BaseDistrict,
                                    Mahalle  = part.BaseMahalle
                                };
                            }).ToList();

                        // Each side is labelled by its first record's BaseNumber, or by the group
                        // key when that is null.
                        var c1 = CoLocationResult.CleanCoordinateZeros(left.First.BaseNumber ?? left.BaseNo);
                        var c2 = CoLocationResult.CleanCoordinateZeros(right.First.BaseNumber ?? right.BaseNo);
                        // Distance is appended only above half a metre, rounded to whole metres,
                        // e.g. 123.4 m gives " (~123 m)".
                        string distanceSuffix = distMeters > 0.5 ? $" (~{Math.Round(distMeters):0} m)" : string.Empty;
                        // Labels that differ only in case collapse into one.
                        string combinedBaseNo = string.Equals(c1, c2, StringComparison.OrdinalIgnoreCase)
                            ? c1
                            : string.Concat(c1, " - ", c2, distanceSuffix);

                        // No first-record fallback here; missing parts are parsed from the
                        // combined label.
                        var city = participants.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.City))?.City;
                        var district = participants.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.District))?.District;
                        var mahalle = participants.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.Mahalle))?.Mahalle;

                        if (string.IsNullOrEmpty(city) || string.IsNullOrEmpty(district) || string.IsNullOrEmpty(mahalle))
                        {
                            (string? Il, string? Ilce, string? Mahalle) h = BaseStationParser.ExtractLocationHierarchy(city, district, null, combinedBaseNo);
                            city ??= h.Il;
                            district ??= h.Ilce;
                            mahalle ??= h.Mahalle;
                        }

                        // Distance is rounded to one decimal, e.g. 123.46 becomes 123.5.
                        baseResults.Add(new CoLocationResult
                        {
                            TimeWindow = "Tüm Dönem",
                            MatchType = "Yakın Baz",
                            DistanceMeters = Math.Round(distMeters, 1),
                            Matches = string.Join(", ", participants.Select(p => p.Number)),
                            BaseNumber = combinedBaseNo,
                            City = city,
                            District = district,
                            Mahalle = mahalle,
                            Participants = participants
                        });
                    }
                }
            }

            // Same-base results have distance 0, so they sort before neighbouring ones; ties are
            // ordered by base label.
            return ConsolidateMultiSubscriberCoLocations(baseResults, timeThresholdMinutes, locationThresholdMeters, nameMap)
                .OrderBy(r => r.DistanceMeters ?? 0)
                .ThenBy(r => r.BaseNumber)
                .ToList();
        }

        var timeFiltered = new List<CoLocationResult>();
        // The gap allowed between consecutive records in a cluster; with 0, only equal timestamps
        // chain.
        var threshold = TimeSpan.FromMinutes(timeThresholdMinutes);
        // For each phone pair matched on a shared base, the time spans of those clusters; the
        // neighbouring pass uses them to hold back overlapping repeats.
        var matchSpans = new Dictionary<string, List<(DateTime Start, DateTime End)>>(StringComparer.Ordinal);

        foreach (var group in groupedByBase)
        {
            // The loop stops at the first different number, so single-number groups are skipped
            // without building a distinct list.
            string? firstPhone = null;
            bool hasMultiplePhones = false;
            foreach (var r in group)
            {
                if (firstPhone == null)
                {
                    firstPhone = r.PhoneNumber;
                }
                else if (r.PhoneNumber != firstPhone)
                {
                    hasMultiplePhones = true;
                    break;
                }
            }
            if (!hasMultiplePhones) continue;

            // The group is sorted by time before filtering; with fewer than two kept records
            // nothing can pair.
            var candidates = FilterCoLocatedRecords(group.OrderBy(r => r.ParsedDate).ToList(), threshold);
            if (candidates.Count < 2) continue;

            // A record joins the cluster while it is within the threshold of the previous record,
            // so a cluster can span more than the threshold; e.g. with 10 minutes, records at 0, 8
            // and 16 minutes form one 16-minute cluster. This relies on candidates being in time
            // order.
            var clusters = new List<List<CallRecord>>();
            List<CallRecord>? currentCluster = null;

            // Keep cluster detection on exact timestamps to preserve threshold semantics
            foreach (var r in candidates)
            {
                if (currentCluster == null)
                {
                    currentCluster = new List<CallRecord> { r };
                }
                else if (r.ParsedDate - currentCluster.Last().ParsedDate <= threshold)
                {
                    currentCluster.Add(r);
                }
                else
                {
                    clusters.Add(currentCluster);
                    currentCluster = new List<CallRecord> { r };
                }
            }
            if (currentCluster != null) clusters.Add(currentCluster);

            // Thresholds from 1 to 1439 minutes are split further by SplitIntoTimeClusters; a
            // threshold of 0, or of a day or more, keeps whole chains.
            if (timeThresholdMinutes > 0 && timeThresholdMinutes < 1440)
            {
                clusters = clusters.SelectMany(c => SplitIntoTimeClusters(c, threshold)).ToList();
            }

            foreach (var cluster in clusters)
            {
                // A cluster needs two distinct numbers to count as a co-location.
                var distinctPhones = cluster.Select(r => r.PhoneNumber).Distinct().ToList();
                if (distinctPhones.Count < 2) continue;

                var first = cluster.First();
                var participants = cluster.GroupBy(r => r.PhoneNumber)
                    .Select(g => {
                        var part = g.First();
                        return new CoLocationParticipant {
                            Number   = part.PhoneNumber,
                            Time     = part.ParsedDate,
                            BaseNo   = part.BaseNo,
                            Latitude = part.Latitude, Longitude = part.Longitude,
                            City     = part.BaseCity,
                            District = part.BaseDistrict,
                            Mahalle  = part.BaseMahalle
                        };
                    }).ToList();

                // Time span boundary
                var minTime = cluster.Min(r => r.ParsedDate);
                // The cluster's earliest and latest times give the span for the label and for
                // matchSpans.
                var maxTime = cluster.Max(r => r.ParsedDate);

                // Time span label — day-level only for thresholds >= 1 day
                string timeLabel;
                // Thresholds of a day or more label whole days, one day or a day range. Shorter
                // ones show minutes and drop the end date when both ends fall on the same day.
                if (timeThresholdMinutes >= 1440)
                {
                    timeLabel = minTime.Date == maxTime.Date 
                        ? minTime.ToString("dd.MM.yyyy") 
                        : $"{minTime:dd.MM.yyyy}-{maxTime:dd.MM.yyyy}";
                }
                else if (minTime == maxTime)
                    timeLabel = minTime.ToString("dd.MM.yyyy HH:mm");
                else if (minTime.Date == maxTime.Date)
                    timeLabel = $"{minTime:dd.MM.yyyy HH:mm}-{maxTime:HH:mm}";
                else
                    timeLabel = $"{minTime:dd.MM.yyyy HH:mm}-{maxTime:dd.MM.yyyy HH:mm}";

                // Remember the time span of every pair matched on the same base
                for (int i = 0; i < distinctPhones.Count; i++)
                {
                    // Each pair in the cluster gets this span appended, so a pair found in several
                    // clusters keeps several spans.
                    for (int j = i + 1; j < distinctPhones.Count; j++)
                    {
                        string pairKey = BuildPairKey(distinctPhones[i], distinctPhones[j]);
                        if (!matchSpans.TryGetValue(pairKey, out var spans))
                        {
                            spans = new List<(DateTime Start, DateTime End)>();
                            matchSpans[pairKey] = spans;
                        }
                        spans.Add((minTime, maxTime));
                    }
                }

                var city = participants.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.City))?.City ?? first.BaseCity;
                var district = participants.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.District))?.District ?? first.BaseDistrict;
                var mahalle = participants.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.Mahalle))?.Mahalle ?? first.BaseMahalle;

                if (string.IsNullOrEmpty(city) || string.IsNullOrEmpty(district) || string.IsNullOrEmpty(mahalle))
                {
                    (string? Il, string? Ilce, string? Mahalle) h = BaseStationParser.ExtractLocationHierarchy(city, district, null, first.BaseNumber ?? first.BaseNo);
                    city ??= h.Il;
                    district ??= h.Ilce;
                    mahalle ??= h.Mahalle;
                }

                timeFiltered.Add(new CoLocationResult
                {
                    TimeWindow = timeLabel,
                    MatchType = distinctPhones.Count < 3 ? "ÇİFT" : (distinctPhones.Count < 4 ? "ÜÇLÜ" : $"ÇOKLU'{distinctPhones.Count}'"),
                    DistanceMeters = 0,
                    Matches = string.Join(", ", participants.Select(p => p.Number)),
                    BaseNumber = first.BaseNumber ?? first.BaseNo ?? "Bilinmiyor",
                    City = city,
                    District = district,
                    Mahalle = mahalle,
                    Participants = participants
                });
            }
        }

        // Different BaseNo but within the neighbouring base radius and the time threshold
        if (locationThresholdMeters > 0)
        {
            // Same grid as base-only mode, plus each base's earliest and latest record times for
            // the time prefilter.
            var batches = groupedByBase
                .Select(g => new
                {
                    Key = g.Key,
                    First = g.First(),
                    Latitude = g.First().Latitude ?? 0,
                    Longitude = g.First().Longitude ?? 0,
                    Records = g.ToList(),
                    MinDate = g.Min(r => r.ParsedDate),
                    MaxDate = g.Max(r => r.ParsedDate),
                    PhoneNumbers = g.Select(r => r.PhoneNumber).ToHashSet()
                })
                .Where(b => b.Latitude != 0 || b.Longitude != 0)
                .OrderBy(b => b.Latitude)
                .ToList();

            var latSearchMargin = (locationThresholdMeters / 110574.0) + 0.000001;
            var baseGridPairs = new List<(CallEndpoint First, CallEndpoint Second, double Distance)>();

            for (int i = 0; i < batches.Count; i++)
            {
                var b1 = batches[i];
                double maxLat = b1.Latitude + latSearchMargin;

                double b1CosLat = Math.Cos(b1.Latitude * Math.PI / 180.0);
                if (b1CosLat < 0.1) b1CosLat = 0.1;
                double lonSearchMargin = (locationThresholdMeters / (111320.0 * b1CosLat)) + 0.000001;

                for (int j = i + 1; j < batches.Count; j++)
                {
                    var b2 = batches[j];
                    if (b2.Latitude > maxLat) break;

                    if (Math.Abs(b1.Longitude - b2.Longitude) > lonSearchMargin) continue;
                    // Skips base pairs whose time ranges, widened by the threshold, do not
                    // overlap; e.g. with 15 minutes, a base last seen at 10:00 and one first seen
                    // at 10:20 fail because 10:00 is before 10:05.
                    if (b1.MaxDate < b2.MinDate - threshold || b2.MaxDate < b1.MinDate - threshold) continue;
                    if (b1.PhoneNumbers.Count == 1 && b2.PhoneNumbers.Count == 1 && b1.PhoneNumbers.SetEquals(b2.PhoneNumbers)) continue;

                    double distMeters = CalculateDistanceMeters(b1.Latitude, b1.Longitude, b2.Latitude, b2.Longitude);

                    if (distMeters <= locationThresholdMeters)
                    {
                        baseGridPairs.Add((
                            new CallEndpoint(b1.Key, b1.First, b1.Latitude, b1.Longitude, b1.Records),
                            new CallEndpoint(b2.Key, b2.First, b2.Latitude, b2.Longitude, b2.Records),
                            distMeters));
                    }
                }
            }

            // No phone pair is consumed in this mode, so this order only sets the order in which
            // results are added; repeats are held back by matchSpans alone.
            baseGridPairs = baseGridPairs.OrderBy(p => p.Distance).ToList();

            foreach (var (left, right, distMeters) in baseGridPairs)
            {
                var leftSorted = left.Records.OrderBy(r => r.ParsedDate).ToList();
                var rightSorted = right.Records.OrderBy(r => r.ParsedDate).ToList();

                // Both sides are passed in time order; when either side keeps nothing, there is no
                // cross match.
                var (leftKeep, rightKeep) = FindCrossMatchedRecords(leftSorted, rightSorted, threshold);
                if (leftKeep.Count == 0 || rightKeep.Count == 0) continue;

                // The kept records of both sides are merged into one time line and chained by the
                // same rule as same-base clusters.
                var sortedAll = leftKeep.Concat(rightKeep).OrderBy(r => r.ParsedDate).ToList();

                // These sets tell which side each record in the merged clusters came from.
                var involvedLeft = new HashSet<CallRecord>(leftKeep);
                var involvedRight = new HashSet<CallRecord>(rightKeep);

                var subclusters = new List<List<CallRecord>>();
                List<CallRecord>? currentSub = null;

                foreach (var r in sortedAll)
                {
                    if (currentSub == null)
                    {
                        currentSub = new List<CallRecord> { r };
                    }
                    else if (r.ParsedDate - currentSub.Last().ParsedDate <= threshold)
                    {
                        currentSub.Add(r);
                    }
                    else
                    {
                        subclusters.Add(currentSub);
                        currentSub = new List<CallRecord> { r };
                    }
                }
                if (currentSub != null) subclusters.Add(currentSub);

                if (timeThresholdMinutes > 0 && timeThresholdMinutes < 1440)
                {
                    subclusters = subclusters.SelectMany(c => SplitIntoTimeClusters(c, threshold)).ToList();
                }

                foreach (var cluster in subclusters)
                {
                    // A subcluster counts only with a number from each side; a number seen on both
                    // sides appears in both lists.
                    var phones1 = cluster.Where(involvedLeft.Contains).Select(r => r.PhoneNumber).Distinct().ToList();
                    var phones2 = cluster.Where(involvedRight.Contains).Select(r => r.PhoneNumber).Distinct().ToList();
                    if (phones1.Count == 0 || phones2.Count == 0) continue;

                    var minTime = cluster.Min(r => r.ParsedDate);
                    var maxTime = cluster.Max(r => r.ParsedDate);
                    // The span is widened by 30 seconds each way before it is compared with
                    // same-base spans.
                    var rangeStart = minTime.AddSeconds(-30);
                    var rangeEnd = maxTime.AddSeconds(30);

                    // A pair already matched on the same base in an overlapping span is not repeated
                    bool hasUnconsumedUnion = false;
                    // The search stops at the first cross pair of different numbers with no
                    // overlapping same-base span. E.g. a same-base span of 10:00–10:05 and a
                    // cluster from 10:05:20 to 10:06 give a range starting 10:04:50, which
                    // overlaps, so that pair is held back. If every pair is held back, nothing is
                    // added.
                    foreach (var p1 in phones1)
                    {
                        foreach (var p2 in phones2)
                        {
                            if (p1 != p2)
                            {
                                string pairKey = BuildPairKey(p1, p2);
                                if (!(matchSpans.TryGetValue(pairKey, out var spans) && spans.Any(s => s.Start <= rangeEnd && s.End >= rangeStart)))
                                {
                                    hasUnconsumedUnion = true;
                                    break;
                                }
                            }
                        }
                        if (hasUnconsumedUnion) break;
                    }

                    if (hasUnconsumedUnion)
                    {
                        // Participants come from the whole subcluster, so they include numbers
                        // whose pairs were already reported.
                        var participants = cluster.GroupBy(r => r.PhoneNumber)
                            .Select(g => {
                                var part = g.First();
                                return new CoLocationParticipant {
                                    Number   = part.PhoneNumber,
                                    Time     = part.ParsedDate,
                                    BaseNo   = part.BaseNo,
                                    Latitude = part.Latitude, Longitude = part.Longitude,
                                    City     = part.BaseCity,
                                    District = part.BaseDistrict,
                                    Mahalle  = part.BaseMahalle
                                };
                            }).ToList();

                        // Same labelling rule as for same-base clusters.
                        string timeLabel;
                        if (timeThresholdMinutes >= 1440)
                        {
                            timeLabel = minTime.Date == maxTime.Date 
                                ? minTime.ToString("dd.MM.yyyy") 
                                : $"{minTime:dd.MM.yyyy}-{maxTime:dd.MM.yyyy}";
                        }
                        else if (minTime == maxTime)
                            timeLabel = minTime.ToString("dd.MM.yyyy HH:mm");
                        else if (minTime.Date == maxTime.Date)
                            timeLabel = $"{minTime:dd.MM.yyyy HH:mm}-{maxTime:HH:mm}";
                        else
                            timeLabel = $"{minTime:dd.MM.yyyy HH:mm}-{maxTime:dd.MM.yyyy HH:mm}";

                        var c1 = CoLocationResult.CleanCoordinateZeros(left.First.BaseNumber ?? left.BaseNo);
                        var c2 = CoLocationResult.CleanCoordinateZeros(right.First.BaseNumber ?? right.BaseNo);
                        string distanceSuffix = distMeters > 0.5 ? $" (~{Math.Round(distMeters):0} m)" : string.Empty;
                        string combinedBaseNo = string.Equals(c1, c2, StringComparison.OrdinalIgnoreCase)
                            ? c1
                            : string.Concat(c1, " - ", c2, distanceSuffix);

                        var city = participants.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.City))?.City;
                        var district = participants.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.District))?.District;
                        var mahalle = participants.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.Mahalle))?.Mahalle;

                        if (string.IsNullOrEmpty(city) || string.IsNullOrEmpty(district) || string.IsNullOrEmpty(mahalle))
                        {
                            (string? Il, string? Ilce, string? Mahalle) h = BaseStationParser.ExtractLocationHierarchy(city, district, null, combinedBaseNo);
                            city ??= h.Il;
                            district ??= h.Ilce;
                            mahalle ??= h.Mahalle;
                        }

                        timeFiltered.Add(new CoLocationResult
                        {
                            TimeWindow = timeLabel,
                            MatchType = "Yakın Baz",
                            DistanceMeters = Math.Round(distMeters, 1),
                            Matches = string.Join(", ", participants.Select(p => p.Number)),
                            BaseNumber = combinedBaseNo,
                            City = city,
                            District = district,
                            Mahalle = mahalle,
                            Participants = participants
                        });
                    }
                }
            }
        }

        // === MULTI-SUBSCRIBER CONSOLIDATION ===
        var finalResults = ConsolidateMultiSubscriberCoLocations(timeFiltered, timeThresholdMinutes, locationThresholdMeters, nameMap)
            .OrderBy(r => (r.Participants ?? new()).SelectMany(p => p.RawDates ?? new List<DateTime>()).DefaultIfEmpty(DateTime.MaxValue).Min())
            .ThenBy(r => r.TimeWindow)
            .ThenBy(r => r.DistanceMeters ?? 0)
            .ThenBy(r => r.BaseNumber)
            .ToList();

        // finalResults is ordered by the earliest RawDates entry of any participant, with undated
        // results last through DateTime.MaxValue, then by label, distance and base label. These
        // counts feed only the final message.
        var consolidatedCount = finalResults.Count(r => r.IsConsolidated);
        var nonConsolidatedCount = finalResults.Count - consolidatedCount;
        // Neighbouring results are counted by their "Yakın Baz" label.
        var proximityCount = finalResults.Count(r => r.MatchType == "Yakın Baz");

        var proximityText = proximityCount > 0 ? $", {proximityCount} yakın baz" : string.Empty;
        progress?.Report((100, "Analiz Tamamlandı", $"{finalResults.Count} anlamlı mekan-zaman noktası bulundu ({consolidatedCount} konsolidasyon, {nonConsolidatedCount} ayrı{proximityText})."));
        return finalResults;
    }
}
