using CommunityToolkit.Mvvm.ComponentModel;
using GartaTro.UI.Services.Excel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GartaTro.UI.Models.Analysis;

/// <summary>
/// Keeps track of single base stations and paired base stations in the geo view.
/// </summary>
public class GeoBaseStationItem : ObservableObject
{
    /// <summary>
    /// New items start selected, so every station is drawn on the map until it is unchecked.
    /// </summary>
    private bool _isSelectedForMap = true;
    public bool IsSelectedForMap
    {
        get => _isSelectedForMap;
        set => SetProperty(ref _isSelectedForMap, value);
    }
    
    // Unique identifier
    public int Id { get; set; }
    
    // Base station identification
    public string BaseKey { get; set; } = string.Empty;
    public string BaseNumber { get; set; } = string.Empty;
    public string BaseName { get; set; } = string.Empty;

    /// <summary>
    /// Display name that falls back to the base number and shows a single cleaned name even if it contains ↔.
    /// </summary>
    public string DisplayBaseName
    {
        get
        {
            // Falls back to BaseNumber when the name is blank, is the dash placeholder, or looks
            // like coordinates, so the display never shows raw coordinates as a name.
            var raw = !string.IsNullOrWhiteSpace(BaseName)
                      && BaseName != MILAREL.Localization.Strings.Dash
                      && !BaseStationParser.IsCoordinateLike(BaseName)
                ? BaseName : BaseNumber;
            return CleanSingleBaseStationName(raw);
        }
    }

