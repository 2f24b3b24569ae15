/*
 * Turns one subscriber's location signals into a numbered route. AnalyzeSubscriberRouteAsync
 * fetches trajectory points from the injected geo trajectory service and hands them to
 * BuildRouteAnalysis, which can also be called directly with points already in hand.
 * BuildRouteAnalysis filters and time-orders the points and groups them into steps, merging
 * consecutive signals at the same place when consolidation is on. It then walks the steps once to
 * set each step's gap, distance, speed and movement label, and to total the distance, speed
 * statistics, anomalies and longest stay. ClassifyMovement, SummarizeActivities and
 * ToActivityDetail are static helpers used during those two passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;

namespace GartaTro.UI.Services.Analysis
{
    /// <summary>
    /// Bir hedef (abone) numarasının rotası: GeoAnaliz üzerindeki hizmetlerden pinleri alır,
    /// durak/sebep çıkarımı yapar, adım adım rota + özet üretir.
    /// </summary>
    public class SubscriberRouteAnalysisService : ISubscriberRouteAnalysisService
    {
        /// <summary>
        /// The only dependency, used solely by AnalyzeSubscriberRouteAsync, so BuildRouteAnalysis
        /// works without it.
        /// </summary>
        private readonly IGeoTrajectoryService _geoTrajectoryService;

        public SubscriberRouteAnalysisService(IGeoTrajectoryService geoTrajectoryService)
        {
            _geoTrajectoryService = geoTrajectoryService;
        }

        public async Task<SubscriberRouteAnalysis> AnalyzeSubscriberRouteAsync(
            string phoneNumber,
            DateTime startDate,
            DateTime endDate,
            string? projectName = null,
            string communicationFilter = "Tümü",
            bool consolidateStayPoints = true,
            TimeSpan? startTime = null,
            TimeSpan? endTime = null)
        {
            // The number is passed as a one-element collection. The date range, communication
            // filter, project and optional time-of-day window are forwarded unchanged, while the
            // remaining arguments are fixed values.
            var points = await _geoTrajectoryService.GetTrajectoryPointsAsync(
                [phoneNumber],
                startDate,
                endDate,
                60,
                communicationFilter,
                false,
                projectName,
                null,
                null,
                startTime,
                endTime);

            // The display name comes from the first returned point, before any filtering or
            // ordering. It falls back to the number itself when no points come back or that name
            // is null.
            var subscriberName = points.FirstOrDefault()?.SubscriberName ?? phoneNumber;
            return BuildRouteAnalysis(phoneNumber, subscriberName, points, startDate, endDate, projectName, consolidateStayPoints);
        }

        public SubscriberRouteAnalysis BuildRouteAnalysis(
            string phoneNumber,
            string subscriberName,
            IEnumerable<GeoTrajectoryPoint> points,
            DateTime? startDate = null,
            DateTime? endDate = null,
            string? projectName = null,
            bool consolidateStayPoints = true)
        {
            // Only points whose number matches case-insensitively are kept, so a mixed set of
            // subscribers can be passed in. OrderBy is stable, so points with equal timestamps
            // keep their input order.
            var orderedPoints = points
                .Where(p => string.Equals(p.PhoneNumber, phoneNumber, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.ActivityDate)
                .ToList();

            var analysis = new SubscriberRouteAnalysis
            {
                PhoneNumber = phoneNumber,
                SubscriberName = string.IsNullOrWhiteSpace(subscriberName) ? phoneNumber : subscriberName,
                StartDate = startDate ?? (orderedPoints.Count > 0 ? orderedPoints.Min(p => p.ActivityDate) : DateTime.Now),
                EndDate = endDate ?? (orderedPoints.Count > 0 ? orderedPoints.Max(p => p.ActivityDate) : DateTime.Now),
                ProjectName = projectName,
                TotalSignals = orderedPoints.Count
            };

            // With no signals the result carries only header fields and a zero total. All the code
            // below relies on at least one step existing.
            if (orderedPoints.Count == 0)
            {
                return analysis;
            }

            // 1) Adımları oluştur (ardışık aynı/yakın baz grupları konsolidasyonu opsiyonel)
            var steps = new List<SubscriberRouteStep>();
            if (consolidateStayPoints)
            {
                // The open step that later points may join; it is replaced whenever a point lands
                // somewhere else.
                SubscriberRouteStep? current = null;
                foreach (var p in orderedPoints)
                {
                    bool sameLocation = false;
                    // A point joins the open step when base numbers match, otherwise when trimmed
                    // base names match, otherwise when both have coordinates within 150 metres.
                    // The comparison uses the step's stored values, taken from its first point or
                    // a later back-fill, not from the previous point. For example, three points
                    // 100 m apart on a line with no base data give one step for the first two (100
                    // ≤ 150) and a new step for the third (200 > 150).
                    if (current != null)
                    {
                        if (!string.IsNullOrEmpty(current.BaseNo) && !string.IsNullOrEmpty(p.BaseNo) && 
                            string.Equals(current.BaseNo, p.BaseNo, StringComparison.OrdinalIgnoreCase))
                        {
                            sameLocation = true;
                        }
                        else if (!string.IsNullOrEmpty(current.BaseName) && !string.IsNullOrEmpty(p.BaseName) &&
                                 string.Equals(current.BaseName.Trim(), p.BaseName.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            sameLocation = true;
                        }
                        else if (current.HasCoordinates && p.HasCoordinates &&
                                 CoLocationAnalysisService.CalculateDistanceMeters(current.Latitude, current.Longitude, p.Latitude, p.Longitude) <= 150)
                        {
                            sameLocation = true;
                        }
                    }

                    if (sameLocation && current != null)
                    {
                        // Merging extends the step's end time and signal count and keeps every
                        // activity, so the dwell and activity summary cover the whole stay.
                        current.EndTime = p.ActivityDate;
                        current.SignalCount++;
                        current.Activities.Add(ToActivityDetail(p));
                        // Coordinates, city and district are back-filled from the first point that
                        // has them, which also lets later coordinate comparisons work for this
                        // step.
                        if (!current.HasCoordinates && p.HasCoordinates)
                        {
                            current.Latitude = p.Latitude;
                            current.Longitude = p.Longitude;
                        }

                        if (string.IsNullOrEmpty(current.City) && !string.IsNullOrEmpty(p.City))
                        {
                            current.City = p.City;
                        }

                        if (string.IsNullOrEmpty(current.District) && !string.IsNullOrEmpty(p.District))
                        {
                            current.District = p.District;
                        }
                    }
                    else
                    {
                        // A new step is numbered by its position in the list. Its base name falls
                        // back through BaseNumber to the literal "Bilinmiyor".
                        current = new SubscriberRouteStep
                        {
                            StepNumber = steps.Count + 1,
                            StartTime = p.ActivityDate,
                            EndTime = p.ActivityDate,
                            SignalCount = 1,
                            BaseNo = p.BaseNo,
                            BaseNumber = CoLocationResult.CleanCoordinateZeros(p.BaseNumber ?? p.BaseNo),
                            BaseName = p.BaseName ?? p.BaseNumber ?? "Bilinmiyor",
                            City = p.City,
                            District = p.District,
                            Latitude = p.Latitude,
                            Longitude = p.Longitude,
                            Activities = { ToActivityDetail(p) }
                        };
                        steps.Add(current);
                    }
                }
            }
            else
            {
                // Without consolidation every point becomes its own single-signal step, built the
                // same way as a new step above.
                var stepNumber = 1;
                foreach (var p in orderedPoints)
                {
                    var step = new SubscriberRouteStep
                    {
                        StepNumber = stepNumber++,
                        StartTime = p.ActivityDate,
                        EndTime = p.ActivityDate,
                        SignalCount = 1,
                        BaseNo = p.BaseNo,
                        BaseNumber = CoLocationResult.CleanCoordinateZeros(p.BaseNumber ?? p.BaseNo),
                        BaseName = p.BaseName ?? p.BaseNumber ?? "Bilinmiyor",
                        City = p.City,
                        District = p.District,
                        Latitude = p.Latitude,
                        Longitude = p.Longitude,
                        Activities = { ToActivityDetail(p) }
                    };
                    steps.Add(step);
                }
            }

            // 2) Mesafe/süre/hız ve sebep hesapla
            double totalMeters = 0;
            var speeds = new List<double>();
            int anomalyCount = 0;

            // Second pass: each step is compared with the one before it, while the aggregate
            // counters accumulate across the loop.
            for (int i = 0; i < steps.Count; i++)
            {
                var current = steps[i];
                // Renumbering keeps numbers 1-based and contiguous whichever branch built the
                // list.
                current.StepNumber = i + 1;
                current.ActivitySummary = SummarizeActivities(current.Activities);

                // The first step has no predecessor, so gap, distance and speed stay null and only
                // its dwell chooses the label: 15 minutes or more gives the long-stay text.
                if (i == 0)
                {
                    // İlk adım konaklama olarak değerlendirilir
                    current.TimeFromPrevious = null;
                    current.DistanceMetersFromPrevious = null;
                    current.SpeedKmH = null;
                    current.MovementType = current.DwellDuration.TotalMinutes >= 15
                        ? $"İlk konum ve uzun ({current.DwellDurationDisplay}) kalış"
                        : "Başlangıç tespiti";
                    continue;
                }

                var previous = steps[i - 1];
                // The gap runs from the previous step's end to this step's start. Clamping keeps
                // it non-negative, so the speed below cannot turn negative.
                var gap = current.StartTime - previous.EndTime;
                if (gap.TotalSeconds < 0) gap = TimeSpan.Zero;
                current.TimeFromPrevious = gap;

                double? distance = null;
                // Only coordinate-to-coordinate distances add to the route total. When either side
                // lacks coordinates, matching base numbers mean zero distance, and string.Equals
                // also treats two nulls as equal. Otherwise distance stays null and no speed is
                // derived.
                if (current.HasCoordinates && previous.HasCoordinates)
                {
                    distance = CoLocationAnalysisService.CalculateDistanceMeters(
                        previous.Latitude, previous.Longitude, current.Latitude, current.Longitude);
                    totalMeters += distance.Value;
                }
                else if (string.Equals(current.BaseNo, previous.BaseNo, StringComparison.OrdinalIgnoreCase))
                {
                    distance = 0;
                }
                current.DistanceMetersFromPrevious = distance;

                double? speedKmh = null;
                // Speed needs more than 30 m and more than 10 s, which keeps tiny jitters and
                // near-simultaneous signals from producing huge values. Example: 5000 m over a 600
                // s gap is 5 km / (600/3600) h = 30 km/h.
                if (distance.HasValue && distance.Value > 30 && gap.TotalSeconds > 10)
                {
                    speedKmh = (distance.Value / 1000d) / (gap.TotalSeconds / 3600d);
                    // Speeds above 200 km/h are still stored on the step and labelled, but left
                    // out of the average and maximum.
                    if (speedKmh.Value <= 200) // uç hız filtresi
                    {
                        speeds.Add(speedKmh.Value);
                    }
                }
                current.SpeedKmH = speedKmh;
                current.MovementType = ClassifyMovement(current, distance, speedKmh, gap);

                // Anomalies count every speed over 140 km/h, including those excluded from the
                // statistics above.
                if (speedKmh.HasValue && speedKmh.Value > 140) anomalyCount++;
            }

            analysis.Steps = steps;
            // Total distance is rounded to one decimal place in kilometres; for example, 12345 m
            // becomes 12.3.
            analysis.TotalDistanceKm = Math.Round(totalMeters / 1000d, 1);
            // Indexing is valid because the first kept point always creates a step, so the list is
            // non-empty here.
            analysis.StartLocation = steps[0].LocationSummary;
            analysis.EndLocation = steps[steps.Count - 1].LocationSummary;
            analysis.AnomalyCount = anomalyCount;

            // Average and maximum stay unset when no step produced a usable speed.
            if (speeds.Count > 0)
            {
                analysis.AvgSpeedKmH = Math.Round(speeds.Average(), 1);
                analysis.MaxSpeedKmH = Math.Round(speeds.Max(), 1);
            }

            // The longest stay is reported only when it lasts at least 5 minutes. Ties go to the
            // earliest step because the descending sort is stable.
            var longest = steps.OrderByDescending(s => s.DwellDuration).FirstOrDefault();
            if (longest != null && longest.DwellDuration.TotalMinutes >= 5)
            {
                analysis.LongestStayLocation = longest.LocationSummary;
                analysis.LongestStayDuration = longest.DwellDuration;
            }

            return analysis;
        }

        /// <summary>
        /// Returns the first matching label in a fixed order: a long multi-signal stay, then short
        /// distances, then speed bands, then a generic fallback. Example: 200 m after a 5 minute
        /// gap fails both distance rules (over 80 m, gap under 10 minutes). It gives 0.2 km /
        /// (5/60) h = 2.4 km/h, the slowest band.
        /// </summary>
        private static string ClassifyMovement(SubscriberRouteStep step, double? distance, double? speedKmh, TimeSpan gap)
        {
            // A step with several signals and a dwell of 10 minutes or more is labelled as a wait,
            // however far it is from the previous step.
            if (step.SignalCount > 1 && step.DwellDuration.TotalMinutes >= 10)
            {
                return $"Aktif aramaları ile {step.DwellDurationDisplay} bekleme ({step.SignalCount} sinyal)";
            }

            if (distance.HasValue)
            {
                if (distance.Value <= 80)
                {
                    return step.DwellDuration.TotalMinutes >= 5 
                        ? $"Konum korundu ({step.DwellDurationDisplay}, baz/zaman uyuşmazlığı tıkanıklığı olabilir)" 
                        : "Konum korundu (Yakın tip etkinlik)";
                }

                // Between 80 and 350 m counts as a deviation only if at least 10 minutes passed;
                // shorter gaps fall through to the speed bands.
                if (distance.Value <= 350 && gap.TotalMinutes >= 10)
                {
                    return $"Konum sapması ({step.DistanceDisplay}, tikanıklık)";
                }
            }

            // Bands use inclusive upper limits of 6, 75 and 140 km/h, with everything above in the
            // last band. The shown value is rounded to a whole number.
            if (speedKmh.HasValue)
            {
                if (speedKmh.Value <= 6) return $"Çok yavaş ilerleme ({Math.Round(speedKmh.Value)} km/s)";
                if (speedKmh.Value <= 75) return $"Sebepsiz yerleşim/çevre hattı seyri ({Math.Round(speedKmh.Value)} km/s)";
                if (speedKmh.Value <= 140) return $"Hızlı zemin/yol seyri ({Math.Round(speedKmh.Value)} km/s)";
                return $"Sıra dışı hız/Uçuş veya Hızlı Taksi hareketi ({Math.Round(speedKmh.Value)} km/s)";
            }

            // Reached when neither distance nor speed is known, or when distance is over 80 m but
            // no speed was derived because the gap was 10 s or less.
            return "Baz/koordinat güncellendi";
        }

        /// <summary>
        /// Builds a step's activity text. One activity gives its type, an arrow to the target
        /// number when present and its duration when positive. Several activities give the total
        /// plus per-category counts; for example, two "Giden Arama" and one "SMS" yield "3 Toplam
        /// Aktivite (2 Arama, 1 SMS)".
        /// </summary>
        private static string SummarizeActivities(List<GeoActivityDetail> activities)
        {
            if (activities.Count == 0) return "Bilinmiyor";
            if (activities.Count == 1)
            {
                var a = activities[0];
                var target = !string.IsNullOrEmpty(a.TargetNumber) ? $" → {a.TargetNumber}" : "";
                var duration = a.DurationSeconds > 0 ? $" ({a.DurationDisplay} süreli)" : "";
                return $"{a.CommunicationType}{target}{duration}";
            }

            // Categories are matched by substring and counted independently, so one activity can
            // fall into two categories or none. If none match, the composition falls back to the
            // plain activity count.
            int calls = activities.Count(a => a.CommunicationType.Contains("Giden", StringComparison.OrdinalIgnoreCase) || a.CommunicationType.Contains("Arama", StringComparison.OrdinalIgnoreCase));
            int smsCount = activities.Count(a => a.CommunicationType.Contains("SMS", StringComparison.OrdinalIgnoreCase));
            int dataCount = activities.Count(a => a.CommunicationType.Contains("İnternet", StringComparison.OrdinalIgnoreCase) || a.CommunicationType.Contains("İnternet", StringComparison.OrdinalIgnoreCase) || a.CommunicationType.Contains("DATA", StringComparison.OrdinalIgnoreCase));

            var parts = new List<string>();
            if (calls > 0) parts.Add($"{calls} Arama");
            if (smsCount > 0) parts.Add($"{smsCount} SMS");
            if (dataCount > 0) parts.Add($"{dataCount} Paket Sinyali");

            var composition = parts.Count > 0 ? string.Join(", ", parts) : $"{activities.Count} Aktivite";
            return $"{activities.Count} Toplam Aktivite ({composition})";
        }

        /// <summary>
        /// Copies a point into a per-step activity record. BaseKey prefers BaseNo, then BaseNumber,
        /// then an empty string, and the base name uses the same fallback as the steps.
        /// </summary>
        private static GeoActivityDetail ToActivityDetail(GeoTrajectoryPoint p)
        {
            return new GeoActivityDetail
            {
                ActivityDate = p.ActivityDate,
                SubscriberName = p.SubscriberName,
                PhoneNumber = p.PhoneNumber,
                CommunicationType = p.CommunicationType,
                DurationSeconds = p.DurationSeconds,
                DurationDisplay = p.DurationDisplay,
                TargetNumber = p.TargetNumber,
                Color = p.Color,
                BaseKey = p.BaseNo ?? p.BaseNumber ?? "",
                BaseName = p.BaseName ?? p.BaseNumber ?? "Bilinmiyor",
                City = p.City,
                District = p.District,
                LocationSummary = p.LocationSummary,
                Latitude = p.Latitude,
                Longitude = p.Longitude
            };
        }
    }
}
