/*
 * Sets up the geo map view model from co-location data or from a fresh analysis, and loads the
 * project, date and subscriber lists that both rely on. InitializeFromCoLocationAsync fixes the
 * project first, then loads dates and subscribers for that project, applies the caller's filters
 * and selections, and finally either loads precomputed results or runs AnalyzeAsync. Both paths
 * refill _allBases and _trajectories, tick bases that have coordinates for the map, rebuild the
 * city and district options, apply the location filter, and then write status text, send pins and
 * select the first result. The flags _suppressProjectChange, _suppressMapFocus and
 * _suppressLocationFilterSync are raised only around property assignments so that their change
 * handling stays quiet while this code sets values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services;
using GartaTro.UI.Services.Analysis;
using GartaTro.UI.Services.ContactAnalysis;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace GartaTro.UI.ViewModels
{
    public partial class GeoMapViewModel : ObservableObject
    {
        // ─── ANALİZDEN HARİTA EKRANINA OTOMATİK AKTARIM SERVİSİ ───────────────
        /// <summary>
        /// CoLocationWindow sorguyu yaptıktan sonra çalışıp GeoMapViewModel
        /// nesnesini filtreli verilerle başlatmak için çağırır.
        /// </summary>
        public async Task InitializeFromCoLocationAsync(
            string projectName,
            DateTime startDate,
            DateTime endDate,
            int toleranceMinutes,
            int distanceMeters,
            HashSet<string> selectedPhoneNumbers,
            string manualNumbersInput,
            IEnumerable<CoLocationResult>? precomputedResults = null,
            string? startTimeText = null,
            string? endTimeText = null)
        {
            _isInitialized = true;
            // The flag stays raised while CurrentProjectName is set here and inside
            // LoadProjectsAsync, and the finally block lowers it even if project loading throws.
            _suppressProjectChange = true;
            try
            {
                // An empty name or the "Tüm Projeler" entry is not treated as a real project, so
                // the active project from ResolveActiveProjectName is used instead.
                string targetProj = (!string.IsNullOrEmpty(projectName) && projectName != "Tüm Projeler")
                    ? projectName
                    : ResolveActiveProjectName();
                CurrentProjectName = targetProj;

                // LoadProjectsAsync picks its own project when CurrentProjectName is empty or "Tüm
                // Projeler", so the target is assigned again afterwards to make sure it wins.
                await LoadProjectsAsync();

                // LoadProjectsAsync bitince CurrentProjectName'i katı şekilde hedef projeye kilitle!
                if (!string.IsNullOrEmpty(targetProj))
                {
                    CurrentProjectName = targetProj;
                }
            }
            finally
            {
                _suppressProjectChange = false;
            }

            // Dates and subscribers are loaded only after the project is fixed, because both read
            // CurrentProjectName.
            await LoadProjectDatesAsync();
            await LoadSubscribersAsync();

            // LoadProjectDatesAsync has just set StartDate and EndDate to the full project range,
            // so the caller's dates must be assigned after it or they would be overwritten.
            StartDate       = startDate;
            EndDate         = endDate;

            // A blank time text keeps the value that is already there.
            if (!string.IsNullOrWhiteSpace(startTimeText))
                StartTimeText = startTimeText;
            if (!string.IsNullOrWhiteSpace(endTimeText))
                EndTimeText   = endTimeText;

            // Lokasyon beraberlik tespiti bazlı aktarımı her zaman Baz Noktası modunda başlat (Güzergah moduna düşme)
            IsRouteMode     = false;
            OnlyCoLocations = true;

            // İletişim tipi: Tümü
            SelectedCommunicationType = CommunicationTypes[0];

            // Zaman/mesafe tolerans
            var tol = ToleranceOptions.FirstOrDefault(t => t.Minutes == toleranceMinutes);
            // When no option matches the given minutes or meters, the current selection stays as
            // it is.
            if (tol != null) SelectedTolerance = tol;
            var dist = DistanceToleranceOptions.FirstOrDefault(d => d.Meters == distanceMeters);
            if (dist != null) SelectedDistanceTolerance = dist;

            // Abone seçimlerini haritaya işle
            if (selectedPhoneNumbers.Count > 0)
            {
                // The selected numbers are normalized once, and any number that normalizes to an
                // empty string is dropped, so a subscriber can match even when its number is
                // written differently.
                var normSelectList = selectedPhoneNumbers
                    .Select(p => SubscriberLookupService.NormalizePhoneNumber(p))
                    .Where(p => !string.IsNullOrEmpty(p))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Selection is applied only when the caller passed numbers. In that case every
                // subscriber is set explicitly, so one that was selected before but is not in the
                // set becomes unselected. The colour comes from the subscriber's index in
                // _allSubscribers, wrapped by the palette length: if the palette had 8 entries,
                // the subscriber at index 10 would get entry 2.
                for (int i = 0; i < _allSubscribers.Count; i++)
                {
                    var s = _allSubscribers[i];
                    var normS = SubscriberLookupService.NormalizePhoneNumber(s.PhoneNumber);
                    // A subscriber matches either on its raw number or on its normalized form, and
                    // the normalized form counts only when it is not empty.
                    s.IsSelected = selectedPhoneNumbers.Contains(s.PhoneNumber) || (!string.IsNullOrEmpty(normS) && normSelectList.Contains(normS));
                    if (s.IsSelected)
                    {
                        s.Color = GeoTrajectoryService.SubscriberPalette[i % GeoTrajectoryService.SubscriberPalette.Length];
                    }
                }
            }

            // A null manual input is stored as an empty string, so the later whitespace checks
            // work.
            TargetNumbersInput = manualNumbersInput ?? string.Empty;

            // Eğer önceden hesaplanmış CoLocation sonuçları varsa, onları kullanarak haritayı başlat
            if (precomputedResults != null && precomputedResults.Any())
            {
                // When results are precomputed, the database analysis is skipped completely and
                // the method returns here.
                LoadPrecomputedCoLocationResults(precomputedResults);
                return;
            }

            // Analiz ve haritalama işlemini başlat
            if (_allSubscribers.Any(s => s.IsSelected) || !string.IsNullOrWhiteSpace(TargetNumbersInput))
            {
                // AnalyzeAsync runs only when there is something to analyze; with nothing selected
                // it would show a warning box.
                await AnalyzeAsync();
            }
        }

        /// <summary>
        /// Builds the map state synchronously from co-location results that were already computed,
        /// using the current subscriber colours, and follows the same post-processing steps as
        /// AnalyzeAsync.
        /// </summary>
        private void LoadPrecomputedCoLocationResults(IEnumerable<CoLocationResult> precomputedResults)
        {
            try
            {
                // Results and trajectories are cleared before conversion, so a failed conversion
                // leaves an empty list rather than stale data. IsLoading is reset in finally.
                IsLoading = true;
                Results.Clear();
                _trajectories.Clear();
                NoResultsFound = false;

                // Phone numbers that are duplicates ignoring case are grouped into one entry,
                // taking the colour of a selected subscriber when there is one.
                var numberToColorMap = _allSubscribers
                    .Where(s => !string.IsNullOrEmpty(s.PhoneNumber))
                    .GroupBy(s => s.PhoneNumber, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => (g.FirstOrDefault(s => s.IsSelected) ?? g.First()).Color, StringComparer.OrdinalIgnoreCase);

                // The conversion receives the colour map, which is keyed case-insensitively by
                // phone number.
                var geoRes = _geoTrajectoryService.ConvertCoLocationResultsToGeoAnalysis(precomputedResults, numberToColorMap);
                var bases = geoRes.UniqueBases;

                // The previous bases are replaced, not merged.
                _allBases = bases;
                _trajectories = geoRes.TrajectoryPoints;

                foreach (var item in _allBases)
                {
                    // Only bases with coordinates start ticked for the map.
                    item.IsSelectedForMap = item.HasCoordinates;
                }

                // The city, district and neighbourhood options must be rebuilt before the filter
                // runs. ApplyLocationFilter fills TotalBasesCount and the exact and proximity
                // counts that the messages below read.
                RebuildLocationFilterOptions();
                ApplyLocationFilter(notifyMap: true);

                // This tests the unfiltered result count, so the empty-result branch is taken only
                // when the conversion produced no bases at all.
                if (bases.Count == 0)
                {
                    NoResultsFound = true;
                    StatusMessage = "Seçili aboneler arasında belirtilen kriterlerde lokasyon birlikteliği bulunamadı.";
                    MapStatusMessage = "Haritada gösterilecek ortak baz noktası bulunamadı.";
                    // If nothing is subscribed to RequestClearMap, the map is simply left as it
                    // is.
                    RequestClearMap?.Invoke();
                }
                else
                {
                    // The longer message with the split into same-base and nearby matches is used
                    // only when at least one proximity match exists.
                    StatusMessage = ProximityCoLocationCount > 0
                        ? $"Aktarım tamamlandı. Lokasyon beraberlik tespiti sonuçlarından {TotalBasesCount} adet kayıt haritaya aktarıldı ({ExactCoLocationCount} aynı baz, {ProximityCoLocationCount} yakın konum)."
                        : $"Aktarım tamamlandı. Lokasyon beraberlik tespiti sonuçlarından {TotalBasesCount} adet ortak baz kaydı haritaya aktarıldı.";
                    MapStatusMessage = $"{TotalBasesCount} sonuç haritaya aktarılıyor...";

                    // Tüm sonuçları haritaya pin olarak gönder
                    SendAllToMap();

                    // Haritayı son konuma değil, listedeki ilk ortak noktaya odakla
                    _suppressMapFocus = true;
                    // The flag is raised only for this one assignment, so later selections by the
                    // user move the map as usual. Results.FirstOrDefault() gives null when the
                    // filtered list is empty.
                    SelectedResult = Results.FirstOrDefault();
                    _suppressMapFocus = false;

                    // Baz Noktası sekmesini otomatik olarak aç
                    SelectedLeftTabIndex = 1;
                }
            }
            catch (Exception ex)
            {
                // The error is logged, shown to the user and reflected in the status text, and it
                // is not rethrown to the caller.
                Log.Error(ex, "Önceden hesaplanmış CoLocation sonuçları haritaya yüklenirken hata oluştu");
                MessageBox.Show($"Harita aktarımı sırasında bir hata meydana geldi:\n{ex.Message}",
                    "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusMessage = "Hata oluştu.";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Fills AvailableProjects with "Tüm Projeler" followed by the distinct, non-empty project
        /// names in sorted order, and chooses a project only if none is chosen yet.
        /// </summary>
        private async Task LoadProjectsAsync()
        {
            try
            {
                using var db = await _contextFactory.CreateDbContextAsync();
                // Filtering, Distinct and OrderBy are part of the EF Core query, so the database
                // does this work before ToListAsync.
                var projectNames = await db.Projects
                    .Select(p => p.ProjectName)
                    .Where(p => !string.IsNullOrEmpty(p))
                    .Distinct()
                    .OrderBy(p => p)
                    .ToListAsync();

                var items = new List<string> { "Tüm Projeler" };
                // OfType<string> keeps only non-null names.
                items.AddRange(projectNames.OfType<string>());

                // ANA PENCERENİN ÇAPRAZ BİLDİRİMDEN ETKİLENMESİNİ ÖNLEMEK İÇİN SUPRESS BAYRAĞI KULLANIYORUZ
                _suppressProjectChange = true;
                try
                {
                    // A new collection instance replaces the old one, so any binding to
                    // AvailableProjects sees a single replacement.
                    AvailableProjects = new ObservableCollection<string>(items);
                    // The order of preference is: the active project if it is in the list, then
                    // the first real project in sorted order, then "Tüm Projeler" when the
                    // database has none. For example, with an active project that is not listed
                    // and projects ["A", "B"], "A" is chosen.
                    if (string.IsNullOrEmpty(CurrentProjectName) || CurrentProjectName == "Tüm Projeler")
                    {
                        // Ana pencerede / MainViewModel'de şu an aktif olan proje neyse ONU seç
                        var activeProj = ResolveActiveProjectName();
                        if (!string.IsNullOrEmpty(activeProj) && items.Contains(activeProj))
                        {
                            CurrentProjectName = activeProj;
                        }
                        else
                        {
                            var firstRealProj = projectNames.FirstOrDefault();
                            CurrentProjectName = !string.IsNullOrEmpty(firstRealProj) ? firstRealProj : items.FirstOrDefault();
                        }
                    }
                }
                finally
                {
                    _suppressProjectChange = false;
                }
            }
            catch (Exception ex)
            {
                // On failure only a warning is logged, and AvailableProjects and
                // CurrentProjectName keep their earlier values.
                Log.Warning(ex, "Projeler listesi yüklenemedi");
            }
        }

        private async Task LoadProjectDatesAsync()
        {
            try
            {
                using var db = await _contextFactory.CreateDbContextAsync();
                // A null filter asks the helper for the date range across all projects.
                string? projFilter = string.IsNullOrEmpty(CurrentProjectName) || CurrentProjectName == "Tüm Projeler"
                    ? null : CurrentProjectName;

                var (min, max) = await Helpers.ProjectDateHelper.GetProjectDateRangeAsync(db, projFilter);
                // If either bound is missing, nothing changes: the project limits and the chosen
                // dates keep their earlier values.
                if (min.HasValue && max.HasValue)
                {
                    // Both the allowed range and the chosen range are set to the full project
                    // span.
                    ProjectMinDate = min.Value;
                    ProjectMaxDate = max.Value;
                    // Varsayılan: tüm proje aralığı — kullanıcı isterse daraltır
                    StartDate = min.Value;
                    EndDate   = max.Value;
                    Log.Information("Görsel analiz proje tarihleri ({Proj}): {Min:dd.MM.yyyy} - {Max:dd.MM.yyyy}",
                        projFilter ?? "Tümü", min.Value, max.Value);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Görsel analiz için proje tarihleri yüklenemedi");
            }
        }

        /// <summary>
        /// Replaces the subscriber list for the current project and refreshes the visible list.
        /// There is no try/catch here, so a loading error reaches the caller.
        /// </summary>
        private async Task LoadSubscribersAsync()
        {
            var loaded = await Helpers.ProjectScopedLoader.LoadSubscribersAsync(
                _contextFactory, CurrentProjectName);
            // The loaded list is kept in _allSubscribers, which is what selection, colouring and
            // analysis read. Subscribers is only the visible, filtered view of it.
            _allSubscribers = loaded.ToList();
            ApplyFilter();
        }

        /// <summary>
        /// Shows every subscriber when SearchText is blank. Otherwise it shows those whose phone
        /// number, name, city or birthplace contains the search term, ignoring case.
        /// </summary>
        private void ApplyFilter()
        {
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Subscribers.ReplaceAll(_allSubscribers);
            }
            else
            {
                // Trim removes surrounding spaces from the term. The Contains calls already ignore
                // case.
                string term = SearchText.Trim().ToLowerInvariant();
                var filtered = _allSubscribers.Where(s =>
                    (s.PhoneNumber != null && s.PhoneNumber.Contains(term, StringComparison.OrdinalIgnoreCase)) ||
                    (s.FullName != null && s.FullName.Contains(term, StringComparison.OrdinalIgnoreCase)) ||
                    (s.City != null && s.City.Contains(term, StringComparison.OrdinalIgnoreCase)) ||
                    (s.BirthPlace != null && s.BirthPlace.Contains(term, StringComparison.OrdinalIgnoreCase))
                ).ToList();
                Subscribers.ReplaceAll(filtered);
            }
        }

        /// <summary>
        /// Acts only on the visible, filtered Subscribers. Hidden subscribers keep their flags, and
        /// AnalyzeAsync still counts them because it reads _allSubscribers.
        /// </summary>
        [RelayCommand]
        private void SelectAll()
        {
            foreach (var s in Subscribers)
            {
                s.IsSelected = true;
            }
        }

        [RelayCommand]
        private void DeselectAll()
        {
            foreach (var s in Subscribers)
            {
                s.IsSelected = false;
            }
        }

        /// <summary>
        ///▼▼▼ ANA İŞLEMİ BAŞLATAN KOMUT (ASENKRON) ▼▼▼
        /// </summary>
        [RelayCommand]
        private async Task AnalyzeAsync()
        {
            // Numbers are taken from every selected subscriber in _allSubscribers, not only the
            // visible ones. Blank numbers are skipped and exact duplicates are removed.
            var selectedNumbers = _allSubscribers.Where(s => s.IsSelected && !string.IsNullOrWhiteSpace(s.PhoneNumber))
                .Select(s => s.PhoneNumber).Distinct().ToList();

            if (!string.IsNullOrWhiteSpace(TargetNumbersInput))
            {
                // Manual entries may be separated by commas, semicolons or line breaks. For
                // example, "5551, 5552\n5551" adds 5551 and 5552, and the Distinct below removes
                // the repeated 5551. These entries are not normalized, so different spellings of
                // the same number stay as separate entries.
                var manualNumbers = TargetNumbersInput
                    .Split(new[] { ',', '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(n => n.Trim())
                    .Where(n => !string.IsNullOrEmpty(n));

                selectedNumbers.AddRange(manualNumbers);
                selectedNumbers = selectedNumbers.Distinct().ToList();
            }

            // With no numbers the user gets a warning and no state is changed.
            if (selectedNumbers.Count == 0)
            {
                MessageBox.Show("Lütfen haritada incelenecek en az bir hedef abone seçiniz veya manuel numara giriniz.",
                    "Eksik Abone Seçimi", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Seçilen her aboneye haritada rengini atama
            for (int i = 0; i < selectedNumbers.Count; i++)
            {
                // Here the colour comes from the number's position in selectedNumbers; for
                // example, the third number gets palette entry 2. A manual number with no matching
                // subscriber gets no colour at this step.
                var color = GeoTrajectoryService.SubscriberPalette[i % GeoTrajectoryService.SubscriberPalette.Length];
                var subItem = _allSubscribers.FirstOrDefault(s =>
                    string.Equals(s.PhoneNumber, selectedNumbers[i], StringComparison.OrdinalIgnoreCase));
                if (subItem != null)
                {
                    subItem.Color = color;
                }
            }

            try
            {
                IsLoading = true;
                // Earlier results are cleared before the new analysis starts.
                Results.Clear();
                _trajectories.Clear();
                NoResultsFound = false;

                // Pasif Abone İsim Zenginleştirme Haritası (TelefonNo -> ABDSADI)
                var numberToNameMap = _allSubscribers
                    .Where(s => !string.IsNullOrWhiteSpace(s.PhoneNumber))
                    .GroupBy(s => s.PhoneNumber)
                    .ToDictionary(g => g.Key, g => g.First().FullName);

                // The selected label is mapped to the service's filter key. A label starting with
                // "Tümü" is checked first, and any label that matches none of the checks also maps
                // to "Tümü".
                string commFilter = "Tümü";
                if (SelectedCommunicationType.StartsWith("Tümü", StringComparison.OrdinalIgnoreCase)) commFilter = "Tümü";
                else if (SelectedCommunicationType.Contains("GSM", StringComparison.OrdinalIgnoreCase)) commFilter = "SesliAramalar";
                else if (SelectedCommunicationType.Contains("GPRS", StringComparison.OrdinalIgnoreCase)) commFilter = "InternetGprs";
                else if (SelectedCommunicationType.Contains("SMS", StringComparison.OrdinalIgnoreCase)) commFilter = "SMS";

                // ASENKRON HESAPLAMA
                var progress = new Progress<(int pct, string status, string detail)>(report =>
                {
                    // Progress<T> captures the synchronization context of the thread that creates
                    // it, so the reports raised from the background task reach UpdateProgress on
                    // the UI thread.
                    UpdateProgress(report.pct, report.status, report.detail);
                });

                // Zaman filtresi parse
                var startTime = Helpers.DateHelper.ParseTimeSpan(StartTimeText);
                var endTime   = Helpers.DateHelper.ParseTimeSpan(EndTimeText);

                // Task.Run moves the analysis off the UI thread. When no tolerance option is
                // selected, 60 minutes and 500 meters are used, and "Tüm Projeler" is passed as
                // null so all projects are searched.
                var analysis = await Task.Run(() => _geoTrajectoryService.GetGeoAnalysisAsync(
                    selectedNumbers,
                    StartDate,
                    EndDate,
                    SelectedTolerance?.Minutes ?? 60,
                    SelectedDistanceTolerance?.Meters ?? 500,
                    commFilter,
                    OnlyCoLocations,
                    CurrentProjectName == "Tüm Projeler" ? null : CurrentProjectName,
                    numberToNameMap,
                    progress,
                    startTime,
                    endTime));

                var bases = analysis.UniqueBases;

                // The post-processing from here on matches LoadPrecomputedCoLocationResults:
                // replace the bases, tick those with coordinates, rebuild the options and apply
                // the filter.
                _allBases = bases;
                _trajectories = analysis.TrajectoryPoints;

                foreach (var item in _allBases)
                {
                    item.IsSelectedForMap = item.HasCoordinates;
                }

                RebuildLocationFilterOptions();
                ApplyLocationFilter(notifyMap: true);

                if (bases.Count == 0)
                {
                    NoResultsFound = true;
                    // The empty-result message depends on whether only co-locations were
                    // requested.
                    StatusMessage = OnlyCoLocations 
                        ? "Seçili aboneler arasında belirtilen zaman ve mesafe toleransında ortak baz kesişimi bulunamadı." 
                        : "Belirtilen aralıkta kriterlere uygun baz kaydı bulunamadı.";
                    MapStatusMessage = "Haritada gösterilecek ortak baz noktası bulunamadı.";
                    RequestClearMap?.Invoke();
                }
                else
                {
                    // ApplyLocationFilter bittikten sonra özet metnini güncelle
                    if (OnlyCoLocations && selectedNumbers.Count > 1)
                    {
                        // ProximityCoLocationCount ApplyLocationFilter içinde hesaplanıyor
                        StatusMessage = ProximityCoLocationCount > 0
                            ? $"Analiz tamamlandı. {StartDate:dd.MM} - {EndDate:dd.MM} aralığında {TotalBasesCount} adet lokasyon birlikteliği bulundu ({ExactCoLocationCount} aynı baz, {ProximityCoLocationCount} yakın konum)."
                            : $"Analiz tamamlandı. {StartDate:dd.MM} - {EndDate:dd.MM} aralığında {TotalBasesCount} adet ortak baz kaydı bulundu.";
                    }
                    else
                    {
                        // This summary is used when co-locations were not requested or only one
                        // number was analyzed.
                        StatusMessage = $"Toplam {TotalBasesCount} tekil baz istasyonu listelendi ({TotalActivitiesCount} hareket, {CoLocationBasesCount} ortak baz kesişimi).";
                    }
                    MapStatusMessage = $"{TotalBasesCount} sonuç haritaya aktarılıyor...";

                    // Eğer Güzergah moduysa veya tek hedef aranıyorsa güzergah çek!
                    if (IsRouteMode || selectedNumbers.Count == 1)
                    {
                        // A route analysis is built only in route mode or when exactly one number
                        // is analyzed. It needs trajectory points, and it is cleared in every
                        // other case so an old route does not remain.
                        if (_trajectories.Count > 0)
                        {
                            // Seçilen ilk numaraya ait yolculuğu otomatik algıla
                            var firstTarget = selectedNumbers.FirstOrDefault() ?? _trajectories[0].PhoneNumber;
                            // The subscriber's name is shown when the number is known; otherwise
                            // the number itself is used as the name.
                            string? targetItemName = _allSubscribers.FirstOrDefault(s => string.Equals(s.PhoneNumber, firstTarget, StringComparison.OrdinalIgnoreCase))?.FullName ?? firstTarget;

                            CurrentRouteAnalysis = _routeAnalysisService.BuildRouteAnalysis(
                                firstTarget, targetItemName, _trajectories, StartDate, EndDate, CurrentProjectName, ConsolidateRouteStayPoints);
                        }
                        else
                        {
                            CurrentRouteAnalysis = null;
                        }
                    }
                    else
                    {
                        CurrentRouteAnalysis = null;
                    }

                    // Tüm sonuçları haritaya pin olarak gönder
                    SendAllToMap();

                    // Haritayı son konuma değil, listedeki ilk ortak noktaya odakla
                    _suppressMapFocus = true;
                    // As in the precomputed path, the first result is selected while map focus is
                    // suppressed.
                    SelectedResult = Results.FirstOrDefault();
                    _suppressMapFocus = false;

                    // Baz Noktası sekmesini otomatik olarak aç
                    SelectedLeftTabIndex = 1;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Coğrafi güzergah analizi çalıştırılırken hata oluştu");
                MessageBox.Show($"Analiz sırasında bir hata meydana geldi:\n{ex.Message}",
                    "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusMessage = "Hata oluştu.";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Yüklenen baz kayıtlarındaki illeri toplayıp il/ilçe/mahalle ComboBox kaynaklarını baştan kurar.
        /// </summary>
        private void RebuildLocationFilterOptions()
        {
            // The suppression flag keeps the Selected*Option assignments below from triggering
            // filter syncing. It is lowered in finally, before IsLocationFilterActive is raised.
            _suppressLocationFilterSync = true;
            try
            {
                var cityCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                foreach (var item in _allBases)
                {
                    // A set is used for each base so that a base counts once per city, even when
                    // the city appears in several fields. For example, City "Ankara", PrimaryCity
                    // "ankara" and two activities in Ankara add 1 to Ankara.
                    var baseCities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    if (!string.IsNullOrWhiteSpace(item.City))
                        baseCities.Add(item.City.Trim());

                    if (!string.IsNullOrWhiteSpace(item.PrimaryCity))
                        baseCities.Add(item.PrimaryCity.Trim());

                    if (!string.IsNullOrWhiteSpace(item.PartnerCity))
                        baseCities.Add(item.PartnerCity.Trim());

                    foreach (var act in item.Activities)
                    {
                        if (!string.IsNullOrWhiteSpace(act.City))
                            baseCities.Add(act.City.Trim());
                    }

                    foreach (var city in baseCities)
                    {
                        cityCounts[city] = cityCounts.TryGetValue(city, out var c) ? c + 1 : 1;
                    }
                }

                // The first option has a null key and the total base count, and it stands for no
                // city filter.
                var options = new List<LocationFilterOption>
                {
                    new LocationFilterOption($"Tüm İller ({_allBases.Count})", null, _allBases.Count)
                };

                // Options are sorted with current-culture, case-insensitive ordering. Each label
                // uses the spelling that was added to the dictionary first.
                foreach (var kv in cityCounts.OrderBy(k => k.Key, StringComparer.CurrentCultureIgnoreCase))
                {
                    options.Add(new LocationFilterOption($"{kv.Key} ({kv.Value})", kv.Key, kv.Value));
                }

                AvailableCities = new ObservableCollection<LocationFilterOption>(options);
                SelectedCityOption = AvailableCities.FirstOrDefault();

                // Districts are rebuilt with no city chosen, so they count across all bases, and
                // the "all" entry is then selected.
                RebuildDistrictOptions(null);
                SelectedDistrictOption = AvailableDistricts.FirstOrDefault();

                RebuildMahalleOptions(null, null);
                SelectedMahalleOption = AvailableMahalles.FirstOrDefault();
            }
            finally
            {
                _suppressLocationFilterSync = false;
            }

            // This is raised after the flag is lowered, so its listeners see the final options.
            OnPropertyChanged("IsLocationFilterActive");
        }

        /// <summary>
        /// Yüklenen şehir bölgelerine ait (City/PrimaryCity/PartnerCity) ilçeleri topplayıp ComboBox kaynağını yeniler.
        /// </summary>
        private void RebuildDistrictOptions(string? selectedCity)
        {
            // Counts, for each district, the bases that match the chosen city and name that
            // district, and prepends an "all" entry with the number of matching bases.
            var districtCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int totalCount = 0;

            foreach (var item in _allBases)
            {
                // Only the city is used for matching here, so totalCount is the number of bases
                // that pass the city filter alone.
                if (!item.MatchesLocation(selectedCity, null, null))
                    continue;

                totalCount++;
                var baseDistricts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Skips empty districts. When a city is chosen, it also skips districts whose city
                // differs, so a paired base that matches through its partner's city does not add
                // its primary district from another city.
                void CollectDistrictOption(string? city, string? district)
                {
                    if (string.IsNullOrWhiteSpace(district))
                        return;

                    if (!string.IsNullOrWhiteSpace(selectedCity) &&
                        !string.Equals(city?.Trim(), selectedCity.Trim(), StringComparison.OrdinalIgnoreCase))
                        return;

                    baseDistricts.Add(district.Trim());
                }

                // An unpaired base uses its own City and District. A paired base uses its primary
                // and partner districts, with City as the fallback for a missing primary or
                // partner city.
                if (!item.IsPairedMatch)
                    CollectDistrictOption(item.City, item.District);

                CollectDistrictOption(item.PrimaryCity ?? item.City, item.PrimaryDistrict);

                if (item.IsPairedMatch)
                    CollectDistrictOption(item.PartnerCity ?? item.City, item.PartnerDistrict);

                foreach (var act in item.Activities)
                {
                    CollectDistrictOption(act.City, act.District);
                }

                // Each district counts at most once per base, because baseDistricts is a set.
                foreach (var d in baseDistricts)
                {
                    districtCounts[d] = districtCounts.TryGetValue(d, out var c) ? c + 1 : 1;
                }
            }

            var options = new List<LocationFilterOption>
            {
                new LocationFilterOption($"Tüm İlçeler ({totalCount})", null, totalCount)
            };

            foreach (var kv in districtCounts.OrderBy(k => k.Key, StringComparer.CurrentCultureIgnoreCase))
            {
                options.Add(new LocationFilterOption($"{kv.Key} ({kv.Value})", kv.Key, kv.Value));
            }

            // The district list is replaced as a new collection. Callers choose the selected
            // district afterwards.
            AvailableDistricts = new ObservableCollection<LocationFilterOption>(options);
        }
    }
}
