/*
 * Holds time-and-place observations for phone numbers and compresses them into the event-day
 * segment rows of the PDF report. BuildCompressedSegments groups records by normalized number and
 * orders each group by time. It merges back-to-back records on the same cleaned base station into
 * one segment, extending its end time and signal count. Segments from all numbers are then sorted
 * together and numbered from 1. The formatting properties of MovementSegmentItem turn each segment
 * into its time window, duration and status text, which ToReportRow gathers into one row.
 */
using App.Strings;
using GartaTro.UI.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GartaTro.UI.Models.Analysis;

/// <summary>
/// Co-Location (Yakın Görüş) zaman çakışma kaydı
/// Belirli bir zamanda ve yerde birlikte olduğu tespit edilen kişilerin kaydı
/// </summary>
public class LocationAtTime
{
    /// <summary>
    /// Numara/MSISDN
    /// </summary>
    public string PhoneNumber { get; set; } = string.Empty;

    /// <summary>
    /// Kişinin tam adı (parse remarks'tan çıkarılır)
    /// </summary>
    public string FullName { get; set; } = string.Empty;

    /// <summary>
    /// Tarih ve zaman (callstarttime veya smsdatetime)
    /// </summary>
    public DateTime DateTime { get; set; }

    /// <summary>
    /// Holds the value only after the setter below has passed it through
    /// CoLocationResult.CleanCoordinateZeros, so the raw input is never stored.
    /// </summary>
    private string baseStation = string.Empty;
    /// <summary>
    /// Baz istasyonu kodu (UECGI – true_postcode → precise_user_location sonucu)
    /// </summary>
    public string BaseStation
    {
        get => baseStation;
        // Every assignment is cleaned here, so BaseStationCleaned applies the same cleaning a
        // second time to an already cleaned value.
        set => baseStation = CoLocationResult.CleanCoordinateZeros(value);
    }

    /// <summary>
    /// Şehir/İl bilgisi
    /// </summary>
    public string City { get; set; }

    /// <summary>
    /// İlçe bilgisi
    /// </summary>
    public string District { get; set; }

    /// <summary>
    /// Sokak/Mahalle adresi
    /// </summary>
    public string Address { get; set; }

    /// <summary>
    /// Sinyal/İletişim tipi (Call, SMS)
    /// </summary>
    public string SignalType { get; set; } = Strings.LocationAtTime_DefaultSignalType;

    /// <summary>
    /// Kısaltılmış baz istasyonu kodu (eski format)
    /// </summary>
    public string BaseStationCleaned => CoLocationResult.CleanCoordinateZeros(BaseStation);

    /// <summary>
    /// İl ve ilçe bilgilerini birleştirilmiş formatta gösterir
    /// </summary>
    public string LocationText
    {
        get
        {
            // A missing district falls back to the city, or to a fixed string if both are blank. A
            // missing city yields the district alone. Otherwise district and city are joined by
            // the dash string, e.g. "Kadıköy" and "İstanbul" give "Kadıköy", dash, "İstanbul".
            if (string.IsNullOrWhiteSpace(District))
                return string.IsNullOrWhiteSpace(City) ? StringTable.CachedString674() : City;
            if (string.IsNullOrWhiteSpace(City))
                return District;
            return $"{District}{Strings.LocationAtTimeGrupla_Dash}{City}";
        }
    }
}

public class MovementSegmentItem
{
    public int SegmentIndex { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string BaseStation { get; set; } = string.Empty;
    public string LocationText { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public int SignalCount { get; set; } = 1;

    /// <summary>
    /// A range is shown only when the segment spans time. A single-record segment, where start
    /// equals end, shows just its start.
    /// </summary>
    public string TimeWindow =>
        EndTime > StartTime && EndTime != StartTime
            ? $"{StartTime:dd.MM.yyyy HH:mm} - {EndTime:dd.MM.yyyy HH:mm}"
            : $"{StartTime:dd.MM.yyyy HH:mm}";

    public string DurationText
    {
        get
        {
            // A segment with no span gets the same single-event text that MovementStatus uses for
            // a count of 1.
            if (EndTime <= StartTime)
                return Strings.MovementSegmentItem_TekOlay;

            var duration = EndTime - StartTime;
            // Whole hours are truncated, e.g. 95 minutes gives "1 sa 35 dk". Under an hour,
            // Math.Max turns a 30-second span (Minutes = 0) into "1 dk".
            if (duration.TotalHours >= 1)
                return $"{(int)duration.TotalHours} sa {duration.Minutes} dk";

            return $"{Math.Max(1, duration.Minutes)} dk";
        }
    }

    /// <summary>
    /// With a count of 3, this gives "Aynı kule 3 olay".
    /// </summary>
    public string MovementStatus =>
        SignalCount <= 1
            ? Strings.MovementSegmentItem_TekOlay
            : $"Aynı kule {SignalCount} olay";

    /// <summary>One row of the PDF report's event-day segment table.</summary>
    public string[] ToReportRow() => new[] { SegmentIndex.ToString(), FullName + StringTable.CachedString753() + PhoneNumber + StringTable.CachedString683(), TimeWindow, DurationText, LocationText, MovementStatus };

    public static List<MovementSegmentItem> BuildCompressedSegments(IEnumerable<LocationAtTime>? records)
    {
        var result = new List<MovementSegmentItem>();
        // A null sequence, or one with only null entries, returns an empty list.
        if (records == null)
            return result;

        // Numbers that normalize to the same key, compared case-insensitively, are merged. Each
        // segment still keeps the raw PhoneNumber of its first record.
        var numberGroups = records
            .Where(static x => x != null)
            .GroupBy(x => PhoneNumberHelper.NormalizePhoneNumber(x.PhoneNumber), StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (!numberGroups.Any())
            return result;

        var provisionalSegments = new List<MovementSegmentItem>();
        foreach (var numberGroup in numberGroups)
        {
            // OrderBy is stable, so records with equal timestamps keep their input order.
            var ordered = numberGroup
                .OrderBy(x => x.DateTime)
                .ToList();

            MovementSegmentItem? current = null;
            foreach (var record in ordered)
            {
                var baseStation = record.BaseStationCleaned;
                // A record merges only with the segment directly before it for the same number,
                // because current resets for each group. Towers A, A, B, A give three segments
                // with counts 2, 1, 1.
                if (current != null && string.Equals(current.BaseStation, baseStation, StringComparison.OrdinalIgnoreCase))
                {
                    // The end time moves to the latest merged record.
                    current.EndTime = record.DateTime;
                    current.SignalCount++;
                    continue;
                }

                current = new MovementSegmentItem
                {
                    PhoneNumber = record.PhoneNumber,
                    FullName = record.FullName,
                    BaseStation = baseStation,
                    LocationText = record.LocationText,
                    StartTime = record.DateTime,
                    EndTime = record.DateTime,
                    SignalCount = 1
                };
                provisionalSegments.Add(current);
            }
        }

        // Indices are given only after all numbers' segments are sorted by start time, then by
        // name, so numbering runs across numbers.
        var segmentIndex = 1;
        foreach (var segment in provisionalSegments
                     .OrderBy(x => x.StartTime)
                     .ThenBy(x => x.FullName))
        {
            segment.SegmentIndex = segmentIndex++;
            result.Add(segment);
        }

        return result;
    }
}
