/*
 * Builds a map-ready analysis of where target phone numbers were active, using their voice, GPRS
 * and WAP records. The records are loaded from the database and each one's cell tower is resolved
 * to coordinates and a city, district and neighbourhood. The records then become time-ordered
 * trajectory points. GetGeoAnalysisAsync groups those points into one station item per tower key,
 * each holding its activities. When more than one target is given, it asks the co-location service
 * for matches, converts them into co-location items and flags the raw points they cover. Tower
 * locations are resolved in passes over a shared per-tower cache: parsed tower text, a boundary
 * lookup from coordinates, then the nearest known tower within 10 km. Each target gets a colour
 * from a fixed palette, chosen by its position in the distinct target list.
 */
using App.Strings;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services.Excel;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
namespace GartaTro.UI.Services.Analysis;
/// <summary>
/// Keeps no per-call state besides the two injected services; each load creates its own DbContext
/// from the factory and disposes it when the loader method ends.
/// </summary>
public class GeoTrajectoryService : IGeoTrajectoryService
{
    private readonly IDbContextFactory<HtsDbContext> _contextFactory;
    /// <summary>
    /// Called only when more than one distinct target is analysed, to find where targets were near
    /// each other in time and space.
    /// </summary>
    private readonly ICoLocationAnalysisService _coLocationService;
    public GeoTrajectoryService(IDbContextFactory<HtsDbContext> contextFactory, ICoLocationAnalysisService coLocationService = null)
    {
        _contextFactory = contextFactory;
        // Without an injected co-location service, one is built over the same context factory, so
        // both services read through the same database configuration.
        _coLocationService = coLocationService ?? new CoLocationAnalysisService(_contextFactory);
    }
    /// <summary>
    /// Defaults are a 60-minute time tolerance, a 500-metre distance tolerance, the "Tümü" filter
    /// (which loads every record kind) and no project restriction. The call is forwarded with null
    /// time-of-day bounds.
    /// </summary>
    public Task<GeoAnalysisResult> GetGeoAnalysisAsync(IEnumerable<string> targetNumbers, DateTime startDate, DateTime endDate, int timeToleranceMinutes = 60, int distanceToleranceMeters = 500, string communicationFilter = "Tümü", bool onlyCoLocations = false, string projectName = null, Dictionary<string, string> numberToNameMap = null, IProgress<(int, string, string)> progress = null)
    {
        return GetGeoAnalysisAsync(targetNumbers, startDate, endDate, timeToleranceMinutes, distanceToleranceMeters, communicationFilter, onlyCoLocations, projectName, numberToNameMap, progress, null, null);
    }
    /// <summary>
    /// Runs the whole pipeline: it loads and resolves the points, groups them by tower key,
    /// optionally merges co-location results, then renumbers the items and sorts the points. The
    /// result is the list of station items plus the chronologically ordered trajectory points, or
    /// two empty lists when there is nothing to show.
    /// </summary>
    public async Task<GeoAnalysisResult> GetGeoAnalysisAsync(IEnumerable<string> targetNumbers, DateTime startDate, DateTime endDate, int timeToleranceMinutes, int distanceToleranceMeters, string communicationFilter, bool onlyCoLocations, string projectName, Dictionary<string, string> numberToNameMap, IProgress<(int, string, string)> progress, TimeSpan? startTime, TimeSpan? endTime)
    {
        progress?.Report((5, "Coordinates identified, analyzing data...", "NoktalaĂ˘â€žÂ± bulunuyor, veriler analiz edilidi..."));
        // Blank entries are dropped and duplicates are removed with the default ordinal comparer.
        // A number's position in this list fixes its colour; for example, with eleven targets the
        // eleventh wraps back to the first palette entry.
        List<string> distinctTargetNumbers = targetNumbers.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        if (distinctTargetNumbers.Count == 0)
        {
            // Returns early without touching the database when no usable number remains.
            return new GeoAnalysisResult(new List<GeoBaseStationItem>(), new List<GeoTrajectoryPoint>());
        }
        // Case-insensitive. The same map colours points in the loader and participants in the
        // co-location conversion, so one subscriber keeps one colour across both views.
        var subscriberColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < distinctTargetNumbers.Count; i++)
        {
            subscriberColors[distinctTargetNumbers[i]] = SubscriberPalette[i % SubscriberPalette.Length];
        }
        // The returned points are already restricted by date range, time of day, communication
        // filter and project, and carry a per-number sequence number.
        List<GeoTrajectoryPoint> allPoints = await LoadTrajectoryPointsAsync(distinctTargetNumbers, startDate, endDate, communicationFilter, projectName, numberToNameMap, subscriberColors, progress, startTime, endTime);
        if (allPoints.Count == 0)
        {
            return new GeoAnalysisResult(new List<GeoBaseStationItem>(), new List<GeoTrajectoryPoint>());
        }
        progress?.Report((75, "Trajectory data read...", $"{allPoints.Count} On trajectory data read..."));
        // One item per tower key, matched case-insensitively, so keys that differ only in letter
        // case fall into the same item.
        Dictionary<string, GeoBaseStationItem> baseMap = new Dictionary<string, GeoBaseStationItem>(StringComparer.OrdinalIgnoreCase);
        // Provisional ids only; every item is renumbered after the final list and order are
        // chosen.
        int idCounter = 1;
        foreach (GeoTrajectoryPoint pt in allPoints)
        {
            // The key is chosen in this order: BaseNo when non-empty; otherwise the coordinates to
            // six decimals behind a "§" prefix (formatted in the current culture, for example
            // 41.0082 and 28.9784 give "§41.008200_28.978400" where '.' is the separator);
            // otherwise the trimmed raw tower text; otherwise the point's own Id, which gives that
            // point an item of its own.
            string baseKey = (string.IsNullOrEmpty(pt.BaseNo) ? (!pt.HasCoordinates ? (string.IsNullOrEmpty(pt.BaseNumber) ? pt.Id.ToString() : pt.BaseNumber.Trim()) : $"§{pt.Latitude:F6}_{pt.Longitude:F6}") : pt.BaseNo);
            if (!baseMap.TryGetValue(baseKey, out GeoBaseStationItem item))
            {
                // The first point seen for a key seeds the item. Its colour becomes the item's
                // colour, its coordinates are used even if they are 0,0, and name and number fall
                // back to "Unknown".
                item = new GeoBaseStationItem
                {
                    Id = idCounter++,
                    BaseKey = baseKey,
                    BaseNumber = (pt.BaseNumber ?? "Unknown"),
                    BaseName = (pt.BaseName ?? pt.BaseNumber ?? "Unknown"),
                    City = pt.City,
                    District = pt.District,
                    Mahalle = pt.Mahalle,
                    Latitude = pt.Latitude,
                    Longitude = pt.Longitude,
                    IsSelectedForMap = true,
                    PrimaryColor = pt.Color
                };
                baseMap[baseKey] = item;
            }
            else
            {
                // Later points only fill gaps: empty place names, and coordinates only while the
                // item still sits at exactly 0,0 and the point has some. Values already set are
                // never overwritten, so the first non-empty value wins.
                if (string.IsNullOrEmpty(item.City) && !string.IsNullOrEmpty(pt.City)) item.City = pt.City;
                if (string.IsNullOrEmpty(item.District) && !string.IsNullOrEmpty(pt.District)) item.District = pt.District;
                if (string.IsNullOrEmpty(item.Mahalle) && !string.IsNullOrEmpty(pt.Mahalle)) item.Mahalle = pt.Mahalle;
                if (item.Latitude == 0.0 && item.Longitude == 0.0 && pt.HasCoordinates)
                {
                    item.Latitude = pt.Latitude;
                    item.Longitude = pt.Longitude;
                }
            }
            // Location fields copied here reflect the item as it stands at this moment. The second
            // pass below rewrites them once every point has been merged.
            item.Activities.Add(new GeoActivityDetail
            {
                ActivityDate = pt.ActivityDate,
                SubscriberName = pt.SubscriberName,
                PhoneNumber = pt.PhoneNumber,
                CommunicationType = pt.CommunicationType,
                DurationSeconds = pt.DurationSeconds,
                DurationDisplay = pt.DurationDisplay,
                TargetNumber = pt.TargetNumber,
                Color = pt.Color,
                BaseKey = baseKey,
                BaseName = item.BaseName,
                City = (pt.City ?? item.City),
                District = (pt.District ?? item.District),
                Mahalle = (pt.Mahalle ?? item.Mahalle),
                LocationSummary = item.LocationSummary,
                Latitude = item.Latitude,
                Longitude = item.Longitude
            });
        }
        // Second pass, run after all points are merged, so every activity sees its item's final
        // location.
        List<GeoBaseStationItem> mapItems = baseMap.Values.ToList();
        foreach (GeoBaseStationItem item2 in mapItems)
        {
            // The Primary* fields mirror the item's own values, so a plain tower item can be read
            // the same way as the primary side of a co-location item.
            item2.PrimaryBaseKey = item2.BaseKey;
            item2.PrimaryBaseName = item2.BaseName;
            item2.PrimaryCity = item2.City;
            item2.PrimaryDistrict = item2.District;
            item2.PrimaryMahalle = item2.Mahalle;
            item2.PrimaryLocationSummary = item2.LocationSummary;
            foreach (GeoActivityDetail act in item2.Activities)
            {
                act.BaseKey = item2.BaseKey;
                act.BaseName = item2.BaseName;
                // Place names keep the activity's own value and take the item's only when the
                // activity has none; tower key, name, summary and coordinates always come from the
                // item.
                act.City = act.City ?? item2.City;
                act.District = act.District ?? item2.District;
                act.Mahalle = act.Mahalle ?? item2.Mahalle;
                act.LocationSummary = item2.LocationSummary;
                act.Latitude = item2.Latitude;
                act.Longitude = item2.Longitude;
            }
            // Sorting comes first so that DistinctBy, which keeps the first occurrence and
            // preserves order, leaves a chronological list. Two identical records with the same
            // number (case-insensitive), time, type and counterpart (null counted as empty)
            // collapse into one.
            item2.Activities = item2.Activities.OrderBy((GeoActivityDetail a) => a.ActivityDate).DistinctBy((GeoActivityDetail a) => (PhoneNumber: a.PhoneNumber.ToUpperInvariant(), ActivityDate: a.ActivityDate, CommunicationType: a.CommunicationType, TargetNumber: (a.TargetNumber ?? string.Empty))).ToList();
        }
        progress?.Report((85, "Identified locations listed", $"{mapItems.Count} On locations identified..."));
        List<GeoBaseStationItem> finalListItems = new List<GeoBaseStationItem>();
        if (distinctTargetNumbers.Count > 1)
        {
            // An empty project name or "All" becomes null, which the co-location service receives
            // as "no project filter".
            string normalizedFilter = ((string.IsNullOrEmpty(projectName) || projectName == "All") ? null : projectName);
            // The co-location service receives the same targets, date range, tolerances and
            // time-of-day bounds as the raw analysis, so both views describe the same period.
            List<CoLocationResult> coLocResults = await _coLocationService.AnalyzeCoLocationsAsync(distinctTargetNumbers, startDate, endDate, timeToleranceMinutes, distanceToleranceMeters, normalizedFilter, numberToNameMap, null, startTime, endTime);
            // Passing allPoints lets the conversion flag the matched raw points (IsCoLocationMatch
            // and CoLocationDetail) in place. The onlyCoLocations filter below depends on those
            // flags.
            GeoAnalysisResult geoResult = ConvertCoLocationResultsToGeoAnalysis(coLocResults, subscriberColors, allPoints);
            finalListItems = geoResult.UniqueBases;
            // Each co-location item's primary key is looked up among the raw tower keys. A raw
            // item that is found is marked as co-located and takes detail, distance and time
            // spread from the first matching co-location item only.
            foreach (GeoBaseStationItem existing in finalListItems)
            {
                if (baseMap.TryGetValue(existing.PrimaryBaseKey, out GeoBaseStationItem rawWithMissingGps))
                {
                    rawWithMissingGps.IsCoLocation = true;
                    if (string.IsNullOrEmpty(rawWithMissingGps.CoLocationDetail))
                    {
                        rawWithMissingGps.CoLocationDetail = existing.CoLocationDetail;
                        rawWithMissingGps.DistanceMeters = existing.DistanceMeters;
                        rawWithMissingGps.MinTimeDiffMinutes = existing.MinTimeDiffMinutes;
                    }
                }
            }
        }
        // The onlyCoLocations flag has an effect only with two or more targets; with a single
        // target it is ignored and every raw item is returned. When it applies, the co-location
        // items replace the raw items and only the flagged points are kept.
        if (onlyCoLocations && distinctTargetNumbers.Count > 1)
        {
            mapItems = finalListItems;
            allPoints = allPoints.Where((GeoTrajectoryPoint p) => p.IsCoLocationMatch).ToList();
        }
        else
        {
            // Raw items are ordered by their FirstActivity value, so the map lists towers in the
            // order the subscribers first used them.
            mapItems = mapItems.OrderBy((GeoBaseStationItem a) => a.FirstActivity).ToList();
        }
        // Ids are renumbered 1..n in the final order whichever branch produced the list, giving
        // the map and the list contiguous numbering.
        for (int x = 0; x < mapItems.Count; x++)
        {
            mapItems[x].Id = x + 1;
        }
        // Points from all subscribers are interleaved by time; the order within one subscriber's
        // route lives in SequenceNumber.
        List<GeoTrajectoryPoint> orderedPoints = allPoints.OrderBy((GeoTrajectoryPoint a) => a.ActivityDate).ToList();
        progress?.Report((100, "Geo analysis completed", $"{mapItems.Count} It completed with locations..."));
        return new GeoAnalysisResult(mapItems, orderedPoints);
    }
    /// <summary>
    /// Great-circle distance by the haversine formula on a sphere of radius 6,371,000 m. Points
    /// closer than 1e-9 degrees on both axes return 0 directly. For example, a pure 0.01° latitude
    /// difference gives 6371000 × 0.01 × π/180 ≈ 1112 m.
    /// </summary>
    private static double CalculateDistanceMeters(double lat1, double lon1, double lat2, double lon2)
    {
        if (Math.Abs(lat1 - lat2) < 1E-09 && Math.Abs(lon1 - lon2) < 1E-09) return 0.0;
        double dLat = (lat2 - lat1) * Math.PI / 180.0;
        double dLon = (lon2 - lon1) * Math.PI / 180.0;
        double rLat1 = lat1 * Math.PI / 180.0;
        double rLat2 = lat2 * Math.PI / 180.0;
        double a = Math.Sin(dLat / 2.0) * Math.Sin(dLat / 2.0) + Math.Cos(rLat1) * Math.Cos(rLat2) * Math.Sin(dLon / 2.0) * Math.Sin(dLon / 2.0);
        double c = 2.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1.0 - a));
        return 6371000.0 * c;
    }
    /// <summary>
    /// Tried with the invariant culture against the trimmed text; any format in the array may
    /// match. For example, day.month.year with hours and minutes but no seconds matches the second
    /// entry. Text matching none of these falls back to a culture-sensitive general parse.
    /// </summary>
    private static readonly string[] _CdrDateFormats = new string[12]
    {
        "dd.MM.yyyy HH:mm:ss",
        "dd.MM.yyyy HH:mm",
        "dd.MM.yyyy H:mm",
        "dd.MM.yyyy",
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-dd HH:mm",
        "yyyy-MM-dd",
        "dd/MM/yyyy HH:mm:ss",
        "dd/MM/yyyy HH:mm",
        "dd.MM.yyyy HH:mm:ss.fff",
        "dd.MM.yyyy HH:mm:ss.FFF",
        "dd.MM.yyyy HH:mm:ss.FFFFFFF"
    };
    /// <summary>
    /// Ten colours, indexed by a target's position modulo the length. It is public so that callers
    /// can colour subscribers the same way.
    /// </summary>
    public static readonly string[] SubscriberPalette = new string[10] { "#00A652", "#0072CE", "#D4000F", "#FF6B2C", "#8B2FC9", "#E91E63", "#00BCD4", "#4CAF50", "#EA9C03", "#795548" };
    /// <summary>
    /// Forwards with null time-of-day bounds, so no hour-of-day restriction is passed on.
    /// </summary>
    public async Task<List<GeoTrajectoryPoint>> GetTrajectoryPointsAsync(IEnumerable<string> targetNumbers, DateTime startDate, DateTime endDate, int timeToleranceMinutes = 60, string communicationFilter = "Tümü", bool onlyCoLocations = false, string projectName = null, Dictionary<string, string> numberToNameMap = null, IProgress<(int, string, string)> progress = null)
    {
        return await GetTrajectoryPointsAsync(targetNumbers, startDate, endDate, timeToleranceMinutes, communicationFilter, onlyCoLocations, projectName, numberToNameMap, progress, null, null);
    }
    /// <summary>
    /// Runs the full analysis with a fixed 500 m distance tolerance and returns only its trajectory
    /// points, so grouping and co-location work still happens and still decides which points
    /// survive when onlyCoLocations applies.
    /// </summary>
    public async Task<List<GeoTrajectoryPoint>> GetTrajectoryPointsAsync(IEnumerable<string> targetNumbers, DateTime startDate, DateTime endDate, int timeToleranceMinutes, string communicationFilter, bool onlyCoLocations, string projectName, Dictionary<string, string> numberToNameMap, IProgress<(int, string, string)> progress, TimeSpan? startTime, TimeSpan? endTime)
    {
        GeoAnalysisResult result = await GetGeoAnalysisAsync(targetNumbers, startDate, endDate, timeToleranceMinutes, 500, communicationFilter, onlyCoLocations, projectName, numberToNameMap, progress, startTime, endTime);
        return result.TrajectoryPoints;
    }
    /// <summary>
    /// Reads the matching rows from the GSM, GPRS and WAP tables into one list of call records. It
    /// builds a per-tower location cache from all of them, then turns the rows that pass the date
    /// and tower checks into points, resolving each one's coordinates and place names from the
    /// record, the parsed tower text, the cache and boundary lookups.
    /// </summary>
    private async Task<List<GeoTrajectoryPoint>> LoadTrajectoryPointsAsync(List<string> targetNumbers, DateTime startDate, DateTime endDate, string communicationFilter, string projectName, Dictionary<string, string> numberToNameMap, Dictionary<string, string> subscriberColors, IProgress<(int, string, string)> progress, TimeSpan? startTime = null, TimeSpan? endTime = null)
    {
        using HtsDbContext ctx = await _contextFactory.CreateDbContextAsync();
        // Null means no project restriction. A name that matches no project gives an empty id
        // list, which then rejects every record.
        List<int> validProjectIds = null;
        if (!string.IsNullOrEmpty(projectName))
        {
            validProjectIds = await (from p in ctx.Projects
                                     where p.ProjectName == projectName
                                     select p.Id).ToListAsync();
        }
        // Projects whose BaseFileType equals one of these two values are excluded, but only from
        // the GSM query; the GPRS and WAP queries apply only the project-name filter.
        List<int> excludedProjectIds = await (from p in ctx.Projects.AsNoTracking()
                                              where p.BaseFileType != null && (p.BaseFileType == "KURUM" || p.BaseFileType == "COĂEX˘")
                                              select p.Id).ToListAsync();
        HashSet<int> excludedProjectIdSet = excludedProjectIds.ToHashSet();
        // Each target is expanded into the forms PhoneNumberHelper produces, so a row matches
        // whichever of those forms its PhoneNumber uses.
        List<string> targetVariations = targetNumbers.SelectMany((string n) => GetPhoneNumberVariations(n)).Distinct().ToList();
        // Maps each form back to the target as the caller wrote it, so points are labelled and
        // coloured by that spelling. If two targets share a form, the later target wins; lookups
        // are case-sensitive.
        Dictionary<string, string> variationToDisplayName = new Dictionary<string, string>();
        foreach (string target in targetNumbers)
        {
            foreach (string variation in GetPhoneNumberVariations(target))
            {
                variationToDisplayName[variation] = target;
            }
        }
        // Only whole days count: the start is midnight of startDate and the end is 23:59:59 of
        // endDate's day. A record at 23:59:59.5 on the last day is past the end and is dropped.
        DateTime datePartStart = startDate.Date;
        DateTime datePartEnd = endDate.Date.AddDays(1.0).AddSeconds(-1.0);
        // "Tümü" loads all three tables, "SesliAramalar" and "Sesli Ki Internet" load only the GSM
        // table, and "InternetGprs" loads only GPRS and WAP. Any other value loads nothing and
        // yields an empty result.
        bool includeVoice = communicationFilter == "Tümü" || communicationFilter == "SesliAramalar" || communicationFilter == "Sesli Ki Internet";
        bool includeData = communicationFilter == "Tümü" || communicationFilter == "InternetGprs";
        List<CallRecord> logs = new List<CallRecord>();
        if (includeVoice)
        {
            var gsmQuery = ctx.GsmCalls.AsNoTracking();
            if (validProjectIds != null)
            {
                // The project-name and excluded-project conditions are composed onto the same
                // query, so both apply together.
                gsmQuery = from r in gsmQuery
                           where r.ProjectId != null && validProjectIds.Contains(r.ProjectId.Value)
                           select r;
            }
            if (excludedProjectIdSet.Count > 0)
            {
                gsmQuery = from r in gsmQuery
                           where r.ProjectId == null || !excludedProjectIdSet.Contains(r.ProjectId.Value)
                           select r;
            }
            // The database filters only by number and by the presence of some tower field. Dates
            // are stored as text and are filtered after parsing, so rows outside the range are
            // read too.
            var gsmDataRaw = await (from r in gsmQuery
                                    where targetVariations.Contains(r.PhoneNumber) && (!string.IsNullOrEmpty(r.BaseNo) || !string.IsNullOrEmpty(r.BaseNumber))
                                    select new
                                    {
                                        r.PhoneNumber,
                                        r.OtherNumber,
                                        r.CallDate,
                                        r.Duration,
                                        r.Type,
                                        r.BaseNo,
                                        r.BaseCity,
                                        r.BaseDistrict,
                                        r.BaseNumber,
                                        r.Latitude,
                                        r.Longitude
                                    }).ToListAsync();
            foreach (var t in gsmDataRaw)
            {
                // Duration is stored as text; a value that cannot be parsed counts as 0 seconds.
                int dur = int.TryParse(t.Duration, out var parsedDuration) ? parsedDuration : 0;
                // A GSM row counts as data traffic when its Type contains "Internet" or "GPRS" in
                // any letter case.
                bool isData = !string.IsNullOrEmpty(t.Type) && t.Type.Contains("Internet", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty(t.Type) && t.Type.Contains("GPRS", StringComparison.OrdinalIgnoreCase);
                // Under "SesliAramalar" data rows are skipped. Under "Sesli Ki Internet" only data
                // rows from this table pass. Under "Tümü" every row passes, with its type
                // normalised to "Internet" or "Sesli Arama".
                if (!(communicationFilter == "SesliAramalar") || !isData)
                {
                    if (!(communicationFilter == "Sesli Ki Internet") || isData)
                    {
                        logs.Add(new CallRecord
                        {
                            PhoneNumber = t.PhoneNumber,
                            TargetNumber = t.OtherNumber,
                            CallDateStr = t.CallDate,
                            Duration = dur,
                            CommType = isData ? "Internet" : "Sesli Arama",
                            BaseNo = t.BaseNo,
                            BaseCity = t.BaseCity,
                            BaseDistrict = t.BaseDistrict,
                            BaseNumber = t.BaseNumber,
                            Latitude = t.Latitude,
                            Longitude = t.Longitude
                        });
                    }
                }
            }
        }
        if (includeData)
        {
            var gprsQuery = ctx.InternetGprs.AsNoTracking();
            if (validProjectIds != null)
            {
                gprsQuery = from r in gprsQuery
                            where r.ProjectId != null && validProjectIds.Contains(r.ProjectId.Value)
                            select r;
            }
            var gprsDataRaw = await (from r in gprsQuery
                                     where targetVariations.Contains(r.PhoneNumber) && (!string.IsNullOrEmpty(r.BaseNo) || !string.IsNullOrEmpty(r.BaseNumber))
                                     select new
                                     {
                                         PhoneNumber = r.PhoneNumber,
                                         AccessDate = r.AccessDate,
                                         BaseNo = r.BaseNo,
                                         BaseCity = r.BaseCity,
                                         BaseDistrict = r.BaseDistrict,
                                         BaseNumber = r.BaseNumber,
                                         Latitude = r.Latitude,
                                         Longitude = r.Longitude
                                     }).ToListAsync();
            foreach (var t2 in gprsDataRaw)
            {
                // GPRS sessions have no counterpart number and no duration, so those fields are
                // null and 0.
                logs.Add(new CallRecord
                {
                    PhoneNumber = t2.PhoneNumber,
                    TargetNumber = null,
                    CallDateStr = t2.AccessDate,
                    Duration = 0,
                    CommType = "Internet (GPRS)",
                    BaseNo = t2.BaseNo,
                    BaseCity = t2.BaseCity,
                    BaseDistrict = t2.BaseDistrict,
                    BaseNumber = t2.BaseNumber,
                    Latitude = t2.Latitude,
                    Longitude = t2.Longitude
                });
            }
            // WAP rows are read with the same project filter as GPRS and labelled separately.
            var wapQuery = ctx.InternetWap.AsNoTracking();
            if (validProjectIds != null)
            {
                wapQuery = from r in wapQuery
                           where r.ProjectId != null && validProjectIds.Contains(r.ProjectId.Value)
                           select r;
            }
            var wapDataRaw = await (from r in wapQuery
                                    where targetVariations.Contains(r.PhoneNumber) && (!string.IsNullOrEmpty(r.BaseNo) || !string.IsNullOrEmpty(r.BaseNumber))
                                    select new
                                    {
                                        PhoneNumber = r.PhoneNumber,
                                        AccessDate = r.AccessDate,
                                        BaseNo = r.BaseNo,
                                        BaseCity = r.BaseCity,
                                        BaseDistrict = r.BaseDistrict,
                                        BaseNumber = r.BaseNumber,
                                        Latitude = r.Latitude,
                                        Longitude = r.Longitude
                                    }).ToListAsync();
            foreach (var t3 in wapDataRaw)
            {
                // Same shape as the GPRS records, with no counterpart number and zero duration.
                logs.Add(new CallRecord
                {
                    PhoneNumber = t3.PhoneNumber,
                    TargetNumber = null,
                    CallDateStr = t3.AccessDate,
                    Duration = 0,
                    CommType = "Internet (WAP)",
                    BaseNo = t3.BaseNo,
                    BaseCity = t3.BaseCity,
                    BaseDistrict = t3.BaseDistrict,
                    BaseNumber = t3.BaseNumber,
                    Latitude = t3.Latitude,
                    Longitude = t3.Longitude
                });
            }
        }
        // Per-tower caches of coordinates and place names, keyed by tower number without regard to
        // case. They are filled from every loaded record, including ones later dropped by the date
        // or time filters, so those records can still supply a tower's location.
        Dictionary<string, (double Lat, double Lon)> rawBaseCoords = new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, (string BaseName, string City, string District, string Mahalle)> rawBaseLocations = new Dictionary<string, (string, string, string, string)>(StringComparer.OrdinalIgnoreCase);
        foreach (CallRecord log in logs)
        {
            // The cache key is BaseNo, or the number parsed from the raw tower text; records with
            // neither are left out of the caches.
            string actualBaseNo = log.BaseNo;
            if (string.IsNullOrEmpty(actualBaseNo) && !string.IsNullOrEmpty(log.BaseNumber))
            {
                actualBaseNo = ParseBaseStationData(log.BaseNumber).BaseNo;
            }
            if (string.IsNullOrEmpty(actualBaseNo))
            {
                continue;
            }
            double? lat = log.Latitude;
            double? lon = log.Longitude;
            var (fallbackCity, fallbackDist, fallbackMahalle) = BaseStationParser.ExtractLocationHierarchy(log.BaseCity, log.BaseDistrict, null, log.BaseNumber);
            // The record's own BaseNo is preferred as the name; the parsed name (Item1, else
            // Item4) is used only when BaseNo is null.
            string fallbackBaseName = log.BaseNo;
            if (!string.IsNullOrEmpty(log.BaseNumber))
            {
                var parsed = BaseStationParser.ParseBaseStationInfo(log.BaseNumber);
                // A record's own non-zero coordinate pair takes precedence; the coordinates parsed
                // from the tower text (Item5 and Item6) are used only when that pair is missing or
                // is 0,0.
                bool hasOwnCoordinates = lat.HasValue && lon.HasValue && (lat.Value != 0.0 || lon.Value != 0.0);
                if (!hasOwnCoordinates && parsed.Item5.HasValue && parsed.Item6.HasValue)
                {
                    lat = parsed.Item5;
                    lon = parsed.Item6;
                }
                // Parsed city and district replace only null values; an empty string from the
                // hierarchy extraction is kept.
                if (fallbackCity == null)
                {
                    fallbackCity = parsed.Item2;
                }
                if (fallbackDist == null)
                {
                    fallbackDist = parsed.Item3;
                }
                if (fallbackBaseName == null)
                {
                    fallbackBaseName = parsed.Item1 ?? parsed.Item4;
                }
            }
            // An existing entry keeps its non-null parts, and this record fills only its nulls. A
            // new entry is created only when at least one part is known.
            if (rawBaseLocations.TryGetValue(actualBaseNo, out var existingLocation))
            {
                rawBaseLocations[actualBaseNo] = (existingLocation.BaseName ?? fallbackBaseName, existingLocation.City ?? fallbackCity, existingLocation.District ?? fallbackDist, existingLocation.Mahalle ?? fallbackMahalle);
            }
            else if (fallbackBaseName != null || fallbackCity != null || fallbackDist != null || fallbackMahalle != null)
            {
                rawBaseLocations[actualBaseNo] = (fallbackBaseName, fallbackCity, fallbackDist, fallbackMahalle);
            }
            // Only a pair inside the valid latitude and longitude ranges and not exactly 0,0 is
            // cached. A later valid record overwrites an earlier one, so if a tower is seen at two
            // positions, the last record read decides.
            if (lat.HasValue && lon.HasValue && lat.Value >= -90.0 && lat.Value <= 90.0 && lon.Value >= -180.0 && lon.Value <= 180.0)
            {
                if (lat.Value != 0.0 || lon.Value != 0.0)
                {
                    rawBaseCoords[actualBaseNo] = (lat.Value, lon.Value);
                }
            }
        }
        // Second pass: towers with coordinates but a missing city or district get a boundary
        // lookup, whose results fill only null parts. A tower with no location entry reads as all
        // nulls, and its name defaults to the tower key.
        foreach (KeyValuePair<string, (double Lat, double Lon)> coord in rawBaseCoords)
        {
            rawBaseLocations.TryGetValue(coord.Key, out var location);
            if (string.IsNullOrEmpty(location.City) || string.IsNullOrEmpty(location.District))
            {
                if (TurkishBoundaryService.TryResolveCityAndDistrictFromCoordinate(coord.Value.Lat, coord.Value.Lon, out var resolvedCity, out var resolvedDist))
                {
                    rawBaseLocations[coord.Key] = (location.BaseName ?? coord.Key, location.City ?? resolvedCity, location.District ?? resolvedDist, location.Mahalle);
                }
            }
        }
        // Reference towers are those with both coordinates and a known district. The list is fixed
        // before the next pass, so districts assigned there never become references themselves.
        List<(string Key, double Lat, double Lon, string City, string District)> referenceBases = new List<(string, double, double, string, string)>();
        foreach (KeyValuePair<string, (double Lat, double Lon)> coord in rawBaseCoords)
        {
            if (rawBaseLocations.TryGetValue(coord.Key, out var location) && !string.IsNullOrEmpty(location.District))
            {
                referenceBases.Add((coord.Key, coord.Value.Lat, coord.Value.Lon, location.City, location.District));
            }
        }
        // Third pass: a tower still without a district takes the district of the nearest reference
        // tower within 10 km. Only references in the same city (case-insensitive) count, or any
        // reference when either city is unknown. For example, a reference 0.05° of latitude away
        // (about 5.6 km) is used, while one 0.1° away (about 11.1 km) is not.
        if (referenceBases.Count > 0)
        {
            foreach (KeyValuePair<string, (double Lat, double Lon)> coord in rawBaseCoords)
            {
                rawBaseLocations.TryGetValue(coord.Key, out var location);
                if (!string.IsNullOrEmpty(location.District))
                {
                    continue;
                }
                // The comparison is strict, so a reference exactly 10,000 m away is not used.
                double nearestDistance = 10000.0;
                string nearestCity = location.City;
                string nearestDistrict = null;
                foreach (var reference in referenceBases)
                {
                    if (string.IsNullOrEmpty(location.City) || string.IsNullOrEmpty(reference.City) || string.Equals(location.City, reference.City, StringComparison.OrdinalIgnoreCase))
                    {
                        double distance = CalculateDistanceMeters(coord.Value.Lat, coord.Value.Lon, reference.Lat, reference.Lon);
                        if (distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            nearestDistrict = reference.District;
                            // A missing city is taken from the first reference that beats the
                            // current distance; later, closer references change only the district.
                            if (nearestCity == null)
                            {
                                nearestCity = reference.City;
                            }
                        }
                    }
                }
                if (!string.IsNullOrEmpty(nearestDistrict))
                {
                    rawBaseLocations[coord.Key] = (location.BaseName ?? coord.Key, nearestCity, nearestDistrict, location.Mahalle);
                }
            }
        }
        // Fourth pass: each record becomes a point, with tower, coordinates and place names
        // resolved against the caches built above.
        List<GeoTrajectoryPoint> rawPoints = new List<GeoTrajectoryPoint>();
        int idCounter = 1;
        foreach (CallRecord log in logs)
        {
            string phoneNumber = variationToDisplayName.TryGetValue(log.PhoneNumber, out var displayNumber) ? displayNumber : log.PhoneNumber;
            // The trimmed text is tried against the exact formats first, then the untrimmed text
            // with the culture-sensitive general parser. Records whose date neither can read are
            // skipped.
            if (!DateTime.TryParseExact(log.CallDateStr?.Trim(), _CdrDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate) && !DateTime.TryParse(log.CallDateStr, out parsedDate))
            {
                continue;
            }
            // The date bounds are inclusive. Time of day is then checked with
            // DateHelper.IsTimeInRange using the optional start and end times.
            if (parsedDate < datePartStart || parsedDate > datePartEnd || !DateHelper.IsTimeInRange(parsedDate.TimeOfDay, startTime, endTime))
            {
                continue;
            }
            string actualBaseNo = log.BaseNo;
            string actualBaseCity = log.BaseCity;
            string actualBaseDistrict = log.BaseDistrict;
            string actualBaseNumber = log.BaseNumber;
            double? lat = log.Latitude;
            double? lon = log.Longitude;
            // When BaseNo is empty, the tower number comes from the raw tower text, and city or
            // district are replaced when they are empty or look like coordinates.
            if (string.IsNullOrEmpty(actualBaseNo) && !string.IsNullOrEmpty(log.BaseNumber))
            {
                (string BaseNo, string City, string District) simpleRes = ParseBaseStationData(log.BaseNumber);
                actualBaseNo = simpleRes.BaseNo;
                if (string.IsNullOrEmpty(actualBaseCity) || BaseStationParser.IsCoordinateLike(actualBaseCity))
                {
                    actualBaseCity = simpleRes.City;
                }
                if (string.IsNullOrEmpty(actualBaseDistrict) || BaseStationParser.IsCoordinateLike(actualBaseDistrict))
                {
                    actualBaseDistrict = simpleRes.District;
                }
            }
            // Place-name fields that look like coordinates are cleared, so raw coordinates never
            // show up as a city or district.
            if (BaseStationParser.IsCoordinateLike(actualBaseCity))
            {
                actualBaseCity = null;
            }
            if (BaseStationParser.IsCoordinateLike(actualBaseDistrict))
            {
                actualBaseDistrict = null;
            }
            // A record is dropped when BaseStationFilterHelper judges either tower field invalid,
            // or when both are empty.
            bool isTowerA = !string.IsNullOrEmpty(actualBaseNo) && IsInvalidBaseNumber(actualBaseNo);
            bool isTowerB = !string.IsNullOrEmpty(actualBaseNumber) && IsInvalidBaseNumber(actualBaseNumber);
            if ((string.IsNullOrEmpty(actualBaseNo) && string.IsNullOrEmpty(actualBaseNumber)) || isTowerA || isTowerB)
            {
                continue;
            }
            // Coordinates are resolved in this order: the record's own pair, then the pair parsed
            // from the tower text when it is missing or 0,0, then the cached tower pair only while
            // a value is still null. A record with an explicit 0,0 and no parsable text skips the
            // cache and is cleared below.
            if (!lat.HasValue || !lon.HasValue || (lat.Value == 0.0 && lon.Value == 0.0))
            {
                if (!string.IsNullOrEmpty(actualBaseNumber))
                {
                    var parsedCoords = BaseStationParser.ParseBaseStationInfo(actualBaseNumber);
                    if (parsedCoords.Item5.HasValue && parsedCoords.Item6.HasValue)
                    {
                        lat = parsedCoords.Item5;
                        lon = parsedCoords.Item6;
                    }
                }
            }
            if (!lat.HasValue || !lon.HasValue)
            {
                if (!string.IsNullOrEmpty(actualBaseNo) && rawBaseCoords.TryGetValue(actualBaseNo, out var knownCoords))
                {
                    lat = knownCoords.Lat;
                    lon = knownCoords.Lon;
                }
            }
            if (lat.HasValue && lon.HasValue)
            {
                // A pair outside the valid ranges or exactly 0,0 is discarded. Such points are
                // stored below as 0,0.
                if (lat.Value < -90.0 || lat.Value > 90.0 || lon.Value < -180.0 || lon.Value > 180.0 || (lat.Value == 0.0 && lon.Value == 0.0))
                {
                    lat = null;
                    lon = null;
                }
            }
            // baseNo always ends up non-null, falling back to the raw tower text and then
            // "Unknown". It is the key for the location cache and later for grouping.
            string baseNo = actualBaseNo ?? actualBaseNumber ?? "Unknown";
            // The display name is the parsed Item1, else Item4, else the tower number, else the
            // raw text; the cached name is used only if all of these are empty.
            string baseName = actualBaseNo;
            if (!string.IsNullOrEmpty(actualBaseNumber))
            {
                var parsedInfo = BaseStationParser.ParseBaseStationInfo(actualBaseNumber);
                baseName = parsedInfo.Item1 ?? parsedInfo.Item4 ?? actualBaseNo ?? actualBaseNumber;
            }
            // Place names come from the record's own fields first, then from the tower cache for
            // null parts, then from a boundary lookup on the coordinates when city or district is
            // still empty.
            var (cityV, distV, mahalleV) = BaseStationParser.ExtractLocationHierarchy(actualBaseCity, actualBaseDistrict, null, actualBaseNumber);
            if (!string.IsNullOrEmpty(baseNo) && rawBaseLocations.TryGetValue(baseNo, out var otherRaw))
            {
                if (cityV == null)
                {
                    cityV = otherRaw.City;
                }
                if (distV == null)
                {
                    distV = otherRaw.District;
                }
                if (mahalleV == null)
                {
                    mahalleV = otherRaw.Mahalle;
                }
                if (string.IsNullOrEmpty(baseName))
                {
                    baseName = otherRaw.BaseName;
                }
            }
            if (string.IsNullOrEmpty(cityV) || string.IsNullOrEmpty(distV))
            {
                if (lat.HasValue && lon.HasValue && TurkishBoundaryService.TryResolveCityAndDistrictFromCoordinate(lat.Value, lon.Value, out var boundaryCity, out var boundaryDistrict))
                {
                    if (cityV == null)
                    {
                        cityV = boundaryCity;
                    }
                    if (distV == null)
                    {
                        distV = boundaryDistrict;
                    }
                }
            }
            // The name map is checked under the caller's spelling of the number, then under the
            // number as stored; with no match the display number is used as the name.
            string subscriberName = ((numberToNameMap != null && numberToNameMap.TryGetValue(phoneNumber, out var mappedName)) ? mappedName : ((numberToNameMap != null && numberToNameMap.TryGetValue(log.PhoneNumber, out var storedName)) ? storedName : phoneNumber));
            // Colour is looked up by display number; a number with no assigned colour gets the
            // first palette entry.
            string color = (subscriberColors.TryGetValue(phoneNumber, out var assignedColor) ? assignedColor : SubscriberPalette[0]);
            // Ids run across all records in load order. A missing raw tower text falls back to the
            // tower key, and unresolved coordinates become 0,0.
            rawPoints.Add(new GeoTrajectoryPoint
            {
                Id = idCounter++,
                PhoneNumber = phoneNumber,
                SubscriberName = subscriberName,
                ActivityDate = parsedDate,
                CommunicationType = log.CommType,
                TargetNumber = log.TargetNumber,
                DurationSeconds = log.Duration,
                BaseNo = baseNo,
                BaseNumber = (actualBaseNumber ?? baseNo),
                BaseName = baseName ?? baseNo,
                City = cityV,
                District = distV,
                Mahalle = mahalleV,
                Latitude = (lat ?? 0.0),
                Longitude = (lon ?? 0.0),
                Color = color,
                IsSelectedForMap = true
            });
        }
        // Sequence numbers restart at 1 for each display number and follow time order. The sort is
        // stable, so ties keep load order. For example, times 09:00, 08:00 and 10:00 get 2, 1 and
        // 3.
        foreach (IGrouping<string, GeoTrajectoryPoint> groupByNum in from p in rawPoints
                                                                     group p by p.PhoneNumber)
        {
            int sequenceNumber = 1;
            foreach (GeoTrajectoryPoint point in from p in groupByNum
                                                 orderby p.ActivityDate
                                                 select p)
            {
                point.SequenceNumber = sequenceNumber++;
            }
        }
        return rawPoints;
    }
    /// <summary>
    /// Gives (null, null, null) for empty or invalid tower text. Otherwise the number comes from
    /// the parser's first item, or from ExtractValidBaseNumber when that item is invalid, and city
    /// or district values that look like coordinates are nulled. If the parser throws, only the
    /// extracted number is returned and the place names are null.
    /// </summary>
    private static (string BaseNo, string City, string District) ParseBaseStationData(string baseNumber)
    {
        if (string.IsNullOrEmpty(baseNumber))
        {
            return (BaseNo: null, City: null, District: null);
        }
        if (IsInvalidBaseNumber(baseNumber))
        {
            return (BaseNo: null, City: null, District: null);
        }
        try
        {
            (string, string, string, string, double?, double?) info = BaseStationParser.ParseBaseStationInfo(baseNumber);
            string basePart = info.Item1;
            string city = info.Item2;
            string district = info.Item3;
            if (IsInvalidBaseNumber(basePart))
            {
                basePart = BaseStationFilterHelper.ExtractValidBaseNumber(baseNumber);
            }
            if (BaseStationParser.IsCoordinateLike(city))
            {
                city = null;
            }
            if (BaseStationParser.IsCoordinateLike(district))
            {
                district = null;
            }
            // An empty tower number is turned into null, so the callers' `??` fallbacks take
            // effect.
            return (string.IsNullOrEmpty(basePart) ? null : basePart, city, district);
        }
        catch
        {
            string fallback = BaseStationFilterHelper.ExtractValidBaseNumber(baseNumber);
            string fallbackK = (string.IsNullOrEmpty(fallback) ? null : fallback);
            return (BaseNo: fallbackK, City: null, District: null);
        }
    }
    private static bool IsInvalidBaseNumber(string val)
    {
        return BaseStationFilterHelper.IsInvalidBaseStation(val);
    }
    private static List<string> GetPhoneNumberVariations(string phoneNumber)
    {
        return PhoneNumberHelper.GetPhoneNumberVariations(phoneNumber);
    }
    /// <summary>
    /// Without raw points to match, every participant's activities are built from the co-location
    /// result itself, and those synthesised entries are also returned as route points.
    /// </summary>
    public GeoAnalysisResult ConvertCoLocationResultsToGeoAnalysis(IEnumerable<CoLocationResult> coLocResults, Dictionary<string, string> subscriberColors = null)
    {
        return ConvertCoLocationResultsToGeoAnalysis(coLocResults, subscriberColors, null);
    }
    /// <summary>
    /// Turns each co-location result into one station item. For each participant it either attaches
    /// the raw points at the matched times, flagging them in place, or builds activities and route
    /// points from the participant's own data. The item's location is taken from the raw points,
    /// then from the participants' coordinates, then from the parsed tower text.
    /// </summary>
    private GeoAnalysisResult ConvertCoLocationResultsToGeoAnalysis(IEnumerable<CoLocationResult> coLocResults, Dictionary<string, string> subscriberColors, List<GeoTrajectoryPoint> allPoints)
    {
        List<GeoBaseStationItem> geoItems = new List<GeoBaseStationItem>();
        List<GeoTrajectoryPoint> routePoints = new List<GeoTrajectoryPoint>();
        if (coLocResults == null)
        {
            return new GeoAnalysisResult(geoItems, routePoints);
        }
        Dictionary<string, string> colorsMap = subscriberColors ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int idCounter = 1;
        foreach (CoLocationResult co in coLocResults)
        {
            List<GeoActivityDetail> combinedActs = new List<GeoActivityDetail>();
            double? lat = null;
            double? lon = null;
            string city = co.City;
            string dist = co.District;
            string mahalle = co.Mahalle;
            // Default keys come from the string table; they are replaced only by participants with
            // a non-zero coordinate pair.
            string primaryBaseKey = StringTable.CachedString628();
            string partnerBaseKey = StringTable.CachedString628();
            double? partnerLat = null;
            double? partnerLon = null;
            string partnerCity = null;
            string partnerDistrict = null;
            string partnerMahalle = null;
            // A result counts as paired when its match type is that literal or its tower text
            // contains either of the two arrow separators.
            bool isPaired = co.MatchType == "Birebir Esleme" || co.BaseNumber.Contains('⟷') || co.BaseNumber.Contains('↔');
            for (int i = 0; i < co.Participants.Count; i++)
            {
                CoLocationParticipant part = co.Participants[i];
                string number = part.Number;
                string participantName = part.Name;
                // The colour comes from the shared subscriber map, or from the palette by
                // participant index for numbers that are not in the map.
                string colorKey = (colorsMap.TryGetValue(number, out var col) ? col : SubscriberPalette[i % SubscriberPalette.Length]);
                // The label lists the other participants by name, or by number when the name is
                // empty, joined with an arrow. A participant with no others gets the string
                // table's label.
                List<string> otherNames = co.Participants.Where((CoLocationParticipant p) => !string.Equals(p.Number, number, StringComparison.OrdinalIgnoreCase)).Select((CoLocationParticipant a) => string.IsNullOrEmpty(a.Name) ? a.Number : a.Name).Distinct().ToList();
                string subNameLabel = otherNames.Count > 0 ? string.Join(" ⟷ ", otherNames) : StringTable.NoOtherParticipantLabel();
                // For a paired match, the rounded distance (null counts as 0) and the time window
                // are included; for example, 347.6 m shows as 348. Otherwise the label is the
                // names plus the time window.
                string coLocationDetail = (isPaired ? ("⫠" + subNameLabel + " at " + $"{Math.Round(co.DistanceMeters.GetValueOrDefault())}" + " meter proximity AA Match fulfilled (" + co.TimeWindow) : ("" + subNameLabel + " inside " + co.TimeWindow));
                // First tries an exact timestamp match against the participant's RawDates. If
                // nothing matches, a second search accepts raw points within one second either
                // way; for example, 14:00:00.4 matches 14:00:00.
                List<GeoTrajectoryPoint> rawPointsForParticipant = ((allPoints != null) ? allPoints.Where((GeoTrajectoryPoint p) => string.Equals(p.PhoneNumber, number, StringComparison.OrdinalIgnoreCase) && part.RawDates != null && part.RawDates.Contains(p.ActivityDate)).ToList() : new List<GeoTrajectoryPoint>());
                if (rawPointsForParticipant.Count == 0 && part.RawDates != null && allPoints != null)
                {
                    rawPointsForParticipant = (from a in allPoints
                                               where string.Equals(a.PhoneNumber, number, StringComparison.OrdinalIgnoreCase) && part.RawDates.Any((DateTime rd) => Math.Abs((rd - a.ActivityDate).TotalSeconds) <= 1.0)
                                               select a).ToList();
                }
                // Matched raw points are the same objects held in allPoints, so setting the flag
                // and the detail here is what lets the caller keep only co-location points.
                if (rawPointsForParticipant.Count > 0)
                {
                    foreach (GeoTrajectoryPoint pt in rawPointsForParticipant)
                    {
                        pt.IsCoLocationMatch = true;
                        pt.CoLocationDetail = coLocationDetail;
                        combinedActs.Add(new GeoActivityDetail
                        {
                            ActivityDate = pt.ActivityDate,
                            SubscriberName = pt.SubscriberName,
                            PhoneNumber = pt.PhoneNumber,
                            CommunicationType = pt.CommunicationType,
                            DurationSeconds = pt.DurationSeconds,
                            DurationDisplay = pt.DurationDisplay,
                            TargetNumber = pt.TargetNumber,
                            Color = pt.Color,
                            BaseKey = (pt.BaseNo ?? pt.BaseNumber ?? "Unknown"),
                            BaseName = (pt.BaseName ?? pt.BaseNumber ?? "Unknown"),
                            City = pt.City,
                            District = pt.District,
                            Mahalle = pt.Mahalle,
                            LocationSummary = pt.LocationSummary,
                            Latitude = pt.Latitude,
                            Longitude = pt.Longitude,
                            IsCoLocationMatched = true
                        });
                        // The first raw point with coordinates sets the item's location while
                        // latitude is unset or zero; city, district and neighbourhood fill only
                        // empty values.
                        if (!lat.HasValue || lat == 0.0)
                        {
                            if (pt.HasCoordinates)
                            {
                                lat = pt.Latitude;
                                lon = pt.Longitude;
                            }
                        }
                        if (string.IsNullOrEmpty(city) && !string.IsNullOrEmpty(pt.City))
                        {
                            city = pt.City;
                        }
                        if (string.IsNullOrEmpty(dist) && !string.IsNullOrEmpty(pt.District))
                        {
                            dist = pt.District;
                        }
                        if (string.IsNullOrEmpty(mahalle) && !string.IsNullOrEmpty(pt.Mahalle))
                        {
                            mahalle = pt.Mahalle;
                        }
                    }
                }
                else
                {
                    // With no matching raw points, the dates come from RawDates, else from parsing
                    // FullDate, else the current time. A non-null but empty RawDates adds nothing.
                    // Each date yields a voice-type activity with zero duration and an "Unknown"
                    // counterpart, plus a route point.
                    List<DateTime> distinctDates = part.RawDates;
                    if (distinctDates == null)
                    {
                        distinctDates = ProjectDateHelper.TryParseDateTime(part.FullDate, out DateTime pfull) ? new List<DateTime> { pfull } : new List<DateTime> { DateTime.Now };
                    }
                    foreach (DateTime parsedDt in distinctDates)
                    {
                        combinedActs.Add(new GeoActivityDetail
                        {
                            ActivityDate = parsedDt,
                            SubscriberName = participantName,
                            PhoneNumber = number,
                            CommunicationType = "Sesli Arama",
                            DurationSeconds = 0,
                            DurationDisplay = "-",
                            TargetNumber = "Unknown",
                            Color = colorKey,
                            BaseKey = (part.BaseNumber ?? co.BaseNumber),
                            BaseName = (part.BaseNumber ?? co.BaseNumber),
                            City = (part.City ?? city),
                            District = (part.District ?? dist),
                            Mahalle = (part.Mahalle ?? mahalle),
                            LocationSummary = co.LocationSummary,
                            Latitude = (part.Latitude ?? 0.0),
                            Longitude = (part.Longitude ?? 0.0),
                            IsCoLocationMatched = true
                        });
                        routePoints.Add(new GeoTrajectoryPoint
                        {
                            SubscriberName = participantName,
                            PhoneNumber = number,
                            ActivityDate = parsedDt,
                            Latitude = (part.Latitude ?? 0.0),
                            Longitude = (part.Longitude ?? 0.0),
                            Color = colorKey,
                            BaseNo = (part.BaseNumber ?? co.BaseNumber),
                            BaseName = (part.BaseNumber ?? co.BaseNumber),
                            City = (part.City ?? city),
                            District = (part.District ?? dist),
                            Mahalle = (part.Mahalle ?? mahalle),
                            IsCoLocationMatch = true,
                            CoLocationDetail = coLocationDetail
                        });
                    }
                }
                // Participants without coordinates, or at 0,0, are skipped. The first participant
                // fills the primary location only where it is still null and sets the primary key.
                // The others fill the partner location (first value wins), while the partner key
                // takes the last one seen.
                if (part.Latitude.HasValue && part.Longitude.HasValue)
                {
                    if (part.Latitude.Value == 0.0 && part.Longitude.Value == 0.0)
                    {
                        continue;
                    }
                    if (i == 0)
                    {
                        if (!lat.HasValue)
                        {
                            lat = part.Latitude;
                        }
                        if (!lon.HasValue)
                        {
                            lon = part.Longitude;
                        }
                        primaryBaseKey = (part.BaseNumber ?? "Unknown");
                    }
                    else
                    {
                        if (!partnerLat.HasValue)
                        {
                            partnerLat = part.Latitude;
                        }
                        if (!partnerLon.HasValue)
                        {
                            partnerLon = part.Longitude;
                        }
                        partnerBaseKey = (part.BaseNumber ?? "Unknown");
                    }
                }
            }
            // The parsed tower text fills whatever is still blank: city and district from Item2
            // and Item3, the neighbourhood from the hierarchy extraction, and coordinates from
            // Item5 and Item6 while latitude is unset or zero.
            var parsedInfo = BaseStationParser.ParseBaseStationInfo(co.BaseNumber);
            if (string.IsNullOrEmpty(city))
            {
                city = parsedInfo.Item2;
            }
            if (string.IsNullOrEmpty(dist))
            {
                dist = parsedInfo.Item3;
            }
            if (string.IsNullOrEmpty(mahalle))
            {
                mahalle = BaseStationParser.ExtractLocationHierarchy(city, dist, null, co.BaseNumber).Item3;
            }
            if (!lat.HasValue || lat == 0.0)
            {
                if (parsedInfo.Item5.HasValue)
                {
                    lat = parsedInfo.Item5;
                    lon = parsedInfo.Item6;
                }
            }
            // Minutes between the earliest and latest activity, rounded, and 0 with fewer than two
            // activities. For example, 10:00 and 10:37:40 give 37.67, which rounds to 38.
            int minDiffEmbedded = 0;
            if (combinedActs.Count >= 2)
            {
                DateTime minTime = combinedActs.Min((GeoActivityDetail a) => a.ActivityDate);
                DateTime maxTime = combinedActs.Max((GeoActivityDetail a) => a.ActivityDate);
                minDiffEmbedded = (int)Math.Round((maxTime - minTime).TotalMinutes);
            }
            // For paired results, tower text such as "T1 ⟷ T2" is split into "T1" for the primary
            // name and "T2" for the partner name. When there is only one part, the partner name
            // keeps the key found from the participants.
            string primaryKey = co.BaseNumber;
            string partnerKey = partnerBaseKey;
            if (isPaired)
            {
                if (co.BaseNumber.Contains('⟷') || co.BaseNumber.Contains('↔'))
                {
                    string[] bParts = co.BaseNumber.Split(new char[2] { '⟷', '↔' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (bParts.Length != 0)
                    {
                        primaryKey = bParts[0];
                    }
                    if (bParts.Length > 1)
                    {
                        partnerKey = bParts[1];
                    }
                }
            }
            // The primary key prefers the one taken from a participant when it is non-empty.
            // Partner place names fall back to the primary ones. Activities are deduplicated by
            // number (case-insensitive), time, tower key, type and counterpart, then sorted by
            // time.
            geoItems.Add(new GeoBaseStationItem
            {
                Id = idCounter++,
                BaseKey = $"CO_{idCounter}_{co.TimeWindow}_{co.BaseNumber}",
                PrimaryBaseKey = (string.IsNullOrEmpty(primaryBaseKey) ? primaryKey : primaryBaseKey),
                PrimaryBaseName = primaryKey,
                PrimaryCity = city,
                PrimaryDistrict = dist,
                PrimaryMahalle = mahalle,
                PrimaryLocationSummary = co.LocationSummary,
                PartnerBaseKey = partnerBaseKey,
                PartnerBaseName = partnerKey,
                PartnerLatitude = (partnerLat ?? 0.0),
                PartnerLongitude = (partnerLon ?? 0.0),
                PartnerCity = (partnerCity ?? city),
                PartnerDistrict = (partnerDistrict ?? dist),
                PartnerMahalle = (partnerMahalle ?? mahalle),
                PartnerLocationSummary = co.LocationSummary,
                BaseNumber = co.BaseNumber,
                BaseName = co.BaseNumber,
                City = city,
                District = dist,
                Mahalle = mahalle,
                Latitude = (lat ?? 0.0),
                Longitude = (lon ?? 0.0),
                IsPairedMatch = isPaired,
                IsCoLocation = true,
                DistanceMeters = (co.DistanceMeters ?? 0.0),
                MinTimeDiffMinutes = minDiffEmbedded,
                PrimaryColor = (combinedActs.FirstOrDefault()?.Color ?? StringTable.DefaultSubscriberColor()),
                CoLocationDetail = (isPaired ? $"⫠{co.BaseNumber} towerâ{co.TimeWindow} meters distance {co.DistanceDisplay} towerâ{co.Matches}" : $"{co.BaseNumber} towerâ{co.TimeWindow} inside temporal co-location active towers{co.Matches}"),
                Activities = combinedActs.DistinctBy((GeoActivityDetail a) => (a.PhoneNumber.ToUpperInvariant(), a.ActivityDate, a.BaseKey, a.CommunicationType, a.TargetNumber ?? "Unknown")).OrderBy((GeoActivityDetail a) => a.ActivityDate).ToList()
            });
        }
        // Ids are renumbered 1..n in result order; the route points are returned sorted by time.
        for (int x = 0; x < geoItems.Count; x++)
        {
            geoItems[x].Id = x + 1;
        }
        return new GeoAnalysisResult(geoItems, (from a in routePoints
                                                orderby a.ActivityDate
                                                select a).ToList());
    }
    /// <summary>
    /// One row from any of the three tables in a common shape. The date stays as text until the
    /// point-building pass, and internet rows have a null counterpart and zero duration.
    /// </summary>
    private class CallRecord
    {
        public string PhoneNumber { get; set; } = string.Empty;
        public string TargetNumber { get; set; }
        public string CallDateStr { get; set; }
        public int Duration { get; set; }
        public string CommType { get; set; } = string.Empty;
        public string BaseNo { get; set; }
        public string BaseCity { get; set; }
        public string BaseDistrict { get; set; }
        public string BaseNumber { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
    }
}
