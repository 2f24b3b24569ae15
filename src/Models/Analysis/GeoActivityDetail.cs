/*
 * Holds one communication event tied to a base location and turns its raw fields into display
 * strings. The date and time strings are rebuilt from ActivityDate on every read, using format
 * patterns taken from the string table, so they always match the stored timestamp. Coordinates are
 * shown only when at least one of them is non-zero. The base label gets a prefix only when a base
 * name is present.
 */
using System;
namespace GartaTro.UI.Models.Analysis
{
    public class GeoActivityDetail
    {
        public DateTime ActivityDate { get; set; }
        public string ActivityDateStr => ActivityDate.ToString(global::App.Strings.StringTable.CachedString621());
        public string FormattedTime => ActivityDate.ToString(global::App.Strings.StringTable.CachedString622());
        public string SubscriberName { get; set; } = string.Empty;
        public string PhoneNumber { get; set; } = string.Empty;
        public string CommunicationType { get; set; } = global::App.Strings.StringTable.DefaultCommunicationType();
        public int DurationSeconds { get; set; } = 0;
        /// <summary>
        /// DurationDisplay is set independently of DurationSeconds, and nothing here derives one
        /// from the other.
        /// </summary>
        public string DurationDisplay { get; set; } = global::App.Strings.StringTable.CachedString674();
        public string TargetNumber { get; set; } = string.Empty;
        public string Color { get; set; } = global::App.Strings.StringTable.DefaultSubscriberColor();
        /// <summary>
        /// Read-only alias of Color, so setting Color also changes this value.
        /// </summary>
        public string SubscriberColor => Color;
        public string BaseKey { get; set; } = string.Empty;
        public string BaseName { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string District { get; set; } = string.Empty;
        public string Mahalle { get; set; } = string.Empty;
        public string LocationSummary { get; set; } = string.Empty;
        /// <summary>
        /// A latitude and longitude of 0.0 together mean "no position" to CoordinatesDisplay.
        /// </summary>
        public double Latitude { get; set; } = 0.0;
        public double Longitude { get; set; } = 0.0;
        public bool IsCoLocationMatched { get; set; } = false;
        public string CoordinatesDisplay
        {
            get
            {
                // Only the exact pair (0, 0) counts as missing; a point like (0, 32.5) is still
                // formatted. A missing position uses the same placeholder that DurationDisplay
                // starts with.
                if (Latitude == 0 && Longitude == 0) return global::App.Strings.StringTable.CachedString674();
                return $"{Latitude.ToString(global::App.Strings.StringTable.CoordinateFormat())}{(global::App.Strings.StringTable.CachedString723())}{Longitude.ToString(global::App.Strings.StringTable.CoordinateFormat())}";
            }
        }
        /// <summary>
        /// A BaseName that is empty or only whitespace gives an empty string, not a lone prefix.
        /// </summary>
        public string BaseShortDisplay => string.IsNullOrWhiteSpace(BaseName) ? string.Empty : global::App.Strings.StringTable.BaseShortPrefix() + BaseName;
        /// <summary>
        /// Uses the same time pattern as FormattedTime.
        /// </summary>
        public string SummaryLine => $"{ActivityDate.ToString(global::App.Strings.StringTable.CachedString622())}{(global::App.Strings.StringTable.CachedString711())}{SubscriberName}{(global::App.Strings.StringTable.CachedString682())}{CommunicationType}{(global::App.Strings.StringTable.CachedString683())}";
    }
}
