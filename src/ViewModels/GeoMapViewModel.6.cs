using System.Windows;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using GartaTro.Data;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Models.Entities;
using GartaTro.UI.Services.Analysis;
using GartaTro.UI.Services.Cache;

namespace GartaTro.UI.ViewModels;

public partial class GeoMapViewModel : ObservableObject
{
    public sealed class LocationFilterOption
    {
        public string Label { get; set; }
        public string? Value { get; set; }

        public override string ToString()
        {
            return Label;
        }
    }

    [ObservableProperty]
    private string _routeSearchText = "";

    [ObservableProperty]
    private string _routeFilterType = "all";

    [ObservableProperty]
    private RangeObservableCollection<SubscriberRouteStep> _filteredRouteSteps = new();

    [ObservableProperty]
    private LocationFilterOption? _selectedCityOption;

    [ObservableProperty]
    private LocationFilterOption? _selectedDistrictOption;

    [ObservableProperty]
    private LocationFilterOption? _selectedMahalleOption;

    partial void OnSelectedCityOptionChanged(LocationFilterOption? value)
    {
        OnPropertyChanged(nameof(IsLocationFilterActive));

        // While the flag is set, the change came from a cascade or a bulk reset, so the dependent
        // lists and the filter pass are skipped here; the code that set the flag runs them once
        // itself.
        if (_suppressLocationFilterSync)
            return;

        // The flag is raised before the district and neighbourhood selections are reset, so their
        // change handlers return early. Without it, the filter would run once per level with a
        // half-updated selection.
        _suppressLocationFilterSync = true;
        try
        {
            RebuildDistrictOptions(value?.Value);
            SelectedDistrictOption = AvailableDistricts.FirstOrDefault();

            RebuildMahalleOptions(value?.Value, null);
            SelectedMahalleOption = AvailableMahalles.FirstOrDefault();
        }
        finally
        {
            _suppressLocationFilterSync = false;
        }

        OnPropertyChanged(nameof(IsLocationFilterActive));
        // The filter runs once, after all three levels are consistent. It passes true so the
        // current result selection is kept if it still passes.
        ApplyLocationFilter(true);
    }

    partial void OnSelectedDistrictOptionChanged(LocationFilterOption? value)
    {
        OnPropertyChanged(nameof(IsLocationFilterActive));

        if (_suppressLocationFilterSync)
            return;

        _suppressLocationFilterSync = true;
        try
        {
            // Only the neighbourhood list depends on the district, so the city list and the
            // district list are left as they are.
            RebuildMahalleOptions(SelectedCityOption?.Value, value?.Value);
            SelectedMahalleOption = AvailableMahalles.FirstOrDefault();
        }
        finally
        {
            _suppressLocationFilterSync = false;
        }

        OnPropertyChanged(nameof(IsLocationFilterActive));
        ApplyLocationFilter(true);
    }

    partial void OnSelectedMahalleOptionChanged(LocationFilterOption? value)
    {
        OnPropertyChanged(nameof(IsLocationFilterActive));

        if (_suppressLocationFilterSync)
            return;

        ApplyLocationFilter(true);
    }