    /// <summary>
    /// Cleans a single base station name (removes ↔ arrows and coordinates).
    /// </summary>
    public static string CleanSingleBaseStationName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw == MILAREL.Localization.Strings.Dash) 
            return MILAREL.Localization.Strings.Dash;
        
        // Both arrow forms mark a pair of stations, so each side is cleaned on its own. Empty
        // pieces, such as those from a trailing arrow, are dropped.
        var segments = raw.Split(new[] { '↔', '⟷' }, StringSplitOptions.RemoveEmptyEntries);
        var cleanedList = new System.Collections.Generic.List<string>();
        
        foreach (var seg in segments)
        {
            var trimmed = seg.Trim();
            // Remove bare "Il"/"Ilçe" text patterns
            trimmed = System.Text.RegularExpressions.Regex.Replace(trimmed, @"\bIl\b\s*:*", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Strips province and district labels together with any colons after them, whatever
            // the case. The patterns overlap in case a label survives an earlier pass.
            trimmed = System.Text.RegularExpressions.Regex.Replace(trimmed, @"Il[cç]e\s*:*", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            trimmed = System.Text.RegularExpressions.Regex.Replace(trimmed, @"\b[İI]l[cç]e\s*:*", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            
            // Extract clean coordinates or clean text
            var coords = BaseStationParser.ExtractCoordinates(trimmed);
            // Keeps only the location-name part and trims the stray spaces, commas and dashes left
            // around it.
            trimmed = coords.CleanedText.Trim(' ', ',', '-');
            
            // Duplicates are skipped ignoring case, so "A ↔ a" collapses to a single "A".
            if (!string.IsNullOrWhiteSpace(trimmed) && !cleanedList.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
            {
                cleanedList.Add(CoLocationResult.CleanCoordinateZeros(trimmed));
            }
        }
        
        // If no segment survives cleaning, the trimmed raw text is returned unchanged, arrows
        // included.
        return cleanedList.Count > 0 ? string.Join(MILAREL.Localization.Strings.ColonSpace, cleanedList) : raw.Trim();
    }

    public string City { get; set; } = string.Empty;
    public string District { get; set; } = string.Empty;
    public string Mahalle { get; set; } = string.Empty;
    
    // Coordinates
    public double Latitude { get; set; }
    public double Longitude { get; set; }

    /// <summary>
    /// True when this item is a pair of two base stations.
    /// </summary>
    public bool IsPairedMatch { get; set; }
    
    // Paired base station properties
    public string PrimaryBaseKey { get; set; } = string.Empty;
    public string PrimaryBaseName { get; set; } = string.Empty;
    public string PrimaryCity { get; set; } = string.Empty;
    public string PrimaryDistrict { get; set; } = string.Empty;
    public string PrimaryMahalle { get; set; } = string.Empty;
    public string PrimaryLocationSummary { get; set; } = string.Empty;
    
    public string PartnerBaseKey { get; set; } = string.Empty;
    public string PartnerBaseName { get; set; } = string.Empty;
    public string PartnerCity { get; set; } = string.Empty;
    public string PartnerDistrict { get; set; } = string.Empty;
    public string PartnerMahalle { get; set; } = string.Empty;
    public string PartnerLocationSummary { get; set; } = string.Empty;
    public double PartnerLatitude { get; set; }
    public double PartnerLongitude { get; set; }

    /// <summary>
    /// Checks if this row (or its paired partner) is located in the specified city, district, and/or mahalle.
    /// </summary>
    public bool MatchesLocation(string? city, string? district, string? mahalle = null)
    {
        var hasCity = !string.IsNullOrWhiteSpace(city);
        var hasDistrict = !string.IsNullOrWhiteSpace(district);
        var hasMahalle = !string.IsNullOrWhiteSpace(mahalle);

        // With no filter given, every item matches.
        if (!hasCity && !hasDistrict && !hasMahalle)
            return true;

        bool Matches(string? c, string? d, string? m)
        {
            // Combined (paired) district names never match
            if (!string.IsNullOrEmpty(d) && (d.Contains('⟷') || d.Contains('↔')))
                return false;

            bool cityMatch = !hasCity || string.Equals(c?.Trim(), city!.Trim(), StringComparison.OrdinalIgnoreCase);
            bool distMatch = !hasDistrict || string.Equals(d?.Trim(), district!.Trim(), StringComparison.OrdinalIgnoreCase);
            // City and district must match exactly, ignoring case and surrounding spaces. Mahalle
            // only needs to contain the filter, so "Merkez" matches "Yeni Merkez".
            bool mahMatch = !hasMahalle || (m?.Trim().Contains(mahalle!.Trim(), StringComparison.OrdinalIgnoreCase) ?? false);
            
            return cityMatch && distMatch && mahMatch;
        }

        // A single station is tested on its own location first. A pair is tested only on its
        // primary and partner sides.
        if (!IsPairedMatch)
        {
            if (Matches(City, District, Mahalle))
                return true;
        }

        // Check primary and partner locations
        if (Matches(PrimaryCity ?? City, PrimaryDistrict ?? District, PrimaryMahalle ?? Mahalle))
            return true;

        if (IsPairedMatch && Matches(PartnerCity, PartnerDistrict, PartnerMahalle))
            return true;

        // As a last resort, the item matches when any single activity recorded there lies in the
        // filtered area.
        if (Activities.Count > 0 && Activities.Any(a => Matches(a.City, a.District, a.Mahalle)))
            return true;

        return false;
    }
    
    /// <summary>
    /// Minimum time difference in minutes between co-located records.
    /// </summary>
    public int MinTimeDiffMinutes { get; set; }
    
    /// <summary>
    /// Check if coordinates are valid to display on map.
    /// </summary>
    public bool HasCoordinates => (Latitude != 0 || Longitude != 0) && 
                                  Latitude >= -90 && Latitude <= 90 &&
                                  Longitude >= -180 && Longitude <= 180;
                                  
    public string CoordinatesDisplay => HasCoordinates 
        ? $"{Latitude:F5}°, {Longitude:F5}" 
        : MILAREL.Localization.Strings.GeoNoCoordinates;

    /// <summary>
    /// True when this item is a co-location.
    /// </summary>
    public bool IsCoLocation { get; set; }
    
    /// <summary>
    /// Co-location detail text.
    /// </summary>
    public string CoLocationDetail { get; set; } = string.Empty;
    
    /// <summary>
    /// Distance in meters.
    /// </summary>
    public double? DistanceMeters { get; set; } = 0;
    
    /// <summary>
    /// Detailed list of pairwise proximity matches between subscribers.
    /// </summary>
    public List<GeoProximityMatchInfo> ProximityMatches { get; set; } = new();
    
    // Aggregation fields
    public List<GeoActivityDetail> Activities { get; set; } = new();
    
    /// <summary>
    /// Total count of activity logs.
    /// </summary>
    public int TotalActivitiesCount => Activities.Count;

    /// <summary>
    /// Number of distinct subscribers visited this base station.
    /// </summary>
    public int DistinctSubscribersCount => Activities.Select(a => a.PhoneNumber)
                                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                                    .Count();

    /// <summary>
    /// Text displaying names of subscribers visiting.
    /// </summary>
    public string SubscribersSummary => string.Join(MILAREL.Localization.Strings.CommaSpace, Activities.Select(a => a.SubscriberName)
                                                    .Where(n => !string.IsNullOrWhiteSpace(n))
                                                    .Distinct(StringComparer.OrdinalIgnoreCase));
    
    /// <summary>
    /// Participants grouped by subscriber name (or phone number) with their activity counts.
    /// </summary>
    public string ParticipantsWithCountsSummary
    {
        get
        {
            if (Activities.Count == 0) return SubscribersSummary;
            
            // Rows without a subscriber name are grouped under their phone number. Grouping is
            // case-sensitive, so keys differing only in case are listed separately.
            var grouped = Activities
                .GroupBy(a => !string.IsNullOrWhiteSpace(a.SubscriberName) ? a.SubscriberName : a.PhoneNumber)
                .Select(g => $"{g.Key} ({g.Count()}{MILAREL.Localization.Strings.GeoIdSuffix}");
                
            return string.Join(MILAREL.Localization.Strings.CommaSpace, grouped);
        }
    }
    

    /// <summary>
    /// Dynamically identifies the type of co-location (two-person or group) 
    /// based on number of participants and their spatial distance.
    /// </summary>
    public string CoLocationTypeDisplay
    {
        get
        {
            if (!IsCoLocation)
                return MILAREL.Localization.Strings.GeoIndividualBaseStation;

            // Three or more distinct subscribers make a group. Fewer than three is treated as a
            // pair.
            if (DistinctSubscribersCount >= 3)
            {
                // A distance of 1 m or less counts as the same spot, so it is not shown. For
                // example, 0.8 falls through to the plain text, while 37.4 is shown as "37m".
                if (DistanceMeters.HasValue && DistanceMeters.Value > 1.0)
                    return $"{DistinctSubscribersCount} {MILAREL.Localization.Strings.CoLocSPersonAndClose}{Math.Round(DistanceMeters.Value)}m{MILAREL.Localization.Strings.CoLocSAwayCloseParent}";

                return $"{DistinctSubscribersCount} {MILAREL.Localization.Strings.CoLocSPerson} {MILAREL.Localization.Strings.CoLocGroup}";
            }

            if (DistanceMeters.HasValue && DistanceMeters.Value > 1.0)
                return $"{MILAREL.Localization.Strings.CoLocPairAndClose}{Math.Round(DistanceMeters.Value)}m{MILAREL.Localization.Strings.CoLocSAwayCloseParent}";

            // A pair with no usable distance is labelled as a duplicate station. A single-station
            // co-location gets the generic label.
            return IsPairedMatch ? MILAREL.Localization.Strings.CoLocDuplicateStation : MILAREL.Localization.Strings.GeoCoLocation;
        }
    }

    /// <summary>
    /// Formatted minimum time difference between co-located activities.
    /// </summary>
    public string TimeDifferenceDisplay
    {
        get
        {
            if (!IsCoLocation)
                return MILAREL.Localization.Strings.Dash;

            // Zero or a negative value means the gap was never computed, not that the two records
            // were simultaneous.
            if (MinTimeDiffMinutes <= 0)
                return MILAREL.Localization.Strings.GeoTimeUnknown;

            // Integer division splits the minutes. For example, 135 becomes "2h 15m" and 120
            // becomes "2 h".
            if (MinTimeDiffMinutes >= 60)
            {
                var hours = MinTimeDiffMinutes / 60;
                var mins = MinTimeDiffMinutes % 60;
                return mins > 0 ? $"{hours}h {mins}m" : $"{hours} h";
            }
            return $"{MinTimeDiffMinutes} min";
        }
    }
    
    /// <summary>
    /// DateTime.MinValue stands for "no activity". TimeRangeDisplay checks Count before relying on
    /// it.
    /// </summary>
    public DateTime FirstActivity => Activities.Count > 0 
        ? Activities.Min(a => a.ActivityDate) 
        : DateTime.MinValue;
        
    public DateTime LastActivity => Activities.Count > 0 
        ? Activities.Max(a => a.ActivityDate) 
        : DateTime.MinValue;
        
    public string TimeRangeDisplay
    {
        get
        {
            if (Activities.Count <= 0) return MILAREL.Localization.Strings.Dash;
            // An identical first and last time prints one timestamp. On the same day, only the
            // time is added for the end. Otherwise both full dates are printed.
            if (FirstActivity == LastActivity) return $"{FirstActivity.ToString(MILAREL.Localization.Strings.DateFormat)}";
            
            var firstDatePart = FirstActivity.Date;
            var lastDatePart = LastActivity.Date;
            
            if (firstDatePart == lastDatePart)
                return $"{FirstActivity.ToString(MILAREL.Localization.Strings.DateFormat)} - {LastActivity.ToString(MILAREL.Localization.Strings.TimeFormat)}";
                
            return $"{FirstActivity.ToString(MILAREL.Localization.Strings.DateFormat)} - {LastActivity.ToString(MILAREL.Localization.Strings.DateFormat)}";
        }
    }

    /// <summary>
    /// Formatted base location detail (city / district / mahalle), or the base name.
    /// </summary>
    public string LocationSummary
    {
        get
        {
            var loc = BaseStationParser.FormatCityDistrictMahalle(City, District, Mahalle);
            // When no city, district or mahalle is known, the raw base name is shown instead.
            return loc != MILAREL.Localization.Strings.Dash ? loc : BaseName;
        }
    }
    
    /// <summary>
    /// Primary color for map and paths.
    /// </summary>
    private string _primaryColor = MILAREL.Localization.Strings.HexAccent;
    public string PrimaryColor
    {
        get => _primaryColor;
        set => _primaryColor = value;
    }
    
    /// <summary>
    /// Secondary color for co-location dual colors.
    /// If only one subscriber is here, it returns the primary color.
    /// </summary>
    public string SecondaryColor => SubscriberColors.Count > 1 ? SubscriberColors[1] : PrimaryColor;

    /// <summary>
    /// Checks if multiple subscribers are active in this base station.
    /// </summary>
    public bool HasMultipleSubscribers => SubscriberColors.Count > 1;
    
    /// <summary>
    /// Unique list of colors assigned to the subscribers at this base station.
    /// </summary>
    public List<string> SubscriberColors
    {
        get
        {
            // A new list is built on every read, so changes to Activities show up without any
            // cache, and editing the returned list has no effect.
            return Activities
                .Select(a => a.Color)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
    
    /// <summary>
    /// Badge text for UI: Total rows and distinct subscribers for co-locations.
    /// </summary>
    public string BadgeText
    {
        get
        {
            if (!IsCoLocation)
                return $"{TotalActivitiesCount}{MILAREL.Localization.Strings.GeoRecordSuffix}";
            
            // Unlike the single-station badge, this one also shows the distinct subscriber count
            // next to the total row count.
            return $"{MILAREL.Localization.Strings.GeoTabSubscribers}: {DistinctSubscribersCount} • {MILAREL.Localization.Strings.HistoryTotal}: {TotalActivitiesCount}{MILAREL.Localization.Strings.GeoIdSuffix}";
        }
    }

    /// <summary>
    /// Status title for co-location items, including the distance when known.
    /// </summary>
    public string StatusBadgeText
    {
        get
        {
            if (!IsCoLocation)
                return MILAREL.Localization.Strings.GeoIndividualBaseStation;

            // A null distance and a distance of zero both fall through to the "no distance" text.
            if (DistanceMeters is > 0)
                return $"{MILAREL.Localization.Strings.GeoClose} ⟷ {Math.Round(DistanceMeters.Value)} m ⟷ {MILAREL.Localization.Strings.GeoClose}";

            return MILAREL.Localization.Strings.GeoStatusNoDistance;
        }
    }

    /// <summary>
    /// Sub-text representing the minimum time gap between co-subscriber logs.
    /// </summary>
    public string TimeDiffSubText
    {
        get
        {
            if (!IsCoLocation) return string.Empty;
            // The raw minute count is shown here, including 0, unlike the formatted
            // TimeDifferenceDisplay.
            return $"{MILAREL.Localization.Strings.GeoTimeGapPrefix}{MinTimeDiffMinutes} min";
        }
    }

    /// <summary>
    /// Checks if CoLocationDetail text is available and not empty.
    /// </summary>
    public bool HasCoLocationDetail => !string.IsNullOrWhiteSpace(CoLocationDetail);

    /// <summary>
    /// Tooltip text listing all activity logs at this base station.
    /// </summary>
    public string ActivitiesHoverText
    {
        get
        {
            if (Activities.Count <= 0) return MILAREL.Localization.Strings.GeoNoActivity;
            return string.Join(Environment.NewLine, Activities.Select(a => 
                $"{a.ActivityDate.ToString(MILAREL.Localization.Strings.DateFormat)} | {a.SubscriberName} ({a.CommunicationType})"));
        }
    }
}
