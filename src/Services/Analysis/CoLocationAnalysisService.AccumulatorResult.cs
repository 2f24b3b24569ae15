/*
 * Turns one accumulator's collected participants, date range, distance and raw base texts into a
 * single CoLocationResult of display strings. BuildResult reads the accumulator's state
 * (ParticipantsByPhone, RawBases, MinDate, MaxDate, MaxDistance, IsStrictlySameBase). It sorts
 * participants and optionally renames them from a name map. It then builds the match type, time
 * window, match list and base summary, and fills city, district and mahalle from participants or
 * infers them from that summary. ExpandBaseNumbers feeds the base summary by splitting each raw
 * base text on '↔' and cleaning every piece.
 */
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;

using GartaTro.UI.Services.Excel;

using System;
using System.Collections.Generic;
using System.Linq;

namespace GartaTro.UI.Services.Analysis;

/// <summary>
/// Service class for business operations.
/// </summary>
public partial class CoLocationAnalysisService : ICoLocationAnalysisService
{
    #region -- 4. Class Extensions & Local Helpers --

    #region Class Extensions & Local Helpers
    private sealed partial class CoLocationAccumulator
    {
        public CoLocationResult BuildResult(int bucketMinutes, Dictionary<string, string>? nameMap)
        {
            // Ordering by name, then number, fixes the order used in the match string, the
            // fallback location lookup and the returned Participants list.
            var participants = ParticipantsByPhone.Values.OrderBy(p => p.Name).ThenBy(p => p.Number).ToList();

            // When the joined match text exceeds this length it is cut to 19,900 characters and a
            // marker is appended.
            int maxCaptionLength = 20000;
            // Dinamik Eşleşme Türü (UI Kutularının En Üstü):
            string typeMatch;
            string timeWindow;
            string matches;
            string baseNumber;

            if (nameMap != null)
            {
                for (int index = 0; index < participants.Count; index++)
                {
                    var participant = participants[index];
                    // A mapped name replaces the current one only if it is non-blank and the
                    // current name is the number itself, starts with "+", or is blank, so real
                    // names are kept. Only the new list element is replaced; the dictionary values
                    // are untouched.
                    if (nameMap.TryGetValue(participant.Number, out var mappedName) && !string.IsNullOrWhiteSpace(mappedName))
                    {
                        if (participant.Name == participant.Number || participant.Name.StartsWith("+") || string.IsNullOrWhiteSpace(participant.Name))
                        {
                            participants[index] = new CoLocationParticipant(
                                mappedName,
                                participant.Number,
                                participant.FullDate,
                                participant.RawDates,
                                participant.BaseNumber,
                                participant.Latitude,
                                participant.Longitude,
                                participant.City,
                                participant.District,
                                participant.Mahalle
                            );
                        }
                    }
                }
            }

            int dynamicCount = participants.Count;

            // The <3 and <4 branches produce the same text, so the participant count is appended
            // only from four participants upward; for example, five participants end with "(5
            // Kişi)".
            if (IsStrictlySameBase || MaxDistance <= 0)
            {
                typeMatch = dynamicCount < 3 ? "Aynı Baz + Aynı " + ModelConstants.CLOCK : dynamicCount < 4 ? "Aynı Baz + Aynı " + ModelConstants.CLOCK : $"Aynı Baz + Aynı {ModelConstants.CLOCK} ({dynamicCount} Kişi)";
            }
            else
            {
                typeMatch = dynamicCount < 3 ? "Aynı " + ModelConstants.CLOCK + " + Aynı " + ModelConstants.GEO_TARGET + " Mesafe" : dynamicCount < 4 ? "Aynı " + ModelConstants.CLOCK + " + Aynı " + ModelConstants.GEO_TARGET + " Mesafe" : $"Aynı {ModelConstants.CLOCK} + Geo {ModelConstants.GEO_TARGET}Mesafe ({dynamicCount} Kişi)";
            }

            // Zero or negative buckets mean exact-minute matches. A bucket of 1440 minutes or more
            // (a whole day) shows dates only. Any other size shows times; for example, 10:00:00
            // and 10:04:30 give "10:00:00 ↔ 10:04:30", and a range across days also shows only
            // times.
            if (bucketMinutes <= 0)
            {
                timeWindow = "Tamamı Aynı Anda (Aynı Dakika)";
            }
            else if (bucketMinutes >= 1440)
            {
                timeWindow = MinDate.Date == MaxDate.Date ? MinDate.ToString("dd.MM.yyyy") : $"{MinDate:dd.MM.yyyy} ↔ {MaxDate:dd.MM.yyyy}";
            }
            else
            {
                if (MinDate == MaxDate)
                {
                    timeWindow = MinDate.ToString("HH:mm:ss");
                }
                else if (MinDate.Date == MaxDate.Date)
                {
                    timeWindow = $"{MinDate:HH:mm:ss} ↔ {MaxDate:HH:mm:ss}";
                }
                else
                {
                    timeWindow = $"{MinDate:HH:mm:ss} ↔ {MaxDate:HH:mm:ss}";
                }
            }

            // Only exact-minute matches include each participant's FullDate, since times differ
            // per person in bucketed matches.
            if (bucketMinutes <= 0)
            {
                matches = string.Join(" ↔ ", participants.Select(p => $"{p.Name} ({p.Number}) ({p.FullDate})"));
            }
            else
            {
                matches = string.Join(" ↔ ", participants.Select(p => p.Name + " (" + p.Number + ")"));
            }

            if (matches.Length > maxCaptionLength)
            {
                matches = matches[..(maxCaptionLength - 100)] + "... (Hafıza Taşmasın Diye Kırpıldı)";
            }

            // A raw base text may hold several '↔'-joined entries; they are expanded, blanks are
            // dropped, and case-insensitive duplicates are removed, keeping first-seen order.
            var validBases = RawBases.SelectMany(ExpandBaseNumbers).Where(b => !string.IsNullOrWhiteSpace(b)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // The suffix is used only when the distance exceeds half a metre, rounded to whole
            // metres; a single base never gets it.
            string distanceSuffix = MaxDistance > 0.5 ? $" ({Math.Round(MaxDistance):F0} Metre Mesafe)" : string.Empty;
            if (validBases.Count == 1)
            {
                baseNumber = validBases[0];
            }
            else if (validBases.Count > 8)
            {
                var visibleBases = validBases.Take(6);
                baseNumber = $"{string.Join(", ", visibleBases)} (+{validBases.Count - 6} Farklı Baz){distanceSuffix}";
            }
            else if (validBases.Count > 1)
            {
                baseNumber = string.Join(", ", validBases) + distanceSuffix;
            }
            else
            {
                baseNumber = string.Empty;
            }

            // Each field takes the first non-empty value in sorted order independently, so city,
            // district and mahalle may come from different participants.
            var fallbackCity = participants.FirstOrDefault(p => !string.IsNullOrEmpty(p.City))?.City;
            var fallbackDistrict = participants.FirstOrDefault(p => !string.IsNullOrEmpty(p.District))?.District;
            var fallbackMahalle = participants.FirstOrDefault(p => !string.IsNullOrEmpty(p.Mahalle))?.Mahalle;

            if (string.IsNullOrEmpty(fallbackCity) || string.IsNullOrEmpty(fallbackDistrict) || string.IsNullOrEmpty(fallbackMahalle))
            {
                // The parser is given whatever is already known plus the base summary; ??= then
                // fills only the missing fields, leaving found values unchanged.
                var (inferredCity, inferredDistrict, inferredMahalle) = BaseStationParser.ExtractLocationHierarchy(
                    fallbackCity,
                    fallbackDistrict,
                    null,
                    baseNumber);
                fallbackCity ??= inferredCity;
                fallbackDistrict ??= inferredDistrict;
                fallbackMahalle ??= inferredMahalle;
            }

            return new CoLocationResult
            {
                TimeWindow = timeWindow,
                MatchType = typeMatch,
                DistanceMeters = Math.Round(MaxDistance, 1),
                Matches = matches,
                BaseNumber = baseNumber,
                City = fallbackCity,
                District = fallbackDistrict,
                Mahalle = fallbackMahalle,
                Participants = participants
            };
        }

        private static IEnumerable<string> ExpandBaseNumbers(string sourceText)
        {
            // Null or blank input yields no items rather than an empty string.
            if (string.IsNullOrWhiteSpace(sourceText))
            {
                yield break;
            }

            foreach (var part in sourceText.Split('↔', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // The trailing distance suffix is stripped before zero-cleaning, and pieces left
                // blank are skipped.
                string cleaned = CoLocationResult.CleanCoordinateZeros(CoLocationResult.StripTrailingDistanceSuffix(part));
                if (!string.IsNullOrWhiteSpace(cleaned))
                {
                    yield return cleaned;
                }
            }
        }
    }
    #endregion

    #endregion
}