    partial void OnIsLeftPanelOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(LeftPanelToggleText));
        OnPropertyChanged(nameof(LeftPanelArrowIcon));
        OnPropertyChanged(nameof(LeftPanelToggleTooltip));
    }

    partial void OnStartDateChanged(DateTime value)
    {
        // Start is clamped to the project's date bounds. If it moves past the end, the end is
        // pushed forward so the range never inverts. A clamped assignment runs this handler again
        // with the bounded value.
        if (ProjectMinDate.HasValue && value < ProjectMinDate.Value)
            StartDate = ProjectMinDate.Value;
        else if (ProjectMaxDate.HasValue && value > ProjectMaxDate.Value)
            StartDate = ProjectMaxDate.Value;
        else if (EndDate < value)
            EndDate = value;
    }

    partial void OnEndDateChanged(DateTime value)
    {
        // This mirrors the start-date rule: end is clamped to the bounds and pulls the start back
        // if needed.
        if (ProjectMinDate.HasValue && value < ProjectMinDate.Value)
            EndDate = ProjectMinDate.Value;
        else if (ProjectMaxDate.HasValue && value > ProjectMaxDate.Value)
            EndDate = ProjectMaxDate.Value;
        else if (value < StartDate)
            StartDate = value;
    }

    /// <summary>
    /// Free-text search takes a different filter path from the city, district and neighbourhood
    /// selections.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnIsRouteModeChanged(bool value)
    {
        // The two modes are exclusive; leaving route mode turns co-location filtering on again.
        OnlyCoLocations = !value;
        OnPropertyChanged(nameof(CanShowRightPanelToggle));
        OnPropertyChanged(nameof(CanShowRightRouteButton));
        OnPropertyChanged(nameof(RightRoutePanelToggleText));
        OnPropertyChanged(nameof(RightPanelArrowIcon));
        OnPropertyChanged(nameof(RightPanelToggleTooltip));
    }

    partial void OnCurrentRouteAnalysisChanged(SubscriberRouteAnalysis? value)
    {
        OnPropertyChanged(nameof(HasRouteAnalysis));
        OnPropertyChanged(nameof(CanShowRightPanelToggle));
        OnPropertyChanged(nameof(CanShowRightRouteButton));
        OnPropertyChanged(nameof(RightRoutePanelToggleText));
        OnPropertyChanged(nameof(RightPanelArrowIcon));
        OnPropertyChanged(nameof(RightPanelToggleTooltip));

        UpdateFilteredRouteSteps();

        // A new analysis with steps opens the route panel and selects the first step, which in
        // turn focuses the map.
        if (value is not null && value.Steps.Count > 0)
        {
            IsRightRoutePanelOpen = true;
            SelectedRouteStep = value.Steps.FirstOrDefault();
        }
    }

    partial void OnIsRightRoutePanelOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(RightRoutePanelToggleText));
        OnPropertyChanged(nameof(CanShowRightPanelToggle));
        OnPropertyChanged(nameof(CanShowRightRouteButton));
        OnPropertyChanged(nameof(RightPanelArrowIcon));
        OnPropertyChanged(nameof(RightPanelToggleTooltip));
    }

    partial void OnRouteSearchTextChanged(string value) => UpdateFilteredRouteSteps();

    partial void OnRouteFilterTypeChanged(string value) => UpdateFilteredRouteSteps();

    [ObservableProperty]
    private bool _consolidateRouteStayPoints = true;

    partial void OnConsolidateRouteStayPointsChanged(bool value)
    {
        // A rebuild is needed only when a route already exists. It reuses the stored trajectories
        // instead of querying again, and only the consolidation flag changes.
        if (IsRouteMode && _trajectories.Count > 0 && CurrentRouteAnalysis is not null)
        {
            CurrentRouteAnalysis = _routeAnalysisService.BuildRouteAnalysis(
                CurrentRouteAnalysis.PhoneNumber,
                CurrentRouteAnalysis.SubscriberName,
                _trajectories,
                StartDate,
                EndDate,
                CurrentProjectName,
                value);
        }
    }

    [ObservableProperty]
    private SubscriberRouteStep? _selectedRouteStep;

    partial void OnSelectedRouteStepChanged(SubscriberRouteStep? value)
    {
        if (value is not null && value.HasCoordinates)
        {
            RequestFocusRouteStep?.Invoke(value.Latitude, value.Longitude, value.StepNumber);

            // A result counts as the same spot within 0.0001 degrees, about 11 m in latitude.
            // Coordinates that have been rounded a little differently still match.
            var matchingResult = Results.FirstOrDefault(b =>
                b.HasCoordinates &&
                Math.Abs(b.Latitude - value.Latitude) < 0.0001 &&
                Math.Abs(b.Longitude - value.Longitude) < 0.0001);

            if (matchingResult is not null)
            {
                RequestFocusPoint?.Invoke(matchingResult.Id);
            }
        }
    }

    [ObservableProperty]
    private RangeObservableCollection<GeoBaseStationItem> _results = new();

    [ObservableProperty]
    private GeoBaseStationItem? _selectedResult;

    partial void OnSelectedResultChanged(GeoBaseStationItem? value)
    {
        OnPropertyChanged(nameof(HasSelectedResult));

        // While the filtered list is being replaced, restoring the selection must not pan the map.
        if (_suppressMapFocus)
            return;

        if (value is not null && value.HasCoordinates)
        {
            RequestFocusPoint?.Invoke(value.Id);
        }
    }

    [ObservableProperty]
    private int _totalBasesCount;

    [ObservableProperty]
    private int _totalActivitiesCount;

    [ObservableProperty]
    private int _coLocationBasesCount;

    [ObservableProperty]
    private int _exactCoLocationCount;

    [ObservableProperty]
    private int _proximityCoLocationCount;

    [ObservableProperty]
    private string _coLocationBreakdownText = "🔴 Tam Çakışan: 0  |  🟠 Yakın: 0";

    partial void OnCoLocationBreakdownTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasCoLocationBreakdown));
    }

    [ObservableProperty]
    private ObservableCollection<string> _availableProjects = new();

    [ObservableProperty]
    private string? _currentProjectName;

    partial void OnCurrentProjectNameChanged(string? value)
    {
        // Changes made during setup, or set in code with the suppress flag, do not start a reload.
        if (_suppressProjectChange || !_isInitialized)
            return;
        _ = HandleProjectChangedAsync(value);
    }

    [RelayCommand]
    private void ClearLocationFilter()
    {
        // All three levels are reset together under the flag, so no cascade runs until the single
        // filter pass below.
        _suppressLocationFilterSync = true;
        try
        {
            SelectedCityOption = AvailableCities.FirstOrDefault();
            SelectedDistrictOption = AvailableDistricts.FirstOrDefault();
            SelectedMahalleOption = AvailableMahalles.FirstOrDefault();
        }
        finally
        {
            _suppressLocationFilterSync = false;
        }

        ApplyLocationFilter(true);
    }

    [RelayCommand]
    private void ToggleLeftPanel()
    {
        IsLeftPanelOpen = !IsLeftPanelOpen;
    }

    [RelayCommand]
    private void SetCoLocationMode()
    {
        IsRouteMode = false;
    }

    [RelayCommand]
    private void SetRouteMode()
    {
        IsRouteMode = true;
    }

    [RelayCommand]
    private void ToggleRightRoutePanel()
    {
        IsRightRoutePanelOpen = !IsRightRoutePanelOpen;
    }

    [RelayCommand]
    private void SetRouteFilter(string filterType)
    {
        RouteFilterType = filterType;
    }

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var item in FilteredResults)
            item.IsSelected = true;
    }

    [RelayCommand]
    private void DeselectAll()
    {
        foreach (var item in FilteredResults)
            item.IsSelected = false;
    }

    [RelayCommand]
    private async Task AnalyzeAsync()
    {
        if (string.IsNullOrWhiteSpace(PhoneNumber))
        {
            SetStatus("Telefon numarası girin", true);
            return;
        }

        // A valid number has exactly 10 digits and starts with 5 once non-digits are removed.
        // "0532 123 45 67" has 11 digits and fails.
        var normalized = PhoneNumber.RemoveNonDigits();
        if (normalized.Length != 10 || !normalized.StartsWith('5'))
        {
            SetStatus("Geçersiz telefon numarası", true);
            return;
        }

        IsLoading = true;
        StatusMessage = null;
        _isAnalyzed = false;

        var effectiveProjectName = string.IsNullOrWhiteSpace(CurrentProjectName)
            ? null
            : CurrentProjectName;

        try
        {
            // Yielding lets the loading state reach the screen before the heavy clearing and
            // querying begin.
            await Task.Yield();

            // Every earlier result, route, count and cache for this number is reset so nothing
            // from the previous run is mixed into this one.
            _data.Clear();
            _filtered.Clear();
            _trajectories.Clear();
            _routeCache = null;
            Results = new RangeObservableCollection<GeoBaseStationItem>();
            FilteredResults = new RangeObservableCollection<GeoBaseStationItem>();
            CoLocationBasesCount = 0;
            ExactCoLocationCount = 0;
            ProximityCoLocationCount = 0;
            UpdateCoLocationBreakdown();
            TotalActivitiesCount = 0;
            OnPropertyChanged(nameof(HasCoLocationBreakdown));
            TrackingService?.InvalidateCache(normalized);
            SelectedRouteStep = null;
            CurrentRouteAnalysis = null;
            FilteredRouteSteps.Clear();
            AvailableProjects.Clear();

            // The query runs on a worker thread so the UI stays responsive. Rows come newest
            // first, by date and then by time, and the order of the items built below follows it.
            var entries = await Task.Run(() => _db.SubscriberLocations
                .AsNoTracking()
                .Include(l => l.VoiceRecords)
                .Where(l => l.PhoneNumber != null && l.PhoneNumber == normalized)
                .Where(l => string.IsNullOrWhiteSpace(effectiveProjectName) ||
                            l.ProjectName == effectiveProjectName)
                .Where(l => l.RecordDate >= StartDate && l.RecordDate <= EndDate)
                .OrderByDescending(l => l.RecordDate)
                .ThenByDescending(l => l.RecordTime)
                .ToList());

            _isAnalyzed = true;

            if (entries.Count == 0)
            {
                SetStatus($"{normalized} aramasında konum bilgisi bulunamadı", true);
                IsLoading = false;
                return;
            }

            var (data, totalActivities) = await Task.Run(() =>
            {
                var result = new List<GeoBaseStationItem>();
                var activities = 0;
                // The key compares case-insensitively and is also upper-cased, so the same call
                // stored in two rows counts once. For example,
                // "5xxxxxxxxx|2024-01-02|10:15|60|5yyyyyyyyy|B1" appears only once in the results.
                var seenActivityKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var entry in entries)
                {
                    foreach (var record in entry.VoiceRecords)
                    {
                        if (string.IsNullOrWhiteSpace(record.BTSId))
                            continue;

                        // Every record with a BTS id counts as an activity, including ones whose
                        // station cannot be placed and later duplicates. The total can therefore
                        // be larger than the number of items built.
                        activities++;

                        // A record whose station has no cached coordinates is dropped from the map
                        // results. It still counts as an activity.
                        if (!StationLocationCache.Instance.TryResolveByBtsWithInfo(
                            record.BTSId, record.Azimuth,
                            out var lat, out var lon, out var address))
                            continue;

                        var timeStr = record.RecordTime?.ToString() ?? "??:??";
                        var durationSec = record.ConversationDurationSeconds ?? 0;
                        var durationStr = FormatDuration(durationSec);
                        // A null duration or called party becomes an empty segment, so two records
                        // that differ only in null versus empty still share a key.
                        var callKey = $"{entry.PhoneNumber}|{entry.RecordDate:yyyy-MM-dd}|{timeStr}|{record.ConversationDurationSeconds}|{record.CalledParty}|{record.BTSId}".ToUpperInvariant();

                        if (!seenActivityKeys.Add(callKey))
                            continue;

                        var operatorCode = ExtractOperatorCode(lat, lon);

                        result.Add(new GeoBaseStationItem
                        {
                            Id = $"{entry.Id}_{record.Id}_{record.BTSId}",
                            PhoneNumber = entry.PhoneNumber ?? normalized,
                            SubscriberName = entry.SubscriberName,
                            RecordDate = entry.RecordDate,
                            ProjectName = entry.ProjectName ?? "",

                            BTSId = record.BTSId ?? "",
                            BTSAddress = address,
                            BTSLatitude = lat,
                            BTSLongitude = lon,
                            Azimuth = record.Azimuth,
                            SignalStrength = record.SignalStrength,
                            SectorCount = 1,

                            CellId = record.CellId,
                            LACTAC = record.LACTAC,
                            IMEI = record.IMEI,

                            CallTime = timeStr,
                            CallDuration = durationStr,
                            CalledParty = record.CalledParty,
                            SMSContent = null,
                            DialingType = record.DiallingType,
                            OperatorCode = string.IsNullOrWhiteSpace(operatorCode) ? null : operatorCode,

                            Source = record.ActivityType == "SMS" ? LocationSource.SMS : LocationSource.Arama
                        });
                    }
                }

                return (result, activities);
            });

            TotalActivitiesCount = totalActivities;

            // The results collection and the project list are bound to the view, so they are
            // replaced on the UI thread.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Results = new RangeObservableCollection<GeoBaseStationItem>(data);

                AvailableProjects.Clear();

                var sortedProjects = entries
                    .Select(e => e.ProjectName)
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(p => p)
                    .ToList();

                foreach (var p in sortedProjects)
                    AvailableProjects.Add(p);
            });

            if (IsRouteMode)
            {
                // The analysed flag stays false while trajectories are computed, so a filter pass
                // in the meantime rebuilds the list without touching the selection.
                _isAnalyzed = false;
                SetStatus("Stay noktaları oluşturuluyor...");

                _trajectories = await TrackingService.CalculateAllTrajectoriesAsync(
                    [normalized],
                    StartDate,
                    EndDate,
                    effectiveProjectName);

                var routeAnalysis = _routeAnalysisService.BuildRouteAnalysis(
                    normalized,
                    entries.FirstOrDefault()?.SubscriberName,
                    _trajectories,
                    StartDate,
                    EndDate,
                    effectiveProjectName,
                    ConsolidateRouteStayPoints);

                // With no steps, the previous route was already cleared above and the panel is
                // left as it is.
                if (routeAnalysis.Steps.Count > 0)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        CurrentRouteAnalysis = routeAnalysis;
                        FilteredRouteSteps = new RangeObservableCollection<SubscriberRouteStep>(routeAnalysis.Steps);
                        SelectedRouteStep = routeAnalysis.Steps.FirstOrDefault();
                        IsRightRoutePanelOpen = true;
                    });
                }

                _isAnalyzed = true;
            }
            else
            {
                SetStatus("Ortak konum analizi çalışıyor...");

                var coLocTask = TrackingService.DetectCoLocationsAsync(
                    [normalized],
                    StartDate,
                    EndDate,
                    effectiveProjectName);

                await coLocTask;

                var coLocVisits = coLocTask.Result;
                var resultIds = new HashSet<string>();
                var exactIds = new HashSet<string>();
                var proximityIds = new HashSet<string>();

                foreach (var v in coLocVisits)
                {
                    var ok = false;

                    // For each visit, its station id and every phone number at the location go
                    // into the set. If neither was added, the station id is added anyway, so each
                    // visit contributes at least one id.
                    if (_phoneSet.Contains(v.BaseStationId))
                    {
                        resultIds.Add(v.BaseStationId);
                        ok = true;
                    }

                    foreach (var p in v.PhoneNumbersAtLocation)
                    {
                        resultIds.Add(p);
                        ok = true;
                    }

                    if (!ok)
                    {
                        resultIds.Add(v.BaseStationId);
                    }

                    // The ids are counted as exact or proximity using the whole set built so far,
                    // not just this visit's ids. An id can therefore appear in both counts.
                    if (v.HasCoLocation)
                    {
                        foreach (var id in resultIds)
                        {
                            if (v.MatchType == ColocationTier.Exact)
                                exactIds.Add(id);
                            else
                                proximityIds.Add(id);
                        }
                    }
                }

                // An item matches either by its composite id or by its BTS id, so one station
                // match keeps every call made through that station.
                var filteredResults = Results.Where(r =>
                    resultIds.Contains(r.Id) ||
                    (!string.IsNullOrWhiteSpace(r.BTSId) && resultIds.Contains(r.BTSId!))).ToList();

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    CoLocationBasesCount = filteredResults.Count;
                    ExactCoLocationCount = exactIds.Count;
                    ProximityCoLocationCount = proximityIds.Count;
                    UpdateCoLocationBreakdown();
                    OnPropertyChanged(nameof(HasCoLocationBreakdown));
                    FilteredResults = new RangeObservableCollection<GeoBaseStationItem>(filteredResults);

                    // The selections are cleared first so the next assignment always raises a
                    // change and rebuilds the dependent district and neighbourhood lists.
                    SelectedCityOption = null;
                    SelectedDistrictOption = null;
                    SelectedMahalleOption = null;

                    LocationFilterOption? firstCity = null;
                    // The first result with a city known to the option list decides the
                    // preselected city. Otherwise the first option is used, normally "Tümü".
                    foreach (var result in FilteredResults)
                    {
                        if (!string.IsNullOrWhiteSpace(result.Il))
                        {
                            firstCity = AvailableCities.FirstOrDefault(option =>
                                !string.IsNullOrWhiteSpace(option.Value) &&
                                string.Equals(option.Value, result.Il, StringComparison.OrdinalIgnoreCase));

                            if (firstCity is not null)
                                break;
                        }
                    }

                    SelectedCityOption = firstCity ?? AvailableCities.FirstOrDefault();
                });
            }
            _isAnalyzed = true;
            // The total counts every located item, not only the co-location matches shown.
            TotalBasesCount = Results.Count;
            SetStatus($"{Results.Count} konum bulundu");
        }
        catch (Exception ex)
        {
            SetStatus($"Hata: {ex.Message}", true);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void SendSelectedToMap()
    {
        var selected = FilteredResults.Where(x => x.IsSelected && x.HasCoordinates).ToList();
        IsEarthModeActive = false;

        if (selected.Count == 0)
        {
            var target = SelectedResult?.HasCoordinates == true ? SelectedResult : FilteredResults.FirstOrDefault(x => x.HasCoordinates);
            if (target is not null)
                SelectedResult = target;
        }
    }

    [RelayCommand]
    private void SendAllToMap()
    {
        IsEarthModeActive = false;

        foreach (var item in FilteredResults)
            item.IsSelected = true;
    }

    [RelayCommand]
    private void ClearMap()
    {
        SelectedResult = null;
    }

    [RelayCommand]
    private async Task ExportToExcelAsync()
    {
        // An export needs either a located selected item or at least one filtered row.
        if ((SelectedResult is null || !SelectedResult.HasCoordinates) && FilteredResults.Count == 0)
        {
            SetStatus("Dışa aktarılacak konum bulunmuyor", true);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "Excel Dosyaları (*.xlsx)|*.xlsx",
            FileName = $"Cografi_Analiz_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            IsLoading = true;
            StatusMessage = "Excel dosyası oluşturuluyor...";

            await Task.Run(() =>
            {
                // The workbook is built and saved off the UI thread. The file name is read from
                // the dialog, which has already closed.
                using var workbook = new XLWorkbook();
                var ws = workbook.Worksheets.Add("Baz Noktaları");
                var headerStatus = "Şifreli tabanlı olmayan hatlar için ileride doldurulacak";

                // Header
                var headers = new[]
                {
                    "Telefon No", "Abone", "Aktivite Tarihi", "Coğrafya/İl/İlçe", "BTS",
                    "BTS Adres", "BTS Enlem", "BTS Boylam", "Azimut", "Sinyal",
                    "Arama Tarihi", "Arama Saati", "Süre", "Aranan Numara",
                    "Arama Tipi", "Operator", "Şifreli tabanlı", "Mintaka"
                };
                var subHeaders = new[]
                {
                    string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                    string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                    string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                    string.Empty, "Eklenecek", "KMZ'den eklenecek"
                };

                // Row 1 holds the headers and row 2 a sub-header line, so data starts at row 3.
                for (var i = 0; i < headers.Length; i++)
                {
                    ws.Cell(1, i + 1).Value = headers[i];
                    ws.Cell(1, i + 1).Style.Font.Bold = true;
                    ws.Cell(1, i + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#E2EFDA");
                    ws.Cell(2, i + 1).Value = subHeaders[i];
                    ws.Cell(2, i + 1).Style.Font.Bold = true;
                    ws.Cell(2, i + 1).Style.Fill.BackgroundColor = headers[i] is "Şifreli tabanlı" or "Mintaka"
                        ? XLColor.FromHtml("#F3F4F6")
                        : XLColor.FromHtml("#E2EFDA");
                    ws.Cell(2, i + 1).Style.Font.Italic = true;
                }

                // A located selected item exports on its own; otherwise every filtered row is
                // exported.
                var exportList = SelectedResult is not null && SelectedResult.HasCoordinates
                    ? new List<GeoBaseStationItem> { SelectedResult }
                    : FilteredResults.ToList();

                var row = 3;
                foreach (var item in exportList)
                {
                    ws.Cell(row, 1).Value = item.PhoneNumber;
                    ws.Cell(row, 2).Value = item.SubscriberName;
                    // Columns 3 and 11 both take the record date.
                    ws.Cell(row, 3).Value = item.RecordDate.ToString("dd.MM.yyyy");
                    ws.Cell(row, 4).Value = $"{item.Il}/{item.Ilce}/{item.Mahalle}";
                    ws.Cell(row, 5).Value = item.BTSId;
                    ws.Cell(row, 6).Value = item.BTSAddress;
                    ws.Cell(row, 7).Value = item.BTSLatitude;
                    ws.Cell(row, 8).Value = item.BTSLongitude;
                    ws.Cell(row, 9).Value = item.Azimuth;
                    ws.Cell(row, 10).Value = item.SignalStrength;
                    ws.Cell(row, 11).Value = item.RecordDate.ToString("dd.MM.yyyy");
                    ws.Cell(row, 12).Value = item.CallTime;
                    ws.Cell(row, 13).Value = item.CallDuration;
                    ws.Cell(row, 14).Value = item.CalledParty;
                    ws.Cell(row, 15).Value = item.DialingType;
                    ws.Cell(row, 16).Value = item.OperatorCode;
                    ws.Cell(row, 17).Value = headerStatus;
                    ws.Cell(row, 18).Value = string.Empty;
                    row++;
                }

                // Only columns 1 to 18, the header width, are auto-sized.
                ws.Columns().AdjustToContents(1, 18);
                workbook.SaveAs(dialog.FileName);
            });

            SetStatus($"Excel kaydedildi: {dialog.FileName}");
            MessageBox.Show("Excel dosyası başarıyla kaydedildi. Şifreli olma bilgisi bu sürümde henüz eklenmedi.", "Bilgi",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            SetStatus($"Dışa aktarma hatası: {ex.Message}", true);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ApplyLocationFilter(bool preserveSelection = false)
    {
        if (_suppressLocationFilterSync)
            return;

        // Before an analysis finishes, the list is rebuilt without touching the selection or map
        // focus.
        if (!_isAnalyzed)
        {
            FilteredResults = new RangeObservableCollection<GeoBaseStationItem>(Results.Where(x => PassesFilters(x)));
            return;
        }

        var currentSelection = SelectedResult;
        _suppressMapFocus = true;
        try
        {
            FilteredResults = new RangeObservableCollection<GeoBaseStationItem>(Results.Where(x => PassesFilters(x)));

            // The selection is kept only if asked and if it is still in the new list; otherwise it
            // is cleared so it never points at a hidden row.
            if (preserveSelection && currentSelection is not null && FilteredResults.Contains(currentSelection))
            {
                SelectedResult = currentSelection;
            }
            else
            {
                SelectedResult = null;
            }
        }
        finally
        {
            _suppressMapFocus = false;
        }
    }

    /// <summary>
    /// The options combine districts from the base-station table with those in the current results,
    /// deduplicated case-insensitively and sorted. "Tümü" comes first with a null value, meaning no
    /// district filter.
    /// </summary>
    private void RebuildDistrictOptions(string? selectedCity)
    {
        AvailableDistricts.Clear();
        AvailableDistricts.Add(new LocationFilterOption { Label = "Tümü" });

        var baseDistricts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // This scans every base-station row with a city and district on each rebuild; the city
        // match is done in memory by the local helper.
        foreach (var location in _db.BaseStationLocations
            .AsNoTracking()
            .Where(x => x.Il != null && x.Il != "(Boş)" && x.Il != "")
            .Where(x => x.Ilce != null && x.Ilce != "(Boş)" && x.Ilce != "")
            .Select(x => new { x.Il, x.Ilce })
            .AsEnumerable())
        {
            CollectDistrictOption(location.Il, location.Ilce);
        }

        var resultDistricts = Results
            .Where(x => string.IsNullOrWhiteSpace(selectedCity) ||
                        string.Equals(x.Il, selectedCity, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Ilce)
            .Where(x => !string.IsNullOrWhiteSpace(x) &&
                        !string.Equals(x, "(Boş)", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();

        var districts = baseDistricts
            .Concat(resultDistricts)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();

        foreach (var district in districts)
            AvailableDistricts.Add(new LocationFilterOption { Label = district, Value = district });

        void CollectDistrictOption(string? city, string? district)
        {
            if (string.IsNullOrWhiteSpace(district))
                return;

            // Names containing a two-way arrow mark a pair of places rather than one district, so
            // they are left out.
            if (district.Contains('⟷') || district.Contains('↔'))
                return;

            // Cities are compared trimmed and case-insensitively, so " Ankara" matches "ankara".
            if (!string.IsNullOrWhiteSpace(selectedCity) &&
                !string.Equals(city?.Trim(), selectedCity.Trim(), StringComparison.OrdinalIgnoreCase))
                return;

            baseDistricts.Add(district.Trim());
        }
    }

    /// <summary>
    /// This follows the district rule: table neighbourhoods plus result neighbourhoods, narrowed by
    /// city and by district, with "Tümü" first.
    /// </summary>
    private void RebuildMahalleOptions(string? selectedCity, string? selectedDistrict)
    {
        AvailableMahalles.Clear();
        AvailableMahalles.Add(new LocationFilterOption { Label = "Tümü" });

        var baseMahalles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var location in _db.BaseStationLocations
            .AsNoTracking()
            .Where(x => x.Il != null && x.Il != "(Boş)" && x.Il != "")
            .Where(x => x.Mahalle != null && x.Mahalle != "(Boş)" && x.Mahalle != "")
            .Select(x => new { x.Il, x.Ilce, x.Mahalle })
            .AsEnumerable())
        {
            CollectMahalleOption(location.Il, location.Ilce, location.Mahalle);
        }

        var resultMahalles = Results
            .Where(x => string.IsNullOrWhiteSpace(selectedCity) ||
                        string.Equals(x.Il, selectedCity, StringComparison.OrdinalIgnoreCase))
            .Where(x => string.IsNullOrWhiteSpace(selectedDistrict) ||
                        string.Equals(x.Ilce, selectedDistrict, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Mahalle)
            .Where(x => !string.IsNullOrWhiteSpace(x) &&
                        !string.Equals(x, "(Boş)", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();

        var mahalles = baseMahalles
            .Concat(resultMahalles)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();

        foreach (var mahalle in mahalles)
            AvailableMahalles.Add(new LocationFilterOption { Label = mahalle, Value = mahalle });

        void CollectMahalleOption(string? city, string? district, string? mahalle)
        {
            if (string.IsNullOrWhiteSpace(mahalle))
                return;

            // An empty city or district selection means no restriction at that level.
            if (!string.IsNullOrWhiteSpace(selectedCity) &&
                !string.Equals(city?.Trim(), selectedCity.Trim(), StringComparison.OrdinalIgnoreCase))
                return;

            if (!string.IsNullOrWhiteSpace(selectedDistrict) &&
                !string.Equals(district?.Trim(), selectedDistrict.Trim(), StringComparison.OrdinalIgnoreCase))
                return;

            baseMahalles.Add(mahalle.Trim());
        }
    }
}
