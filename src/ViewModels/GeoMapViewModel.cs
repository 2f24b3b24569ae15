/*
 * Backs a map screen that shows base-station heat maps and step-by-step movement routes for chosen
 * subscribers. It holds the filter inputs (target numbers, date and time range, time and distance
 * tolerances, communication type, city/district/mahalle filters), the loaded subscriber list, the
 * analysis results and the route-analysis state. InitializeAsync runs once: it takes the project
 * name from the main window or an open contact analysis window, loads projects while
 * project-change handling is suppressed, then loads project dates and subscribers. A project
 * change reloads dates and subscribers, clears results, trajectories and bases, and raises
 * RequestClearMap. The view draws the map by listening to the Request* events, while route steps
 * are narrowed into FilteredRouteSteps by step type and search text.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services.Analysis;
using Microsoft.EntityFrameworkCore;
using Serilog;
using GartaTro.UI.Helpers;

namespace GartaTro.UI.ViewModels
{
    public partial class GeoMapViewModel : ObservableObject
    {
        private readonly IGeoTrajectoryService _geoTrajectoryService;
        private readonly IDbContextFactory<GartaTro.UI.Services.HtsDbContext> _contextFactory;
        private readonly ISubscriberRouteAnalysisService _routeAnalysisService;
        /// <summary>
        /// Guards both InitializeAsync and HandleProjectChangedAsync: project changes are ignored
        /// until it is set, and it is set before the first await, so a second InitializeAsync call
        /// returns at once even while the first is still running.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// True only while ClearLocationFilter resets the city, district and mahalle selections as
        /// one batch; the finally block there lowers it even if a rebuild throws.
        /// </summary>
        private bool _suppressLocationFilterSync = false;

        [ObservableProperty] private string _title = "Görsel Analiz: Coğrafi Baz İstasyonu Isı Haritası ve Hareket Güzergahı";
        
        [ObservableProperty] private string _progressStageText = string.Empty;
        [ObservableProperty] private string _progressDetailText = string.Empty;
        [ObservableProperty] private bool _isLoading = false;
        [ObservableProperty] private int _progressPercentage = 0;
        [ObservableProperty] private bool _isProgressIndeterminate = false;
        [ObservableProperty] private bool _isLeftPanelOpen = true;
        [ObservableProperty] private bool _noResultsFound = false;
        [ObservableProperty] private int _selectedLeftTabIndex = 0;
        [ObservableProperty] private string _statusMessage = "Hazır. Haritada incelenecek aboneleri ve tarih aralığını belirleyin.";
        [ObservableProperty] private string _mapStatusMessage = "Harita hazır. Veri aktarımı bekleniyor.";
        [ObservableProperty] private string _targetNumbersInput = string.Empty;
        /// <summary>
        /// Default period is the last seven days up to today, with the day bounded by the "00:00"
        /// and "23:59" time texts below.
        /// </summary>
        [ObservableProperty] private DateTime _startDate = DateTime.Today.AddDays(-7);
        [ObservableProperty] private DateTime _endDate = DateTime.Today;
        [ObservableProperty] private string _startTimeText = "00:00";
        [ObservableProperty] private string _endTimeText = "23:59";
        
        [ObservableProperty] private DateTime? _projectMinDate;
        [ObservableProperty] private DateTime? _projectMaxDate;
        [ObservableProperty] private int _projectFileCount;


        [ObservableProperty] private string _searchText = string.Empty;
        /// <summary>
        /// The full subscriber list, separate from the bound Subscribers collection;
        /// ToggleRightRoutePanel searches it for the selected subscriber and for a display name by
        /// phone number.
        /// </summary>
        private List<SubscriberSelectableItem> _allSubscribers = new();
        /// <summary>
        /// Created with an initial and maximum count of 1, so at most one holder at a time.
        /// </summary>
        private readonly SemaphoreSlim _loadSubscribersLock = new(1, 1);

        [ObservableProperty] private RangeObservableCollection<SubscriberSelectableItem> _subscribers = new RangeObservableCollection<SubscriberSelectableItem>();
        [ObservableProperty] private SubscriberSelectableItem? _selectedSubscriberItem;

        /// <summary>
        /// Values are minutes: 1440 covers a whole day and -1 marks the date-independent option.
        /// The constructor selects index 2 (60 minutes).
        /// </summary>
        [ObservableProperty] private ObservableCollection<TimeToleranceOption> _toleranceOptions = new()
        {
            new TimeToleranceOption("15 Dakika", 15),
            new TimeToleranceOption("30 Dakika", 30),
            new TimeToleranceOption("1 Saat (Önerilen)", 60),
            new TimeToleranceOption("2 Saat", 120),
            new TimeToleranceOption("4 Saat", 240),
            new TimeToleranceOption("Tüm Gün", 1440),
            new TimeToleranceOption("Tarih Bağımsız", -1)
        };
        [ObservableProperty] private TimeToleranceOption _selectedTolerance;

        /// <summary>
        /// Values are metres, from 0 for same-base-only up to 5000; the constructor selects index 2
        /// (500 m).
        /// </summary>
        [ObservableProperty] private ObservableCollection<DistanceToleranceOption> _distanceToleranceOptions = new()
        {
            new DistanceToleranceOption("Sadece Aynı Baz (0 m)", 0),
            new DistanceToleranceOption("250 Metre", 250),
            new DistanceToleranceOption("500 Metre (Önerilen)", 500),
            new DistanceToleranceOption("1.000 Metre (1 km)", 1000),
            new DistanceToleranceOption("2.000 Metre (2 km)", 2000),
            new DistanceToleranceOption("5.000 Metre (5 km)", 5000)
        };
        [ObservableProperty] private DistanceToleranceOption _selectedDistanceTolerance;

        [ObservableProperty] private ObservableCollection<string> _communicationTypes = new()
        {
            "Tümü (GSM + GPRS + SMS)",
            "Sadece GSM Çağrıları",
            "Sadece Mobil İnternet (GPRS)",
            "Sadece SMS"
        };
        /// <summary>
        /// Starts with the same text as the first CommunicationTypes entry, the all-types option.
        /// </summary>
        [ObservableProperty] private string _selectedCommunicationType = "Tümü (GSM + GPRS + SMS)";
        [ObservableProperty] private bool _onlyCoLocations = true;

        [ObservableProperty] private bool _isRouteMode = false;
        [ObservableProperty] private GartaTro.UI.Models.Analysis.SubscriberRouteAnalysis? _currentRouteAnalysis;
        [ObservableProperty] private bool _isRightRoutePanelOpen = false;
        [ObservableProperty] private GartaTro.UI.Models.Analysis.SubscriberRouteStep? _selectedRouteStep;
        private bool _suppressMapFocus = false;
        
        [ObservableProperty] private string _routeSearchText = string.Empty;
        /// <summary>
        /// UpdateFilteredRouteSteps recognizes "STAY", "MOVE" and "ANOMALY"; "ALL" and any other
        /// value apply no type filter.
        /// </summary>
        [ObservableProperty] private string _routeFilterType = "ALL";
        [ObservableProperty] private RangeObservableCollection<GartaTro.UI.Models.Analysis.SubscriberRouteStep> _filteredRouteSteps = new RangeObservableCollection<GartaTro.UI.Models.Analysis.SubscriberRouteStep>();
        [ObservableProperty] private bool _consolidateRouteStayPoints = true;

        /// <summary>
        /// The command parameter is stored as given, so an unrecognized value behaves like "ALL".
        /// </summary>
        [RelayCommand]
        private void SetRouteFilter(string filterType)
        {
            RouteFilterType = filterType;
        }

        /// <summary>
        /// Rebuilds FilteredRouteSteps from CurrentRouteAnalysis.Steps, first by RouteFilterType
        /// and then by RouteSearchText, keeping step order.
        /// </summary>
        private void UpdateFilteredRouteSteps()
        {
            // With no analysis or no steps, the list is emptied so the panel shows no steps from
            // an earlier analysis.
            if (CurrentRouteAnalysis == null || CurrentRouteAnalysis.Steps.Count == 0)
            {
                FilteredRouteSteps.Clear();
                return;
            }

            var filtered = CurrentRouteAnalysis.Steps.AsEnumerable();

            // "MOVE" drops the start point as well as stay points, so the first step never appears
            // under that filter.
            if (RouteFilterType == "STAY")
                filtered = filtered.Where(s => s.IsStayPoint);
            else if (RouteFilterType == "MOVE")
                filtered = filtered.Where(s => !s.IsStayPoint && !s.IsStartPoint);
            else if (RouteFilterType == "ANOMALY")
                filtered = filtered.Where(s => s.IsSpeedAnomaly);

            // Arama filtresi uygulama
            if (!string.IsNullOrWhiteSpace(RouteSearchText))
            {
                // Text fields match case-insensitively as substrings, but the step number must
                // equal the trimmed text exactly: "12" matches step 12 by number, not step 120,
                // though step 120 can still match through another field such as TimeString.
                var searchStr = RouteSearchText.Trim();
                filtered = filtered.Where(step =>
                    (step.BaseName != null && step.BaseName.Contains(searchStr, StringComparison.OrdinalIgnoreCase)) ||
                    (step.BaseNumber != null && step.BaseNumber.Contains(searchStr, StringComparison.OrdinalIgnoreCase)) ||
                    (step.City != null && step.City.Contains(searchStr, StringComparison.OrdinalIgnoreCase)) ||
                    (step.District != null && step.District.Contains(searchStr, StringComparison.OrdinalIgnoreCase)) ||
                    (step.MovementType != null && step.MovementType.Contains(searchStr, StringComparison.OrdinalIgnoreCase)) ||
                    (step.TimeString != null && step.TimeString.Contains(searchStr, StringComparison.OrdinalIgnoreCase)) ||
                    step.StepNumber.ToString() == searchStr
                );
            }

            // The deferred query built above runs here, once, when its results fill the
            // collection.
            FilteredRouteSteps.ReplaceAll(filtered);
        }

        [RelayCommand]
        private void ToggleRightRoutePanel()
        {
            IsRightRoutePanelOpen = !IsRightRoutePanelOpen;
            if (IsRightRoutePanelOpen)
            {
                // Opening the route panel also switches to route mode; closing it leaves the mode
                // unchanged.
                if (!IsRouteMode)
                {
                    IsRouteMode = true;
                }

                // Güzergah analizi henüz üretilmemişse, seçili (yoksa ilk) aboneye göre oluştur
                if (CurrentRouteAnalysis == null && _trajectories.Count > 0)
                {
                    // The route is built only when none exists and trajectories are loaded, so
                    // closing and reopening the panel reuses the existing analysis. The target is
                    // the first selected subscriber in the full list, or else the phone number of
                    // the first trajectory point.
                    var firstTargetPhone = _allSubscribers.FirstOrDefault(s => s.IsSelected)?.PhoneNumber
                                          ?? _trajectories.FirstOrDefault()?.PhoneNumber;
                    
                    if (!string.IsNullOrEmpty(firstTargetPhone))
                    {
                        // Matches by phone number ignoring case and falls back to the phone number
                        // itself when no subscriber has that number.
                        var subName = _allSubscribers.FirstOrDefault(s => string.Equals(s.PhoneNumber, firstTargetPhone, StringComparison.OrdinalIgnoreCase))?.FullName ?? firstTargetPhone;
                        CurrentRouteAnalysis = _routeAnalysisService.BuildRouteAnalysis(
                            firstTargetPhone,
                            subName,
                            _trajectories,
                            StartDate,
                            EndDate,
                            CurrentProjectName,
                            ConsolidateRouteStayPoints);
                    }
                }
            }
        }

        [ObservableProperty]
        private ObservableCollection<string> _availableProjects = new();

        [ObservableProperty]
        private string? _currentProjectName;

        /// <summary>
        /// Raised while InitializeAsync loads projects and may set CurrentProjectName, and lowered
        /// in a finally block afterwards.
        /// </summary>
        private bool _suppressProjectChange = false;
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Reloads dates and subscribers before clearing results, trajectories and bases, so if a
        /// load throws the old data stays. Errors are logged and not rethrown, and IsLoading is
        /// reset in finally either way.
        /// </summary>
        private async Task HandleProjectChangedAsync(string? newProject)
        {
            if (!_isInitialized) return;
            try
            {
                IsLoading = true;
                UpdateProgress(15, "Proje Değiştiriliyor...", $"{newProject ?? "Tüm Projeler"} verileri yükleniyor...");
                await LoadProjectDatesAsync();
                await LoadSubscribersAsync();
                Results.Clear();
                _trajectories.Clear();
                _allBases.Clear();
                
                NoResultsFound = false;
                // A null or empty name and "Tüm Projeler" both count as all projects.
                StatusMessage = (string.IsNullOrEmpty(newProject) || newProject == "Tüm Projeler")
                    ? "Tüm projeler seçildi. Hedef aboneleri belirleyip analizi başlatınız."
                    : $"'{newProject}' projesi seçildi. Hedef aboneleri belirleyip analizi başlatınız.";
                MapStatusMessage = "Proje değişti. Harita temizlendi.";
                // Does nothing when no handler is attached.
                RequestClearMap?.Invoke();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Proje değiştirilirken hata oluştu");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Defaults are assigned to the backing fields, not the generated properties, so no change
        /// notifications fire during construction. They are index 2 of both tolerance lists and the
        /// single all entry of the city and district lists; the mahalle selection stays null.
        /// </summary>
        public GeoMapViewModel(IGeoTrajectoryService geoTrajectoryService, IDbContextFactory<GartaTro.UI.Services.HtsDbContext> contextFactory, ISubscriberRouteAnalysisService routeAnalysisService)
        {
            _geoTrajectoryService = geoTrajectoryService;
            _contextFactory = contextFactory;
            _routeAnalysisService = routeAnalysisService;
            _selectedTolerance = ToleranceOptions[2];
            _selectedDistanceTolerance = DistanceToleranceOptions[2];
            _selectedCityOption = AvailableCities[0];
            _selectedDistrictOption = AvailableDistricts[0];
        }

        /// <summary>
        /// Aktif proje adını ana pencereden ya da açık iletişim analizi penceresinden çözer.
        /// </summary>
        public static string? ResolveActiveProjectName()
        {
            // The main window's project wins; otherwise the first open ContactAnalysisWindow with
            // a non-empty project name is used. Any exception is logged as a warning and null is
            // returned.
            try
            {
                if (System.Windows.Application.Current?.MainWindow?.DataContext is MainViewModel mainVm &&
                    !string.IsNullOrEmpty(mainVm.CurrentProjectName))
                {
                    return mainVm.CurrentProjectName;
                }

                if (System.Windows.Application.Current?.Windows != null)
                {
                    foreach (Window window in System.Windows.Application.Current.Windows)
                    {
                        if (window is GartaTro.UI.Views.ContactAnalysisWindow ownerWindow &&
                            ownerWindow.DataContext is ContactAnalysisViewModel ownerVm &&
                            !string.IsNullOrEmpty(ownerVm.CurrentProjectName))
                        {
                            return ownerVm.CurrentProjectName;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Aktif proje adı çözümlenemedi");
            }

            return null;
        }

        public async Task InitializeAsync()
        {
            // The flag is set before any await, so it stays true even if a later step throws.
            if (_isInitialized) return;
            _isInitialized = true;

            _suppressProjectChange = true;
            try
            {
                // An existing specific project is kept; only an empty or all-projects value is
                // replaced by the owning window's project.
                if (string.IsNullOrEmpty(CurrentProjectName) || CurrentProjectName == "Tüm Projeler")
                {
                    var ownerProject = ResolveActiveProjectName();
                    if (!string.IsNullOrEmpty(ownerProject))
                    {
                        CurrentProjectName = ownerProject;
                    }
                }

                await LoadProjectsAsync();
            }
            finally
            {
                _suppressProjectChange = false;
            }

            // Dates and subscribers load after suppression is lifted, once the project list and
            // name are settled.
            await LoadProjectDatesAsync();
            await LoadSubscribersAsync();
        }

        [ObservableProperty]
        private GartaTro.UI.Helpers.RangeObservableCollection<GartaTro.UI.Models.Analysis.GeoBaseStationItem> _results = new GartaTro.UI.Helpers.RangeObservableCollection<GartaTro.UI.Models.Analysis.GeoBaseStationItem>();
        /// <summary>
        /// Point data kept outside the bound collections; it is passed whole to BuildRouteAnalysis
        /// and cleared on project change along with _allBases.
        /// </summary>
        private List<GartaTro.UI.Models.Analysis.GeoTrajectoryPoint> _trajectories = new List<GartaTro.UI.Models.Analysis.GeoTrajectoryPoint>();
        private List<GartaTro.UI.Models.Analysis.GeoBaseStationItem> _allBases = new List<GartaTro.UI.Models.Analysis.GeoBaseStationItem>();
        [ObservableProperty] private GartaTro.UI.Models.Analysis.GeoBaseStationItem? _selectedResult;
        [ObservableProperty] private int _totalBasesCount = 0;
        [ObservableProperty] private int _totalActivitiesCount = 0;
        [ObservableProperty] private int _coLocationBasesCount = 0;
        [ObservableProperty] private int _exactCoLocationCount = 0;
        [ObservableProperty] private int _proximityCoLocationCount = 0;
        [ObservableProperty] private string _coLocationBreakdownText = string.Empty;

        public bool HasSelectedResult => SelectedResult != null;
        public bool HasCoLocationBreakdown => !string.IsNullOrEmpty(CoLocationBreakdownText);

        /// <summary>
        /// Each location list starts with one all entry whose value is null; ClearLocationFilter
        /// selects the first entry of each.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<LocationFilterOption> _availableCities = new()
        {
            new LocationFilterOption("Tüm İller", null, 0)
        };
        [ObservableProperty]
        private ObservableCollection<LocationFilterOption> _availableDistricts = new()
        {
            new LocationFilterOption("Tüm İlçeler", null, 0)
        };
        [ObservableProperty]
        private ObservableCollection<LocationFilterOption> _availableMahalles = new()
        {
            new LocationFilterOption("Tüm Mahalleler", null, 0)
        };

        [ObservableProperty] private LocationFilterOption? _selectedCityOption;
        [ObservableProperty] private LocationFilterOption? _selectedDistrictOption;
        [ObservableProperty] private LocationFilterOption? _selectedMahalleOption;

        /// <summary>
        /// The all entries carry a null value, so the filter counts as active only when some
        /// selection has a non-blank value.
        /// </summary>
        public bool IsLocationFilterActive =>
            !string.IsNullOrWhiteSpace(SelectedCityOption?.Value) ||
            !string.IsNullOrWhiteSpace(SelectedDistrictOption?.Value) ||
            !string.IsNullOrWhiteSpace(SelectedMahalleOption?.Value);

        public event Action<string>? RequestRenderMapJson;
        public event Action<int>? RequestFocusPoint;
        public event Action<double, double, int>? RequestFocusRouteStep;
        public event Action? RequestClearMap;
        public event Action<string?, string?, string?>? RequestSyncMapLocationFilter;

        [RelayCommand]
        private void ClearLocationFilter()
        {
            // Order matters: city first, then districts rebuilt for no city and reselected, then
            // mahalles rebuilt for no city or district and reselected, so no selection points into
            // a stale list.
            _suppressLocationFilterSync = true;
            try
            {
                SelectedCityOption = AvailableCities.FirstOrDefault();
                RebuildDistrictOptions(null);
                SelectedDistrictOption = AvailableDistricts.FirstOrDefault();

                RebuildMahalleOptions(null, null);
                SelectedMahalleOption = AvailableMahalles.FirstOrDefault();
            }
            finally
            {
                _suppressLocationFilterSync = false;
            }

            // Raised explicitly after the batch reset, then the filter is applied once and the map
            // is told to sync.
            OnPropertyChanged(nameof(IsLocationFilterActive));
            ApplyLocationFilter(notifyMap: true);
        }

        public string LeftPanelToggleText => IsLeftPanelOpen ? "◀ Paneli Gizle" : "▶ Paneli Göster";
        public string LeftPanelArrowIcon => IsLeftPanelOpen ? "◀" : "▶";
        public string LeftPanelToggleTooltip => IsLeftPanelOpen ? "Sol Paneli Gizle / Daralt" : "Sol Paneli Göster / Aç";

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

        /// <summary>
        /// Needs at least one step, not just a non-null analysis.
        /// </summary>
        public bool HasRouteAnalysis => CurrentRouteAnalysis != null && CurrentRouteAnalysis.Steps.Count > 0;

        public string RightRoutePanelToggleText => IsRightRoutePanelOpen ? "◀ Güzergah Akışını Gizle" : "🧭 Adım Adım Güzergahı Aç";
        public string RightPanelArrowIcon => IsRightRoutePanelOpen ? "▶" : "◀";
        public string RightPanelToggleTooltip => IsRightRoutePanelOpen ? "Güzergah Akış Tablosunu Gizle" : "Güzergah Akış Tablosunu Göster / Aç";
        /// <summary>
        /// The toggle shows only while the panel is closed, whereas CanShowRightRouteButton ignores
        /// the panel state.
        /// </summary>
        public bool CanShowRightPanelToggle => IsRouteMode && HasRouteAnalysis && !IsRightRoutePanelOpen;
        public bool CanShowRightRouteButton => IsRouteMode && HasRouteAnalysis;

    }
}
