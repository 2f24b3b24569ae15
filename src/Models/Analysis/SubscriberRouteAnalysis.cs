/*
 * Holds one subscriber's movement as an ordered list of steps plus route-wide summary values, and
 * turns those values into display text, colors and icons. Each SubscriberRouteStep is one
 * base-station stop with its time span, signal count and coordinates. Its distance, speed and time
 * from the previous step are filled in by the caller. Computed properties classify the step as a
 * stay point, speed anomaly or start, and format it from those stored values.
 * SubscriberRouteAnalysis keeps the steps and totals. Its step counts are recalculated from Steps
 * on every read, while distance, speed, stay and anomaly summaries must be assigned by whoever
 * builds it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GartaTro.UI.Services.Excel;

namespace GartaTro.UI.Models.Analysis
{
    public class SubscriberRouteStep
    {
        public int StepNumber { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int SignalCount { get; set; } = 1;
        
        // Baz Istasyonu Bilgileri
        public string BaseNo { get; set; } = string.Empty;
        public string BaseNumber { get; set; } = string.Empty;
        public string BaseName { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string District { get; set; } = string.Empty;

        /// Baz istasyonu adını koordinat içermeyen temiz isim olarak verir
        public string DisplayBaseName
        {
            // Tries BaseName first, then BaseNumber, then BaseNo, taking the first that yields
            // non-blank text after coordinate removal and zero cleanup. A BaseName that is "-" or
            // looks like a coordinate is skipped entirely.
            get
            {
                // 1. Öncelik: BaseName (baz_adi) içinde koordinat yoksa onu kullan
                if (!string.IsNullOrWhiteSpace(BaseName) && BaseName != "-" && !BaseStationParser.IsCoordinateLike(BaseName))
                {
                    var (cleanedBaseName, _, _) = BaseStationParser.ExtractCoordinates(BaseName);
                    // Extraction can leave nothing when the text was only coordinates; in that
                    // case the next source is tried.
                    if (!string.IsNullOrWhiteSpace(cleanedBaseName))
                        return CoLocationResult.CleanCoordinateZeros(cleanedBaseName.Trim());
                }

                // 2. Öncelik: BaseNumber (baz_no) içindeki koordinatları ayıkla
                if (!string.IsNullOrWhiteSpace(BaseNumber))
                {
                    var (cleanedNumber, _, _) = BaseStationParser.ExtractCoordinates(BaseNumber);
                    if (!string.IsNullOrWhiteSpace(cleanedNumber))
                        return CoLocationResult.CleanCoordinateZeros(cleanedNumber.Trim());
                }

                // 3. Öncelik: Ham BaseNo (baz_ref)
                if (!string.IsNullOrWhiteSpace(BaseNo))
                    return CoLocationResult.CleanCoordinateZeros(BaseNo);

                // Reached only when all three sources are blank or were rejected, so this can
                // return a coordinate-like, "-" or whitespace BaseName as it is.
                return BaseName ?? "-";
            }
        }
        /// <summary>
        /// Prefers "District / City" when both are present, then City alone, then District alone,
        /// then BaseName. Example: District empty and City "X" gives "X".
        /// </summary>
        public string LocationSummary => string.IsNullOrEmpty(District) || string.IsNullOrEmpty(City) 
                                          ? string.IsNullOrEmpty(City) 
                                              ? string.IsNullOrEmpty(District) ? BaseName : District
                                              : City
                                          : $"{District} / {City}";
        
        // GPS Koordinatları (baz istasyonundan)
        public double Latitude { get; set; } = 0;
        public double Longitude { get; set; } = 0;
        /// <summary>
        /// A point at exactly 0,0 counts as missing, and values outside the valid latitude and
        /// longitude ranges are rejected rather than shown.
        /// </summary>
        public bool HasCoordinates => (Latitude != 0 || Longitude != 0) && 
                                       Latitude >= -90 && Latitude <= 90 && 
                                       Longitude >= -180 && Longitude <= 180;
        /// <summary>
        /// Six decimals in the current culture for display, so the decimal separator follows the
        /// user's locale.
        /// </summary>
        public string CoordinatesDisplay => HasCoordinates 
            ? $"{Latitude:F6}, {Longitude:F6}" 
            : "-";
            
        /// <summary>
        /// Unlike CoordinatesDisplay, this uses the invariant culture and full precision, so the
        /// output always has a dot decimal separator and can be parsed back or passed on.
        /// </summary>
        public string CleanCoordinates => HasCoordinates 
            ? $"{Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture)}" 
            : "-";
        
        // Hareket Analizi
        public bool IsStayPoint => SignalCount > 1 || DwellDuration.TotalMinutes >= 15 || MovementType.Contains("Duraklama") || MovementType.Contains("Noktası");
        /// <summary>
        /// Both flags come from substring matches on MovementType, so they depend on the exact
        /// wording stored there. The default MovementType contains "Duraklama", which makes every
        /// step a stay point until the type is changed.
        /// </summary>
        public bool IsSpeedAnomaly => MovementType.Contains("Fiziksel Sıçrama") || MovementType.Contains("Genel Ulaşım");
        public bool IsStartPoint => StepNumber == 1;

        /// <summary>
        /// Precedence is anomaly, then stay point, then start point, so a first step that is also a
        /// stay point gets the stay-point colors; MovementBadgeBg and StepIcon follow the same
        /// order.
        /// </summary>
        public string MovementBadgeColor => IsSpeedAnomaly ? "#EF4444" : IsStayPoint ? "#10B981" : IsStartPoint ? "#3B82F6" : "#94A3B8";
        public string MovementBadgeBg => IsSpeedAnomaly ? "#FEF2F2" : IsStayPoint ? "#ECFDF5" : IsStartPoint ? "#EFF6FF" : "#F8FAFC";
        /// <summary>
        /// A null SpeedKmH fails both comparisons and falls through to the walking icon.
        /// </summary>
        public string StepIcon => IsSpeedAnomaly ? "✈️" : IsStayPoint ? "📍" : IsStartPoint ? "🏁" : SpeedKmH > 75 ? "🚆" : SpeedKmH > 6 ? "🚗" : "🚶";

        // İki baz istasyonu arasındaki mesafe (metre)
        public double? DistanceMetersFromPrevious { get; set; } = null;
        
        // Bu nokta ile önceki nokta arasındaki hız (km/saat)
        public double? SpeedKmH { get; set; } = null;

        // Duraklama Süresi
        public TimeSpan DwellDuration => EndTime - StartTime;
        
        public string DwellDurationDisplay
        {
            get
            {
                // Hours use the whole-hour total while minutes use only the minute component.
                // Example: 90 minutes gives "1s 30 dk", and anything under one minute gives "-".
                if (DwellDuration.TotalMinutes < 1)
                    return "-";
                if (DwellDuration.TotalHours >= 1)
                    return $"{(int)DwellDuration.TotalHours}s {DwellDuration.Minutes} dk";
                return $"{DwellDuration.Minutes} dk";
            }
        }

        /// <summary>
        /// Gives one timestamp for a zero-length step, only the end time of day when both ends
        /// share a date, and two full timestamps when the step crosses midnight.
        /// </summary>
        public string TimeString => StartTime == EndTime ? StartTime.ToString("dd.MM.yyyy HH:mm:ss") : (StartTime.Date == EndTime.Date ? $"{StartTime:dd.MM.yyyy HH:mm:ss} - {EndTime:HH:mm:ss}" : $"{StartTime:dd.MM.yyyy HH:mm:ss} - {EndTime:dd.MM.yyyy HH:mm:ss}");

        public TimeSpan? TimeFromPrevious { get; set; } = null;
        
        public string TimeFromPreviousDisplay
        {
            get
            {
                if (TimeFromPrevious == null)
                    return "-";
                    
                var span = TimeFromPrevious.Value;
                if (span.TotalMinutes < 1)
                    return "Anlık Geçiş";
                
                // Example: 26 h 30 min has TotalDays 1.1, so it shows "1g 2 sa" and the leftover
                // minutes are dropped.
                if (span.TotalHours >= 24)
                    return $"{(int)span.TotalDays}g {span.Hours} sa";
                
                if (span.TotalHours >= 1)
                    return $"{(int)span.TotalHours}s {span.Minutes} dk";
                    
                return $"{span.Minutes} dk";
            }
        }
        
        /// <summary>
        /// Gaps under 50 m show a fixed label instead of a number. Gaps under 1 km are rounded to
        /// whole meters; larger ones show kilometers with two decimals, so 1234 m becomes 1.23 km
        /// in the current culture's format.
        /// </summary>
        public string DistanceDisplay => DistanceMetersFromPrevious == null 
            ? "-" 
            : DistanceMetersFromPrevious < 50 
                ? "Şebeke İçi" 
                : DistanceMetersFromPrevious < 1000 
                    ? $"{Math.Round(DistanceMetersFromPrevious.Value)} m"
                    : $"{DistanceMetersFromPrevious.Value / 1000:F2} km";
                    
        /// <summary>
        /// Zero or negative speeds are hidden. Math.Round uses banker's rounding here, so 42.5
        /// shows "~42 km/sa" and 43.5 shows "~44 km/sa".
        /// </summary>
        public string SpeedDisplay => SpeedKmH == null || SpeedKmH <= 0 
            ? "-" 
            : $"~{Math.Round(SpeedKmH.Value)} km/sa";

        // Hareket türü
        public string MovementType { get; set; } = "📍 Duraklama";
        
        // Satırda gösterilmek üzere tek satırlık aktivite özeti
        public string ActivitySummary { get; set; } = string.Empty;

        // Aynı adıma ait aktiviteler
        public List<GeoActivityDetail> Activities { get; set; } = new();
    }

    public class SubscriberRouteAnalysis
    {
        public string PhoneNumber { get; set; } = string.Empty;
        public string SubscriberName { get; set; } = string.Empty;
        
        // Zaman Aralığı
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        
        public string ProjectName { get; set; }
        
        // Toplam Sinyal & Hareket Sayıları
        public int TotalSignals { get; set; } = 0;
        /// <summary>
        /// Counted live from Steps, unlike TotalSignals, which is stored and can differ from the
        /// sum of the steps' signal counts.
        /// </summary>
        public int TotalSteps => Steps.Count;
        
        // Güzergah Özeti
        public double TotalDistanceKm { get; set; } = 0;
        public string StartLocation { get; set; } = "-";
        public string EndLocation { get; set; } = "-";
        public double AvgSpeedKmH { get; set; } = 0;
        public double MaxSpeedKmH { get; set; } = 0;
        public string LongestStayLocation { get; set; } = "-";
        public TimeSpan LongestStayDuration { get; set; } = TimeSpan.Zero;
        
        /// <summary>
        /// Stored independently, so HasAnomalies reflects this value and not a count of steps whose
        /// IsSpeedAnomaly is true.
        /// </summary>
        public int AnomalyCount { get; set; } = 0;
        
        // Toplam Analiz
        public int StayPointsCount => Steps.Count(s => s.IsStayPoint);
        /// <summary>
        /// Excludes stay points and the first step. A first step that is not a stay point falls in
        /// neither count, so StayPointsCount plus MovementStepsCount can be one less than
        /// TotalSteps.
        /// </summary>
        public int MovementStepsCount => Steps.Count(s => !s.IsStayPoint && !s.IsStartPoint);
        
        // Anomali tespiti
        public bool HasAnomalies => AnomalyCount > 0;
        public string LongestStayDisplay
        {
            get
            {
                // Uses the same format as a step's dwell time: under one minute gives "-", and 90
                // minutes gives "1s 30 dk".
                if (LongestStayDuration.TotalMinutes < 1)
                    return "-";
                if (LongestStayDuration.TotalHours >= 1)
                    return $"{(int)LongestStayDuration.TotalHours}s {LongestStayDuration.Minutes} dk";
                return $"{LongestStayDuration.Minutes} dk";
            }
        }
        
        // Hareket Adımları
        public List<SubscriberRouteStep> Steps { get; set; } = new();
    }
}
