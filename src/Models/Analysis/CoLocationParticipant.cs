using System;
using System.Collections.Generic;

namespace GartaTro.UI.Models.Analysis
{
    /// <summary>
    /// Represents a single subscriber's contribution to a co-location event.
    /// Used for side-by-side comparison when exactly 2 participants match.
    /// </summary>
    public record CoLocationParticipant(
        string Name,
        string Number,
        string? FullDate = null,
        List<DateTime>? RawDates = null,
        string? BaseNumber = null,
        double? Latitude = null,
        double? Longitude = null,
        string? City = null,
        string? District = null,
        string? Mahalle = null)
    {
        /// <summary>Ad ve numara sonradan nesne başlatıcıyla verilir.</summary>
        public CoLocationParticipant() : this(string.Empty, string.Empty) { }

        /// <summary>Katılımcının sinyal zamanı; RawDates'in ilk (tek) tarihi olarak tutulur.</summary>
        public DateTime Time
        {
            get => RawDates is { Count: > 0 } ? RawDates[0] : default;
            init => RawDates = new List<DateTime> { value };
        }

        /// <summary>Kayıttaki baz kodu.</summary>
        public string? BaseNo { get; init; }
        /// <summary>Baz istasyonunun il / ilçe adı (katılımcının il / ilçesinden ayrı verildiğinde).</summary>
        public string? BaseStationCityName { get; init; }
        public string? BaseStationDistrictName { get; init; }

        /// <summary>Formatted signal/call time(s) for this participant (clean Turkish format).</summary>
        public string FormattedSignalTimes => CoLocationResult.FormatSignalTimes(RawDates, FullDate);

        /// <summary>Baz istasyonu numarası.</summary>
        public string? BaseNumber { get; init; } = CoLocationResult.CleanCoordinateZeros(BaseNumber);
        /// <summary>Display-safe baz istasyonu numarası — koordinat sıfırlarını boş bırakır.</summary>
        public string DisplayBaseNumber => CoLocationResult.CleanCoordinateZeros(BaseNumber);

        /// <summary>
        /// The session time window is passed through untouched, so formatting rules for it live in
        /// CoLocationResult. With a null RawDates the result depends on how that method handles
        /// FullDate.
        /// </summary>
        public string GetReportSignalTimes(string sessionTimeWindow) => CoLocationResult.FormatSignalTimesForSession(RawDates, FullDate, sessionTimeWindow);
    }
}
