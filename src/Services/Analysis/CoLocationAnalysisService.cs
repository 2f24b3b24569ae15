/*
 * Finds phone numbers that were near the same base station at about the same time, and merges the
 * raw matches into consolidated co-location results. The public overloads fill in defaults
 * (distance tolerance 0, no progress reporter) and pass everything to the fullest overload. The
 * private helpers work on call records sorted by ParsedDate and keep only records that have a
 * different number within the time window. Some keep records from one list, some compare two
 * lists, and some split records into clusters. Base-station strings are parsed into identifiers
 * and coordinates, and CalculateDistanceMeters compares coordinates.
 * ConsolidateMultiSubscriberCoLocations then merges raw results whose time spans and locations
 * agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using App.Strings;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services.Excel;

namespace GartaTro.UI.Services.Analysis {
    public partial class CoLocationAnalysisService : ICoLocationAnalysisService {
        private IDbContextFactory<HtsDbContext> contextFactory;

        /// <summary>
        /// Twelve date format strings taken from the shared string table, built once for the whole
        /// class.
        /// </summary>
        private static readonly string[] dateFormats = new string[] {
            StringTable.CachedString621(), StringTable.CachedString622(), StringTable.CachedString496(),
            StringTable.CachedString623(), StringTable.CachedString624(), StringTable.CachedString625(),
            StringTable.njm(), StringTable.njn(), StringTable.njo(),
            StringTable.nkl(), StringTable.nkm(), StringTable.nkn()
        };

        public CoLocationAnalysisService(IDbContextFactory<HtsDbContext> contextFactory) {
            this.contextFactory = contextFactory;
        }

        public Task<List<CoLocationResult>> AnalyzeCoLocationsAsync(
            IEnumerable<string> targetNumbers,
            DateTime startDate,
            DateTime endDate,
            int timeWindowMinutes,
            string? projectName = null,
            Dictionary<string, string>? numberToNameMap = null) {
            // A zero distance tolerance is passed here, so matching falls back to the strict
            // same-base comparison in AreGroupsMatching.
            return AnalyzeCoLocationsAsync(targetNumbers, startDate, endDate, timeWindowMinutes, 0, projectName, numberToNameMap, null);
        }

        public Task<List<CoLocationResult>> AnalyzeCoLocationsAsync(
            IEnumerable<string> targetNumbers,
            DateTime startDate,
            DateTime endDate,
            int timeWindowMinutes,
            string? projectName,
            Dictionary<string, string>? numberToNameMap,
            IProgress<(int percentage, string detail, string log)>? progress) {
            return AnalyzeCoLocationsAsync(targetNumbers, startDate, endDate, timeWindowMinutes, 0, projectName, numberToNameMap, progress);
        }

        public Task<List<CoLocationResult>> AnalyzeCoLocationsAsync(
            IEnumerable<string> targetNumbers,
            DateTime startDate,
            DateTime endDate,
            int timeWindowMinutes,
            int distanceToleranceMeters,
            string? projectName = null,
            Dictionary<string, string>? numberToNameMap = null,
            IProgress<(int percentage, string detail, string log)>? progress = null) {
            // Forwards to the widest overload with two further optional arguments left null.
            return AnalyzeCoLocationsAsync(targetNumbers, startDate, endDate, timeWindowMinutes, distanceToleranceMeters, projectName, numberToNameMap, progress, null, null);
        }

        /// <summary>
        /// Keeps each record that has a record from a different phone number no more than window
        /// away in time. Records must be sorted by ParsedDate, because both scans stop at the first
        /// neighbour beyond the window. Example with a 5-minute window: A 10:00, A 10:03, B 10:20
        /// gives an empty result, since B is 17 or more minutes from both A records.
        /// </summary>
        private static List<CallRecord> FilterCoLocatedRecords(List<CallRecord> records, TimeSpan window) {
            // With fewer than two records no partner can exist.
            if (records.Count < 2) return new List<CallRecord>();

            var result = new List<CallRecord>(records.Count);
            for (int i = 0; i < records.Count; i++) {
                var current = records[i];
                bool hasPartner = false;
                // The backward scan runs first, and the forward scan is skipped once a partner is
                // found.
                for (int k = i - 1; k >= 0; k--) {
                    var previous = records[k];
                    if (current.ParsedDate - previous.ParsedDate > window) break;
                    if (previous.PhoneNumber != current.PhoneNumber) {
                        hasPartner = true;
                        break;
                    }
                }
                if (!hasPartner) {
                    for (int k = i + 1; k < records.Count; k++) {
                        var next = records[k];
                        if (next.ParsedDate - current.ParsedDate > window) break;
                        if (next.PhoneNumber != current.PhoneNumber) {
                            hasPartner = true;
                            break;
                        }
                    }
                }
                if (hasPartner) result.Add(current);
            }
            return result;
        }

        /// <summary>
        /// Returns the records of each list that have a record with a different phone number in the
        /// other list within ±window. A record whose number appears in both lists does not match
        /// itself. Both lists must be sorted by ParsedDate so the sweeps below stay linear.
        /// </summary>
        private static (List<CallRecord>, List<CallRecord>) FindCrossMatchedRecords(List<CallRecord> first, List<CallRecord> second, TimeSpan window) {
            if (first.Count == 0 || second.Count == 0) {
                return (new List<CallRecord>(), new List<CallRecord>());
            }

            var firstMatches = new List<CallRecord>();
            var secondMatches = new List<CallRecord>();

            // secondStart only moves forward: each later record in first has a later lower bound,
            // so records skipped here can never fall inside a later window.
            int secondStart = 0;
            foreach (var record in first) {
                var lower = record.ParsedDate - window;
                var upper = record.ParsedDate + window;
                while (secondStart < second.Count && second[secondStart].ParsedDate < lower) secondStart++;
                bool matched = false;
                for (int k = secondStart; k < second.Count; k++) {
                    var other = second[k];
                    if (other.ParsedDate > upper) break;
                    if (record.PhoneNumber != other.PhoneNumber) {
                        matched = true;
                        break;
                    }
                }
                if (matched) firstMatches.Add(record);
            }

            // The same sweep in the other direction, so that a record in second is kept for its
            // own matches and not only because a record in first matched it.
            int firstStart = 0;
            foreach (var record in second) {
                var lower = record.ParsedDate - window;
                var upper = record.ParsedDate + window;
                while (firstStart < first.Count && first[firstStart].ParsedDate < lower) firstStart++;
                bool matched = false;
                for (int k = firstStart; k < first.Count; k++) {
                    var other = first[k];
                    if (other.ParsedDate > upper) break;
                    if (record.PhoneNumber != other.PhoneNumber) {
                        matched = true;
                        break;
                    }
                }
                if (matched) secondMatches.Add(record);
            }

            return (firstMatches, secondMatches);
        }

        /// <summary>
        /// Splits date-sorted records into groups that each span at most window and hold at least
        /// two phone numbers. Example with a 10-minute window: A 10:00, A 10:05, B 10:12, B 10:30.
        /// The chunk from 10:00 holds only A, and B 10:12 is 12 minutes away, so nothing is added.
        /// The chunk from 10:12 holds only B, but A 10:05 is within 7 minutes, so [A 10:05, B
        /// 10:12] becomes a cluster. B 10:30 has no partner.
        /// </summary>
        private static List<List<CallRecord>> SplitIntoTimeClusters(List<CallRecord> records, TimeSpan window) {
            if (records.Count == 0) return new List<List<CallRecord>>();
            // When the whole list fits in one window, the input list itself is returned as the
            // only cluster.
            if (records[records.Count - 1].ParsedDate - records[0].ParsedDate <= window) {
                return new List<List<CallRecord>> { records };
            }

            var clusters = new List<List<CallRecord>>();
            int index = 0;
            while (index < records.Count) {
                var limit = records[index].ParsedDate + window;
                var chunk = new List<CallRecord>();
                // Each chunk starts at the first record not yet consumed and takes every record up
                // to start + window, so the loop always moves forward.
                for (; index < records.Count && records[index].ParsedDate <= limit; index++) {
                    chunk.Add(records[index]);
                }

                if (chunk.Count > 0) {
                    if (chunk.Select(r => r.PhoneNumber).Distinct().Count() >= 2) {
                        clusters.Add(chunk);
                    } else {
                        // A chunk with a single number is extended with the nearest other-number
                        // record within ±window of its first record. Records from both sides are
                        // then trimmed to one window starting at the earlier of the two.
                        var anchor = chunk[0];
                        var nearby = records
                            .Where(r => r.PhoneNumber != anchor.PhoneNumber && (r.ParsedDate - anchor.ParsedDate).Duration() <= window)
                            .OrderBy(r => Math.Abs((r.ParsedDate - anchor.ParsedDate).TotalSeconds))
                            .ToList();
                        if (nearby.Count > 0) {
                            var closest = nearby[0];
                            var rangeStart = anchor.ParsedDate < closest.ParsedDate ? anchor.ParsedDate : closest.ParsedDate;
                            var rangeEnd = rangeStart + window;
                            var merged = chunk.Concat(nearby)
                                .Where(r => r.ParsedDate >= rangeStart && r.ParsedDate <= rangeEnd)
                                .Distinct()
                                .OrderBy(r => r.ParsedDate)
                                .ToList();
                            if (merged.Select(r => r.PhoneNumber).Distinct().Count() >= 2) {
                                clusters.Add(merged);
                            }
                        }
                    }
                }
            }

            // Drops a cluster contained in one already kept, and removes kept clusters that the
            // new one contains, so no kept cluster is a subset of another.
            if (clusters.Count > 1) {
                var unique = new List<List<CallRecord>>();
                foreach (var cluster in clusters) {
                    var members = new HashSet<CallRecord>(cluster);
                    if (!unique.Any(existing => members.IsSubsetOf(existing))) {
                        unique.RemoveAll(existing => members.IsSupersetOf(existing));
                        unique.Add(cluster);
                    }
                }
                if (unique.Count <= 0) return new List<List<CallRecord>> { records };
                return unique;
            }

            // If no cluster had two numbers, the whole input is returned as one group instead of
            // an empty list.
            if (clusters.Count <= 0) return new List<List<CallRecord>> { records };
            return clusters;
        }

        /// <summary>
        /// Great-circle distance by the haversine formula on a sphere of radius 6,371,000 m, with
        /// inputs in degrees. Points closer than 1e-9 degrees on both axes return exactly 0. One
        /// degree of latitude apart gives about 111,195 m.
        /// </summary>
        public static double CalculateDistanceMeters(double lat1, double lon1, double lat2, double lon2) {
            if (Math.Abs(lat1 - lat2) < 1e-09 && Math.Abs(lon1 - lon2) < 1e-09) return 0d;

            double dLat = (lat2 - lat1) * Math.PI / 180d;
            double dLon = (lon2 - lon1) * Math.PI / 180d;
            double rLat1 = lat1 * Math.PI / 180d;
            double rLat2 = lat2 * Math.PI / 180d;
            double h = Math.Sin(dLat / 2d) * Math.Sin(dLat / 2d) +
                       Math.Cos(rLat1) * Math.Cos(rLat2) * Math.Sin(dLon / 2d) * Math.Sin(dLon / 2d);
            double c = 2d * Math.Atan2(Math.Sqrt(h), Math.Sqrt(1d - h));
            return 6371000d * c;
        }

        /// <summary>
        /// Orders the two values by ordinal comparison before joining them, so (x, y) and (y, x)
        /// give the same key.
        /// </summary>
        private static string BuildPairKey(string first, string second) {
            if (string.CompareOrdinal(first, second) >= 0) {
                return second + StringTable.CachedString568() + first;
            }
            return first + StringTable.CachedString568() + second;
        }

        /// <summary>
        /// Returns (base number, city, district), or all nulls for empty or invalid input. If the
        /// parsed number is invalid, the valid part of the raw text is used. A city or district
        /// that looks like a coordinate is dropped. If the parser throws, only the extracted base
        /// number is returned, with null city and district.
        /// </summary>
        public static (string?, string?, string?) ParseRawBaseNumber(string raw) {
            if (string.IsNullOrEmpty(raw)) return (null, null, null);
            if (BaseStationFilterHelper.IsInvalidBaseStation(raw)) return (null, null, null);

            try {
                var parsed = BaseStationParser.ParseBaseStationInfo(raw);
                string? baseNumber = parsed.Item1;
                if (BaseStationFilterHelper.IsInvalidBaseStation(baseNumber)) {
                    baseNumber = BaseStationFilterHelper.ExtractValidBaseNumber(raw);
                }
                string? city = parsed.Item2;
                string? district = parsed.Item3;
                if (BaseStationParser.IsCoordinateLike(city)) city = null;
                if (BaseStationParser.IsCoordinateLike(district)) district = null;
                // An empty base number is turned into null so callers only need to test for null.
                return (string.IsNullOrEmpty(baseNumber) ? null : baseNumber, city, district);
            } catch {
                string fallback = BaseStationFilterHelper.ExtractValidBaseNumber(raw);
                return (string.IsNullOrEmpty(fallback) ? null : fallback, null, null);
            }
        }

        /// <summary>
        /// Lists up to 12 dates in full. Longer lists show the first 5 and the last 3 with the
        /// hidden and total counts between and after them. Example: 20 dates give 5 shown, 12
        /// hidden, 3 shown, total 20.
        /// </summary>
        private static string FormatDateSummary(IReadOnlyList<DateTime> dates) {
            if (dates == null || dates.Count == 0) return StringTable.CachedString674();
            if (dates.Count <= 12) {
                return string.Join(StringTable.CachedString723(), dates.Select(d => d.ToString("dd.MM.yyyy HH:mm")));
            }

            var head = dates.Take(5).Select(d => d.ToString("dd.MM.yyyy HH:mm"));
            var tail = dates.TakeLast(3).Select(d => d.ToString("dd.MM.yyyy HH:mm"));
            int hiddenCount = dates.Count - 8;
            return $"{string.Join(StringTable.CachedString723(), head)}{StringTable.ofm()}{hiddenCount}{StringTable.ofn()}{string.Join(StringTable.CachedString723(), tail)}{StringTable.ofo()}{dates.Count}{StringTable.ofp()}";
        }

        private static bool IsInvalidBaseNumber(string baseNumber) {
            return BaseStationFilterHelper.IsInvalidBaseStation(baseNumber);
        }

        private static List<string> GetNumberVariations(string phoneNumber) {
            return PhoneNumberHelper.GetPhoneNumberVariations(phoneNumber);
        }

        /// <summary>
        /// Merges raw results that overlap in time and location into single results. Null returns
        /// an empty list, and a list of zero or one result is returned as it is, without
        /// rebuilding. After any merge the scan restarts from the first group, so merges can chain
        /// until no pair matches. The groups stay ordered by MinDate, because a merged group keeps
        /// the earlier MinDate.
        /// </summary>
        public static List<CoLocationResult> ConsolidateMultiSubscriberCoLocations(
            List<CoLocationResult> rawResults,
            int timeWindowMinutes,
            int distanceToleranceMeters,
            Dictionary<string, string>? numberToNameMap = null) {
            if (rawResults == null || rawResults.Count <= 1) {
                return rawResults ?? new List<CoLocationResult>();
            }

            var groups = rawResults
                .Select(r => new CoLocationAccumulator(r))
                .OrderBy(g => g.MinDate)
                .ToList();
            // A non-positive timeWindowMinutes turns off every time limit: the limit becomes
            // DateTime.MaxValue and candidates are never cut off early.
            var window = timeWindowMinutes > 0 ? TimeSpan.FromMinutes(timeWindowMinutes) : TimeSpan.Zero;

            bool merged = true;
            while (merged) {
                merged = false;
                for (int i = 0; i < groups.Count; i++) {
                    var current = groups[i];
                    var limit = timeWindowMinutes > 0 ? current.MaxDate.Add(window) : DateTime.MaxValue;
                    for (int k = i + 1; k < groups.Count; k++) {
                        var candidate = groups[k];
                        // Groups are sorted by MinDate, so once one candidate starts after
                        // current's MaxDate + window, all the later ones do too.
                        if (timeWindowMinutes > 0 && candidate.MinDate > limit) break;
                        if (AreGroupsMatching(current, candidate, timeWindowMinutes, window, distanceToleranceMeters)) {
                            current.MergeFrom(candidate);
                            groups.RemoveAt(k);
                            merged = true;
                            break;
                        }
                    }
                    if (merged) break;
                }
            }

            var results = new List<CoLocationResult>(groups.Count);
            foreach (var group in groups) {
                results.Add(group.BuildResult(timeWindowMinutes, numberToNameMap));
            }
            return results;
        }

        /// <summary>
        /// Decides whether two groups can merge. The time test runs first, then one location test
        /// is chosen by which data both groups have.
        /// </summary>
        private static bool AreGroupsMatching(CoLocationAccumulator first, CoLocationAccumulator second, int timeWindowMinutes, TimeSpan window, int distanceToleranceMeters) {
            if (timeWindowMinutes > 0) {
                // 1440 minutes is one day. Shorter windows need the combined span of both groups
                // to fit inside the window. Longer windows only need both groups to start on the
                // same calendar day. Example with a 30-minute window: 10:00–10:10 and 10:25–10:35
                // span 35 minutes, so they do not match.
                if (timeWindowMinutes < 1440) {
                    var minDate = first.MinDate < second.MinDate ? first.MinDate : second.MinDate;
                    var maxDate = first.MaxDate > second.MaxDate ? first.MaxDate : second.MaxDate;
                    if ((maxDate - minDate).TotalMinutes > timeWindowMinutes) return false;
                } else if (first.MinDate.Date != second.MinDate.Date) {
                    return false;
                }
                // The two ranges must overlap once each is widened by window.
                if (!(first.MinDate <= second.MaxDate.Add(window) && second.MinDate <= first.MaxDate.Add(window))) {
                    return false;
                }
            }

            // With no tolerance, both groups must be strictly on one base. Shared base identifiers
            // are tried first, then the first coordinates of each group (within 10 m), then the
            // raw base strings, compared case-insensitively after CleanCoordinateZeros.
            if (distanceToleranceMeters <= 0) {
                if (!first.IsStrictlySameBase || !second.IsStrictlySameBase) return false;
                if (first.BaseIdentifiers.Count > 0 && second.BaseIdentifiers.Count > 0) {
                    if (!first.BaseIdentifiers.Overlaps(second.BaseIdentifiers)) return false;
                } else if (first.DistinctCoordinates.Count > 0 && second.DistinctCoordinates.Count > 0) {
                    if (CalculateDistanceMeters(first.DistinctCoordinates[0].Item1, first.DistinctCoordinates[0].Item2,
                            second.DistinctCoordinates[0].Item1, second.DistinctCoordinates[0].Item2) > 10d) {
                        return false;
                    }
                } else {
                    var firstBases = first.RawBases.Select(CoLocationResult.CleanCoordinateZeros).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var secondBases = second.RawBases.Select(CoLocationResult.CleanCoordinateZeros).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    if (!firstBases.Overlaps(secondBases)) return false;
                }
            } else if (first.DistinctCoordinates.Count > 0 && second.DistinctCoordinates.Count > 0) {
                // With a tolerance, every pair of coordinates across the two groups must be within
                // it, not just one pair.
                foreach (var a in first.DistinctCoordinates) {
                    foreach (var b in second.DistinctCoordinates) {
                        if (CalculateDistanceMeters(a.Item1, a.Item2, b.Item1, b.Item2) > distanceToleranceMeters) return false;
                    }
                }
            } else if (first.BaseIdentifiers.Count > 0 && second.BaseIdentifiers.Count > 0) {
                if (!first.BaseIdentifiers.Overlaps(second.BaseIdentifiers)) return false;
            } else {
                var firstBases = first.RawBases.Select(CoLocationResult.CleanCoordinateZeros).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var secondBases = second.RawBases.Select(CoLocationResult.CleanCoordinateZeros).ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (!firstBases.Overlaps(secondBases)) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the parsed or extracted base number, trimmed and upper-cased so identifiers
        /// compare without regard to case, or an empty string when neither gives a value.
        /// </summary>
        public static string ExtractBaseIdentifier(string baseNumber) {
            if (string.IsNullOrWhiteSpace(baseNumber)) return string.Empty;

            string? parsed = ParseRawBaseNumber(baseNumber).Item1;
            if (!string.IsNullOrEmpty(parsed)) return parsed.Trim().ToUpperInvariant();

            string valid = BaseStationFilterHelper.ExtractValidBaseNumber(baseNumber);
            if (!string.IsNullOrEmpty(valid)) return valid.Trim().ToUpperInvariant();

            return string.Empty;
        }

        private sealed partial record CallRecord(
            string PhoneNumber,
            DateTime ParsedDate,
            string? BaseNo,
            string? BaseCity,
            string? BaseDistrict,
            string? BaseNumber,
            double? Latitude,
            double? Longitude,
            string? BaseMahalleText = null);
    }
}
