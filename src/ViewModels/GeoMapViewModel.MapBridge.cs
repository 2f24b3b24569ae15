/*
 * Narrows the loaded base stations by city, district and mahalle, keeps the counters, dropdowns
 * and status text in step, and turns a chosen set of bases, their activities and all trajectory
 * points into one JSON document for the map panel. The map panel calls in through
 * OnLocationFilterChangedFromMap, OnBaseClickedFromMap and OnMarkerClickedFromMap. This code calls
 * out through the RequestSyncMapLocationFilter, RequestRenderMapJson and RequestClearMap
 * delegates. The string "ALL" stands for "no filter" in both directions. The flags
 * _suppressLocationFilterSync and _suppressMapFocus are raised only around property assignments
 * made here, and finally blocks reset them even if a setter throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services.Excel;

namespace GartaTro.UI.ViewModels
{
    public partial class GeoMapViewModel : ObservableObject
    {
        /// <summary>
        /// Builds the mahalle dropdown for the chosen city and district, counting bases rather than
        /// activities. A base whose own location is in "A" and whose activities fall in "A" and "B"
        /// adds one to "A" and one to "B". Because one base can touch several mahalles, the
        /// per-mahalle counts may add up to more than the total.
        /// </summary>
        private void RebuildMahalleOptions(string? selectedCity, string? selectedDistrict)
        {
            // Keys ignore case, so "Merkez" and "MERKEZ" share one entry, and the first spelling
            // seen becomes the label.
            var baseMahalleCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int totalForCity = 0;

            foreach (var b in _allBases)
            {
                // The mahalle argument is null so the current mahalle choice never narrows the
                // list it is chosen from.
                if (b.MatchesLocation(selectedCity, selectedDistrict, null))
                {
                    totalForCity++;
                    // This set is fresh for each base, so a base counts once per mahalle even when
                    // its own, primary, partner and activity locations repeat the same name.
                    var baseMahalles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // An unpaired base adds its own location. The primary location below is added
                    // for both kinds, and each null primary field falls back to the base's own
                    // value.
                    if (!b.IsPairedMatch)
                    {
                        CollectMahalleOption(b.City, b.District, b.Mahalle, selectedCity, selectedDistrict, baseMahalles);
                    }
                    CollectMahalleOption(b.PrimaryCity ?? b.City, b.PrimaryDistrict ?? b.District, b.PrimaryMahalle ?? b.Mahalle, selectedCity, selectedDistrict, baseMahalles);
                    if (b.IsPairedMatch)
                    {
                        // A paired base also adds its partner side, again falling back field by
                        // field to the base's own location.
                        CollectMahalleOption(b.PartnerCity ?? b.City, b.PartnerDistrict ?? b.District, b.PartnerMahalle ?? b.Mahalle, selectedCity, selectedDistrict, baseMahalles);
                    }
                    // Activities can carry their own location, so a base may list mahalles its own
                    // fields do not name.
                    foreach (var act in b.Activities)
                    {
                        CollectMahalleOption(act.City, act.District, act.Mahalle, selectedCity, selectedDistrict, baseMahalles);
                    }
                    // Increment base count for each unique matching Mahalle found in this base
                    foreach (var m in baseMahalles)
                    {
                        baseMahalleCounts[m] = baseMahalleCounts.TryGetValue(m, out var c) ? c + 1 : 1;
                    }
                }
            }

            // The first entry has a null value, which means "all mahalles". Its count is the
            // number of bases matching city and district, not the sum of the entries below it.
            var items = new List<LocationFilterOption>
            {
                new LocationFilterOption($"Tüm Mahalleler ({totalForCity})", null, totalForCity)
            };

            // Sorting uses the current UI culture, so letter order follows local rules, while
            // grouping above used ordinal comparison.
            foreach (var kvp in baseMahalleCounts.OrderBy(k => k.Key, StringComparer.CurrentCultureIgnoreCase))
            {
                items.Add(new LocationFilterOption($"{kvp.Key} ({kvp.Value})", kvp.Key, kvp.Value));
            }

            // The collection is replaced as a whole, so anything bound to AvailableMahalles gets a
            // new instance.
            AvailableMahalles = new ObservableCollection<LocationFilterOption>(items);
        }

        /// <summary>
        /// Adds a trimmed mahalle only when its city and district equal the selected ones after
        /// trimming, ignoring case. A blank selection puts no limit on that level. A null city or
        /// district is rejected whenever a value is selected, because string.Equals(null, "X") is
        /// false.
        /// </summary>
        private static void CollectMahalleOption(string? city, string? district, string? mahalle, string? selectedCity, string? selectedDistrict, HashSet<string> baseMahalles)
        {
            if (string.IsNullOrWhiteSpace(mahalle))
                return;

            if (!string.IsNullOrWhiteSpace(selectedCity) &&
                !string.Equals(city?.Trim(), selectedCity.Trim(), StringComparison.OrdinalIgnoreCase))
                return;

            if (!string.IsNullOrWhiteSpace(selectedDistrict) &&
                !string.Equals(district?.Trim(), selectedDistrict.Trim(), StringComparison.OrdinalIgnoreCase))
                return;

            baseMahalles.Add(mahalle.Trim());
        }

        /// <summary>
        /// Applies the three selected options to _allBases, refreshes Results and every count,
        /// keeps SelectedResult inside the filtered set, and, when notifyMap is true, pushes the
        /// filter and a status line to the map.
        /// </summary>
        private void ApplyLocationFilter(bool notifyMap)
        {
            string? cityVal = SelectedCityOption?.Value;
            string? distVal = SelectedDistrictOption?.Value;
            string? mahVal = SelectedMahalleOption?.Value;

            List<GeoBaseStationItem> filtered;
            // With no filter at all, the same _allBases list is used directly and is not copied.
            if (string.IsNullOrWhiteSpace(cityVal) && string.IsNullOrWhiteSpace(distVal) && string.IsNullOrWhiteSpace(mahVal))
            {
                filtered = _allBases;
            }
            else
            {
                filtered = _allBases.Where(b => b.MatchesLocation(cityVal, distVal, mahVal)).ToList();
            }

            Results.ReplaceAll(filtered);

            // Calculate total activities & co-locations
            TotalBasesCount = filtered.Count;
            // Activities are filtered again on their own location. City and district must match
            // exactly after trimming, but mahalle is a substring match. A filter of "Yeni"
            // therefore counts an activity in "Yenimahalle". A base kept only through its partner
            // location can add zero activities.
            TotalActivitiesCount = filtered.Sum(b => b.Activities.Count(a =>
                (string.IsNullOrWhiteSpace(cityVal) || string.Equals(a.City?.Trim(), cityVal.Trim(), StringComparison.OrdinalIgnoreCase)) &&
                (string.IsNullOrWhiteSpace(distVal) || string.Equals(a.District?.Trim(), distVal.Trim(), StringComparison.OrdinalIgnoreCase)) &&
                (string.IsNullOrWhiteSpace(mahVal) || (a.Mahalle != null && a.Mahalle.Contains(mahVal.Trim(), StringComparison.OrdinalIgnoreCase)))));

            // Exact co-locations are unpaired bases, and proximity co-locations are paired ones,
            // so the two counts below always add up to CoLocationBasesCount.
            CoLocationBasesCount = filtered.Count(b => b.IsCoLocation);

            // Exact vs Proximity breakdown
            ExactCoLocationCount = filtered.Count(b => b.IsCoLocation && !b.IsPairedMatch);
            ProximityCoLocationCount = filtered.Count(b => b.IsCoLocation && b.IsPairedMatch);

            // The breakdown appears only in co-location mode with a non-empty result. For example,
            // 3 exact and 2 proximity give "3 Aynı Baz • 2 Yakın Konum", while 3 exact and 0
            // proximity drop the second part.
            if (OnlyCoLocations && filtered.Count > 0)
            {
                CoLocationBreakdownText = ProximityCoLocationCount > 0
                    ? $"{ExactCoLocationCount} Aynı Baz • {ProximityCoLocationCount} Yakın Konum"
                    : $"{ExactCoLocationCount} Aynı Baz";
            }
            else
            {
                CoLocationBreakdownText = string.Empty;
            }

            // Maintain selection safely
            if (SelectedResult == null || !filtered.Contains(SelectedResult))
            {
                // When the old selection has been filtered out, selection moves to the first
                // remaining base, or to null when the list is empty. _suppressMapFocus is held
                // only while that assignment runs.
                _suppressMapFocus = true;
                try
                {
                    SelectedResult = filtered.FirstOrDefault();
                }
                finally
                {
                    _suppressMapFocus = false;
                }
            }

            // OnLocationFilterChangedFromMap passes false here, so a filter that came from the map
            // is not sent back to it.
            if (notifyMap)
            {
                // Notify Map Panel of the selected filters
                RequestSyncMapLocationFilter?.Invoke(cityVal ?? "ALL", distVal ?? "ALL", mahVal ?? "ALL");

                // Format Summary Status
                string locationDesc = BaseStationParser.FormatCityDistrictMahalle(cityVal, distVal, mahVal);
                // A "-" from the formatter is replaced with the "all regions" label.
                if (locationDesc == "-") locationDesc = "Tüm Bölgeler";
                MapStatusMessage = $"Bölge Filtresi ({locationDesc}): {TotalBasesCount} baz noktası ({TotalActivitiesCount} sinyal) gösteriliyor.";
            }
        }

        /// <summary>
        /// Called from MapPanel when the location filters change on the map
        /// </summary>
        public void OnLocationFilterChangedFromMap(string? city, string? district, string? mahalle = null)
        {
            // A blank value or "ALL" in any casing becomes null, and null then matches the "all"
            // option whose Value is null.
            string? normCity = string.IsNullOrWhiteSpace(city) || string.Equals(city, "ALL", StringComparison.OrdinalIgnoreCase) ? null : city.Trim();
            string? normDist = string.IsNullOrWhiteSpace(district) || string.Equals(district, "ALL", StringComparison.OrdinalIgnoreCase) ? null : district.Trim();
            string? normMah  = string.IsNullOrWhiteSpace(mahalle)  || string.Equals(mahalle, "ALL", StringComparison.OrdinalIgnoreCase) ? null : mahalle.Trim();

            // The flag stays raised only while the three options are reassigned.
            _suppressLocationFilterSync = true;
            try
            {
                // A value with no matching option falls back to the first entry, so an unknown
                // city resets to whatever option heads AvailableCities.
                SelectedCityOption = AvailableCities.FirstOrDefault(o => string.Equals(o.Value, normCity, StringComparison.OrdinalIgnoreCase))
                                     ?? AvailableCities.FirstOrDefault();

                // The order matters: the district list depends on the chosen city, and the mahalle
                // list depends on both. Each rebuild must come before its own selection.
                RebuildDistrictOptions(SelectedCityOption?.Value);
                SelectedDistrictOption = AvailableDistricts.FirstOrDefault(o => string.Equals(o.Value, normDist, StringComparison.OrdinalIgnoreCase))
                                         ?? AvailableDistricts.FirstOrDefault();

                RebuildMahalleOptions(SelectedCityOption?.Value, SelectedDistrictOption?.Value);
                SelectedMahalleOption = AvailableMahalles.FirstOrDefault(o => string.Equals(o.Value, normMah, StringComparison.OrdinalIgnoreCase))
                                        ?? AvailableMahalles.FirstOrDefault();
            }
            finally
            {
                _suppressLocationFilterSync = false;
            }

            // IsLocationFilterActive is raised explicitly once all three options are final.
            OnPropertyChanged(nameof(IsLocationFilterActive));
            ApplyLocationFilter(notifyMap: false);

            // Update summary
            string locationDesc = BaseStationParser.FormatCityDistrictMahalle(normCity, normDist, normMah);
            if (locationDesc == "-") locationDesc = "Tüm Bölgeler";
            MapStatusMessage = $"Bölge Filtresi ({locationDesc}): {TotalBasesCount} baz noktası ({TotalActivitiesCount} sinyal) gösteriliyor.";
        }

        [RelayCommand]
        private void SendSelectedToMap()
        {
            // Only bases in the current filtered Results that are ticked and have coordinates are
            // sent. Ticked bases hidden by the location filter are left out.
            var selectedBases = Results.Where(b => b.IsSelectedForMap && b.HasCoordinates).ToList();
            if (selectedBases.Count == 0)
            {
                MessageBox.Show("Haritaya aktarılacak seçili ve koordinatlı bir baz istasyonu bulunamadı. Lütfen tablodaki kutucukları işaretleyiniz.", "Baz Seçilmedi", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            RenderBasesOnMap(selectedBases);
        }

        [RelayCommand]
        private void SendAllToMap()
        {
            // Uses every loaded base and ignores the location filter. Results is used only when
            // nothing is loaded.
            var allBasesList = _allBases.Count > 0 ? _allBases : Results.ToList();
            var geocoded = allBasesList.Where(b => b.HasCoordinates).ToList();
            
            // Mark geocoded bases as selected for the map
            foreach (var b in allBasesList)
            {
                // Each base's tick is overwritten, so bases without coordinates end up unticked.
                b.IsSelectedForMap = b.HasCoordinates;
            }

            // When no base has coordinates, nothing is rendered and no message is shown.
            if (geocoded.Count > 0)
            {
                RenderBasesOnMap(geocoded);
            }
        }

        [RelayCommand]
        private void ClearMap()
        {
            RequestClearMap?.Invoke();
            MapStatusMessage = "Harita temizlendi.";
        }

        /// <summary>
        /// Merges bases dropped onto the map with the bases already ticked, then redraws. Dropped
        /// bases without coordinates are ignored, and if none remain nothing happens.
        /// </summary>
        public void AddDroppedBasesToMap(IEnumerable<GeoBaseStationItem> droppedBases)
        {
            var geocodedDropped = droppedBases.Where(b => b.HasCoordinates).ToList();
            if (geocodedDropped.Count == 0) return;

            // Mark dropped ones as selected
            foreach (var b in geocodedDropped)
            {
                b.IsSelectedForMap = true;
            }

            // Collect ALL selected and geocoded bases from Results collection
            var combinedGeocoded = Results.Where(b => b.IsSelectedForMap && b.HasCoordinates).ToList();

            RenderBasesOnMap(combinedGeocoded);
        }

        /// <summary>
        /// Writes one JSON object with route mode, the active filter, a per-subscriber summary,
        /// each base with its proximity matches and activities, and every trajectory point, then
        /// hands the text to RequestRenderMapJson.
        /// </summary>
        private void RenderBasesOnMap(List<GeoBaseStationItem> bases)
        {
            var allActivities = bases.SelectMany(b => b.Activities).ToList();
            // Subscribers are grouped by phone number, ignoring case, across all activities of the
            // given bases.
            var distinctSubscribers = allActivities
                .GroupBy(a => a.PhoneNumber, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Route mode if requested or only one subscriber
            using var ms = new MemoryStream();
            using var writer = new Utf8JsonWriter(ms);

            writer.WriteStartObject();
            // Route mode is on when the user asked for it or exactly one subscriber is present.
            // With zero or two subscribers it follows IsRouteMode alone.
            writer.WriteBoolean("isRouteMode", IsRouteMode || distinctSubscribers.Count == 1);

            // The filter goes out with the same "ALL" sentinel used by ApplyLocationFilter.
            writer.WriteString("selectedCity", SelectedCityOption?.Value ?? "ALL");
            writer.WriteString("selectedDistrict", SelectedDistrictOption?.Value ?? "ALL");
            writer.WriteString("selectedMahalle", SelectedMahalleOption?.Value ?? "ALL");

            writer.WriteStartArray("subscribers");
            foreach (var grp in distinctSubscribers)
            {
                // Name and color come from the group's first activity, and activityCount is the
                // number of activities in the group.
                var firstAct = grp.First();
                writer.WriteStartObject();
                writer.WriteString("phoneNumber", grp.Key);
                writer.WriteString("subscriberName", firstAct.SubscriberName);
                writer.WriteString("color", firstAct.Color);
                writer.WriteNumber("activityCount", grp.Count());
                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            writer.WriteStartArray("bases");
            foreach (var b in bases)
            {
                writer.WriteStartObject();
                writer.WriteNumber("id", b.Id);
                writer.WriteString("baseKey", b.BaseKey);
                writer.WriteString("baseNumber", b.BaseNumber);
                writer.WriteString("baseName", b.BaseName);
                writer.WriteString("city", b.City);
                writer.WriteString("district", b.District);
                writer.WriteString("mahalle", b.Mahalle);
                writer.WriteString("primaryCity", b.PrimaryCity);
                writer.WriteString("primaryDistrict", b.PrimaryDistrict);
                writer.WriteString("primaryMahalle", b.PrimaryMahalle);
                writer.WriteString("partnerCity", b.PartnerCity);
                writer.WriteString("partnerDistrict", b.PartnerDistrict);
                writer.WriteString("partnerMahalle", b.PartnerMahalle);
                writer.WriteNumber("latitude", b.Latitude);
                writer.WriteNumber("longitude", b.Longitude);
                writer.WriteBoolean("hasCoordinates", b.HasCoordinates);
                writer.WriteBoolean("isPairedMatch", b.IsPairedMatch);
                writer.WriteString("primaryBaseKey", b.PrimaryBaseKey);
                writer.WriteString("primaryBaseName", b.PrimaryBaseName);
                writer.WriteString("primaryLocationSummary", b.PrimaryLocationSummary);
                writer.WriteString("partnerBaseKey", b.PartnerBaseKey);
                writer.WriteString("partnerBaseName", b.PartnerBaseName);
                writer.WriteString("partnerLocationSummary", b.PartnerLocationSummary);
                writer.WriteNumber("partnerLatitude", b.PartnerLatitude);
                writer.WriteNumber("partnerLongitude", b.PartnerLongitude);
                writer.WriteNumber("minTimeDiffMinutes", b.MinTimeDiffMinutes);
                writer.WriteBoolean("isCoLocation", b.IsCoLocation);
                writer.WriteString("coLocationDetail", b.CoLocationDetail);
                // A missing distance is written as JSON null, not omitted, so the key is always
                // present.
                if (b.DistanceMeters.HasValue)
                {
                    writer.WriteNumber("distanceMeters", b.DistanceMeters.Value);
                }
                else
                {
                    writer.WriteNull("distanceMeters");
                }

                writer.WriteStartArray("proximityMatches");
                foreach (var pm in b.ProximityMatches)
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("partnerBaseId", pm.PartnerBaseId);
                    writer.WriteString("partnerBaseKey", pm.PartnerBaseKey);
                    writer.WriteString("partnerBaseName", pm.PartnerBaseName);
                    writer.WriteString("partnerLocationSummary", pm.PartnerLocationSummary);
                    writer.WriteNumber("partnerLatitude", pm.PartnerLatitude);
                    writer.WriteNumber("partnerLongitude", pm.PartnerLongitude);
                    // Distance is rounded to whole meters. Math.Round defaults to banker's
                    // rounding, so 12.5 becomes 12 and 13.5 becomes 14.
                    writer.WriteNumber("distanceMeters", Math.Round(pm.DistanceMeters));
                    writer.WriteNumber("timeDiffMinutes", pm.TimeDiffMinutes);
                    writer.WriteString("mySubscriberName", pm.MySubscriberName);
                    writer.WriteString("mySubscriberColor", pm.MySubscriberColor);
                    writer.WriteString("myActivityDateStr", pm.MyActivityDateStr);
                    writer.WriteString("partnerSubscriberName", pm.PartnerSubscriberName);
                    writer.WriteString("partnerSubscriberColor", pm.PartnerSubscriberColor);
                    writer.WriteString("partnerActivityDateStr", pm.PartnerActivityDateStr);
                    writer.WriteString("matchSummary", pm.MatchSummary);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();

                writer.WriteNumber("totalActivitiesCount", b.TotalActivitiesCount);
                writer.WriteNumber("distinctSubscribersCount", b.DistinctSubscribersCount);
                writer.WriteString("subscribersSummary", b.SubscribersSummary);
                writer.WriteString("timeRangeDisplay", b.TimeRangeDisplay);
                writer.WriteString("locationSummary", b.LocationSummary);
                writer.WriteString("primaryColor", b.PrimaryColor);

                writer.WriteStartArray("subscriberColors");
                foreach (var col in b.SubscriberColors) writer.WriteStringValue(col);
                writer.WriteEndArray();

                writer.WriteStartArray("activities");
                foreach (var act in b.Activities)
                {
                    writer.WriteStartObject();
                    // The "o" round-trip form keeps a sortable full timestamp. The date, time and
                    // hour fields (0 to 23) are written alongside it so the map side need not
                    // parse dates.
                    writer.WriteString("activityDate", act.ActivityDate.ToString("o"));
                    writer.WriteString("activityDateStr", act.ActivityDateStr);
                    writer.WriteString("dateOnlyStr", act.ActivityDate.ToString("dd.MM.yyyy"));
                    writer.WriteString("timeOnlyStr", act.ActivityDate.ToString("HH:mm:ss"));
                    writer.WriteNumber("hour", act.ActivityDate.Hour);
                    writer.WriteString("subscriberName", act.SubscriberName);
                    writer.WriteString("phoneNumber", act.PhoneNumber);
                    writer.WriteString("communicationType", act.CommunicationType);
                    writer.WriteString("durationDisplay", act.DurationDisplay);
                    writer.WriteString("targetNumber", act.TargetNumber);
                    writer.WriteString("color", act.Color);
                    writer.WriteString("baseKey", act.BaseKey);
                    writer.WriteString("baseName", act.BaseName);
                    writer.WriteString("city", act.City);
                    writer.WriteString("district", act.District);
                    writer.WriteString("mahalle", act.Mahalle);
                    writer.WriteString("locationSummary", act.LocationSummary);
                    writer.WriteNumber("latitude", act.Latitude);
                    writer.WriteNumber("longitude", act.Longitude);
                    writer.WriteString("summaryLine", act.SummaryLine);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();

                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            // Trajectory points list
            writer.WriteStartArray("trajectories");
            // All loaded trajectory points are written, whichever bases were passed in.
            foreach (var p in _trajectories)
            {
                writer.WriteStartObject();
                writer.WriteNumber("id", p.Id);
                writer.WriteNumber("sequenceNumber", p.SequenceNumber);
                writer.WriteString("phoneNumber", p.PhoneNumber);
                writer.WriteString("subscriberName", p.SubscriberName);
                writer.WriteString("activityDate", p.ActivityDate.ToString("o"));
                writer.WriteString("activityDateStr", p.ActivityDateStr);
                writer.WriteString("dateOnlyStr", p.ActivityDate.ToString("dd.MM.yyyy"));
                writer.WriteString("timeOnlyStr", p.ActivityDate.ToString("HH:mm:ss"));
                writer.WriteNumber("hour", p.ActivityDate.Hour);
                writer.WriteString("communicationType", p.CommunicationType);
                writer.WriteString("durationDisplay", p.DurationDisplay);
                writer.WriteString("targetNumber", p.TargetNumber);
                // When there is no base name, the base number is used, and then "-".
                writer.WriteString("baseName", p.BaseName ?? p.BaseNumber ?? "-");
                writer.WriteString("city", p.City);
                writer.WriteString("district", p.District);
                writer.WriteString("mahalle", p.Mahalle);
                writer.WriteString("locationSummary", p.LocationSummary);
                writer.WriteNumber("latitude", p.Latitude);
                writer.WriteNumber("longitude", p.Longitude);
                writer.WriteBoolean("hasCoordinates", p.HasCoordinates);
                writer.WriteString("color", p.Color);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            writer.WriteEndObject();
            // Flush must run before reading the stream, or bytes still buffered in the writer
            // would be missing from the JSON.
            writer.Flush();

            string json = Encoding.UTF8.GetString(ms.ToArray());
            RequestRenderMapJson?.Invoke(json);

            // The counts come from Results and TotalActivitiesCount, which describe the filtered
            // list, not the set just drawn.
            MapStatusMessage = $"Haritada {Results.Count} baz noktası ({TotalActivitiesCount} işlem) gösteriliyor.";
        }

        /// <summary>
        /// Called from MapPanel when user clicks a base icon on the map.
        /// Sets SelectedResult to the clicked base.
        /// </summary>
        public void OnBaseClickedFromMap(int baseId)
        {
            // Only bases in the current filtered Results are found. An id outside that view is
            // ignored, and the selection stays as it was.
            var baseItem = Results.FirstOrDefault(b => b.Id == baseId);
            if (baseItem != null)
            {
                _suppressMapFocus = true;
                try
                {
                    SelectedResult = baseItem;
                }
                finally
                {
                    _suppressMapFocus = false;
                }
            }
        }

        /// <summary>
        /// Called from MapPanel when user clicks a marker on the map.
        /// </summary>
        public void OnMarkerClickedFromMap(int markerId)
        {
            // Marker ids are handled as base ids.
            OnBaseClickedFromMap(markerId);
        }
    }
}
