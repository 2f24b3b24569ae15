/*
 * Drives a co-location screen. It loads a project's subscribers into a searchable, selectable
 * list. It then sends the chosen numbers, with date, time, time-tolerance and distance settings,
 * to ICoLocationAnalysisService, and shows the results through group, city, district and Mahalle
 * filters. CurrentProjectName must be set before InitializeAsync runs, because InitializeAsync
 * loads the project date range (which then bounds StartDate and EndDate) and then the subscribers.
 * _allSubscribers and _allResults keep the full data, while Subscribers and Results hold only what
 * the current search text and filters let through. Changing a city or district selection cascades
 * into rebuilding the lower option lists and refiltering, and UpdateProgress feeds the progress
 * and status fields for each long step.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services;
using GartaTro.UI.Services.Analysis;
using GartaTro.UI.Services.ContactAnalysis;
using GartaTro.UI.Services.Excel;
using GartaTro.UI.Services.Export;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System.Windows;

namespace GartaTro.UI.ViewModels
{
    /// <summary>
    /// Lokasyon ve Beraberlik Analizi – 2'li ve 3'lü beraberlik + tüm numara koduyla çoklu analiz.
    /// </summary>
    public partial class CoLocationViewModel : ObservableObject
    {
        /// <summary>
        /// Service that computes the co-location sessions; it is called only from Analyze, on a
        /// thread-pool thread.
        /// </summary>
        private readonly ICoLocationAnalysisService _coLocationService;
        /// <summary>
        /// Shared EF Core context, used for project dates, the subscriber query and name
        /// resolution; the semaphore keeps the two loaders from using it at the same time.
        /// </summary>
        private readonly HtsDbContext _dbContext;

        [ObservableProperty] private string _title = "Lokasyon ve Beraberlik Tespiti";
        /// <summary>
        /// The progress fields below are written only through UpdateProgress, so the clamping and
        /// status-message mirroring there apply to every stage.
        /// </summary>
        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private int _progressPercentage;
        [ObservableProperty] private string _progressStageText = string.Empty;
        [ObservableProperty] private string _progressDetailText = string.Empty;
        [ObservableProperty] private bool _isProgressIndeterminate;
        [ObservableProperty] private bool _noResultsFound;
        [ObservableProperty] private string _statusMessage = "Hazır. Analiz kurallarını belirleyin.";

        // Analiz Parametreleri
        [ObservableProperty] private string _targetNumbersInput = string.Empty;
        /// <summary>
        /// Placeholder range covering the last seven days; LoadProjectDatesAsync replaces it with
        /// the project's own range when both ends are known.
        /// </summary>
        [ObservableProperty] private DateTime _startDate = DateTime.Today.AddDays(-7);
        [ObservableProperty] private DateTime _endDate = DateTime.Today;
        /// <summary>
        /// Parsed by DateHelper.ParseTimeSpan in Analyze and passed on as a separate daily time
        /// window, apart from the date range.
        /// </summary>
        [ObservableProperty] private string _startTimeText = "00:00";   // ✅ YENİ: saat aralığı
        [ObservableProperty] private string _endTimeText = "23:59";     // ✅ YENİ: saat aralığı
        /// <summary>
        /// Bounds used by the StartDate and EndDate change handlers; while they stay null, no
        /// clamping is done.
        /// </summary>
        [ObservableProperty] private DateTime? _projectMinDate;
        [ObservableProperty] private DateTime? _projectMaxDate;
        [ObservableProperty] private string _searchText = string.Empty;
        
        /// <summary>
        /// Full deduplicated subscriber list; ApplyFilter copies the matching part of it into
        /// Subscribers, so searching never loses rows.
        /// </summary>
        private readonly List<SubscriberSelectableItem> _allSubscribers = new();

        /// <summary>
        /// Minutes passed straight to the service as SelectedTolerance.Minutes; 1440 is 24 × 60, a
        /// whole day, and -1 is passed unchanged for the same-base option.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<TimeToleranceOption> _toleranceOptions = new()
        {
            new TimeToleranceOption("15 Dakika", 15),
            new TimeToleranceOption("30 Dakika", 30),
            new TimeToleranceOption("1 Saat", 60),
            new TimeToleranceOption("2 Saat", 120),
            new TimeToleranceOption("4 Saat", 240),
            new TimeToleranceOption("Tüm Gün", 1440),
            new TimeToleranceOption("Aynı Baz (Tarih Bağımsız)", -1)
        };

        /// <summary>
        /// Starts at index 2 of ToleranceOptions (60 minutes), set in the constructor; Analyze
        /// dereferences it with the null-forgiving operator.
        /// </summary>
        [ObservableProperty]
        private TimeToleranceOption? _selectedTolerance;

        /// <summary>
        /// Meters passed to the service as SelectedDistanceTolerance.Meters; 0 stands for the same
        /// base only, per its label.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DistanceToleranceOption> _distanceToleranceOptions = new()
        {
            new DistanceToleranceOption("Sadece Aynı Baz (0 m)", 0),
            new DistanceToleranceOption("250 Metre", 250),
            new DistanceToleranceOption("500 Metre (Önerilen)", 500),
            new DistanceToleranceOption("1.000 Metre (1 km)", 1000),
            new DistanceToleranceOption("2.000 Metre (2 km)", 2000),
            new DistanceToleranceOption("5.000 Metre (5 km)", 5000)
        };

        /// <summary>
        /// Starts at index 2 of DistanceToleranceOptions (500 m); a null value here makes Analyze
        /// throw, and the error is caught and shown in StatusMessage.
        /// </summary>
        [ObservableProperty]
        private DistanceToleranceOption? _selectedDistanceTolerance;

        // ✅ Sonuçlar
        [ObservableProperty] private RangeObservableCollection<Models.Analysis.CoLocationResult> _results = new();

        // Tüm orijinal (unfiltered) sonuçlar – filtre değiştiğinde yeniden uygulanabilmesi için
        private List<Models.Analysis.CoLocationResult> _allResults = new();

        // ✅ Çoklu Eşleşme / Grup Filtresi
        public System.Collections.ObjectModel.ObservableCollection<string> GroupFilterOptions { get; } = new()
        {
            "Tüm Birliktelikler",
            "🎯 Çoklu Ortak Bazlar (3-4'lü)",
            "👤 2'li Eşleşmeler"
        };
        /// <summary>
        /// Compared by exact string in ApplyResultFilter, so any change to the GroupFilterOptions
        /// texts must be made there too.
        /// </summary>
        [ObservableProperty] private string _selectedGroupFilter = "Tüm Birliktelikler";
        /// <summary>
        /// Counted over all results, not just the filtered ones, so it does not change when the
        /// filters change.
        /// </summary>
        [ObservableProperty] private int _multiSubscriberCount;
        /// <summary>
        /// Set by ApplyResultFilter from the filtered list: for each participant it adds the number
        /// of RawDates, or 1 when that list is null.
        /// </summary>
        [ObservableProperty] private int _totalActivitiesCount;
        /// <summary>
        /// Number of project rows whose name equals CurrentProjectName; several rows can share one
        /// name, and their subscribers are merged.
        /// </summary>
        [ObservableProperty] private int _projectFileCount;

        // ✅ İl / İlçe / Mahalle Filtreleri
        [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<string> _availableCities = new() { "Tüm İller" };
        /// <summary>
        /// The "Tüm İller" sentinel means no city filter; ApplyResultFilter and the rebuild methods
        /// test for this exact text.
        /// </summary>
        [ObservableProperty] private string _selectedCityFilter = "Tüm İller";

        /// <summary>
        /// Rebuilt from the current results each time the city selection changes, so it only offers
        /// districts that occur in those results.
        /// </summary>
        [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<string> _availableDistricts = new() { "Tüm İlçeler" };
        [ObservableProperty] private string _selectedDistrictFilter = "Tüm İlçeler";

        /// <summary>
        /// Narrowed by both the selected city and the selected district in
        /// RebuildMahalleFilterOptions.
        /// </summary>
        [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<string> _availableMahalles = new() { "Tüm Mahalleler" };
        [ObservableProperty] private string _selectedMahalleFilter = "Tüm Mahalleler";

        // Aynı anda loadun 2-3 kez tetiklenmesi duplicate oluşturuyordu
        private readonly SemaphoreSlim _loadSubscribersLock = new(1, 1);
        /// <summary>
        /// Visible, filtered view of _allSubscribers; SelectAll, DeselectAll and Analyze act only
        /// on the items in this view.
        /// </summary>
        [ObservableProperty] private RangeObservableCollection<SubscriberSelectableItem> _subscribers = new();

        /// <summary>
        /// Read by both loaders and passed to the service; when null or empty, LoadSubscribersAsync
        /// does not filter by project.
        /// </summary>
        public string CurrentProjectName { get; set; }

        /// <summary>
        /// Assigns the backing fields directly, so no change notifications or partial change hooks
        /// fire while the defaults are being set.
        /// </summary>
        public CoLocationViewModel(ICoLocationAnalysisService coLocationService, HtsDbContext dbContext)
        {
            _coLocationService = coLocationService;
            _dbContext = dbContext;
            // Index 2 of the tolerance list is the 60-minute entry.
            _selectedTolerance = _toleranceOptions[2]; // Varsayılan 1 Saat
            // Index 2 of the distance list is the 500-metre entry.
            _selectedDistanceTolerance = _distanceToleranceOptions[2]; // Varsayılan 500 Metre
        }

        /// <summary>
        /// The calls are awaited one after the other, so the date range is known before the
        /// subscriber list loads; both also take the same semaphore.
        /// </summary>
        public async Task InitializeAsync()
        {
            // ✅ Önce proje tarihlerini yükle, sonra aboneleri yükle
            await LoadProjectDatesAsync();
            // Runs only after LoadProjectDatesAsync has released the semaphore, so it never waits
            // on it here.
            await LoadSubscribersAsync();
        }

        /// <summary>
        /// Proje tarihlerini yükler - analiz tarih aralığı için
        /// </summary>
        private async Task LoadProjectDatesAsync()
        {
            // Shares the subscriber lock so the date load cannot overlap a subscriber load on the
            // same DbContext.
            await _loadSubscribersLock.WaitAsync();
            try
            {
                // Both ends must be present; if either one is missing, the seven-day default and
                // the lack of bounds stay as they are.
                var (minDate, maxDate) = await Helpers.ProjectDateHelper.GetProjectDateRangeAsync(_dbContext, CurrentProjectName);
                
                if (minDate.HasValue && maxDate.HasValue)
                {
                    // The bounds are set before StartDate and EndDate so that the change handlers
                    // clamp against the new project range and not the old one.
                    ProjectMinDate = minDate.Value;
                    ProjectMaxDate = maxDate.Value;
                    
                    // ✅ Varsayılan tarih aralığı = proje aralığı
                    StartDate = minDate.Value;
                    // If the old EndDate was earlier than minDate, assigning StartDate already
                    // pushed it forward; this line then moves it to the project end.
                    EndDate = maxDate.Value;

                    Serilog.Log.Information("Lokasyon analizi proje tarihleri: {Min:dd.MM.yyyy} - {Max:dd.MM.yyyy}", minDate.Value, maxDate.Value);
                }
            }
            catch (Exception ex)
            {
                // Failure is only logged, so the screen stays usable with the default dates and no
                // bounds.
                Serilog.Log.Warning(ex, "Lokasyon analizi için proje tarihleri yüklenemedi");
            }
            finally
            {
                // Released in finally so that a failed load does not keep LoadSubscribersAsync
                // waiting forever.
                _loadSubscribersLock.Release();
            }
        }

        /// <summary>
        /// Tries the listed exact formats with the invariant culture first, and only then falls
        /// back to culture-dependent DateTime.TryParse; input that is blank or whitespace returns
        /// false with result left at DateTime.MinValue.
        /// </summary>
        private static bool TryParseDateTime(string? dateStr, out DateTime result)
        {
            result = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(dateStr)) return false;

            string[] formats = { "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy" };
            return DateTime.TryParseExact(dateStr.Trim(), formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result)
                   || DateTime.TryParse(dateStr.Trim(), out result);
        }

        /// <summary>
        /// Queries the subscribers, deduplicates them by normalized phone, fills in placeholder
        /// names, sorts them and then publishes them through ApplyFilter; all of this is done under
        /// the shared semaphore.
        /// </summary>
        private async Task LoadSubscribersAsync()
        {
            // ✅ Duplicate çağrıları engellemek için lock
            await _loadSubscribersLock.WaitAsync();
            try
            {
                IsLoading = true;
                UpdateProgress(30, "Aşama 1/2: Abone verileri veritabanından çekiliyor...", "Aboneler taranıyor...", false);

                // The query is built up step by step and only runs at the ToListAsync call below.
                var query = _dbContext.Subscribers.AsQueryable();

                // ✅ Projeleri ada göre bul, abonelerini filtrele
                List<int>? projectIds = null;
                // When the name matches no project, projectIds is empty and no subscriber is
                // listed. ProjectFileCount then reads 0.
                if (!string.IsNullOrEmpty(CurrentProjectName))
                {
                    // Collects every project id that has this name, so subscribers from all files
                    // of the project are included.
                    projectIds = await _dbContext.Projects
                        .Where(p => p.ProjectName == CurrentProjectName)
                        .Select(p => p.Id)
                        .ToListAsync();

                    // Subscribers without a ProjectId are excluded whenever a project name is
                    // given.
                    query = query.Where(s => s.ProjectId != null && projectIds.Contains(s.ProjectId.Value));
                }

                // Without a project name, projectIds stays null and the count reads 0.
                ProjectFileCount = projectIds?.Count ?? 0;

                // Only the columns needed for grouping and display are loaded into memory.
                var rawSubscribers = await query
                    .Select(s => new { s.PhoneNumber, s.Name, s.Surname, s.IdentityNo, s.BirthDate, s.BirthPlace, s.City })
                    .ToListAsync();

                // ✅ Telefon numarası üzerinden tekilleştirme
                UpdateProgress(75, "Aşama 2/2: Abone listesi ve filtreleri hazırlanıyor...", "Aboneler tekilleştiriliyor...");
                // Groups rows by normalized phone, falling back to the raw number when
                // normalization returns an empty string. For each group it keeps one row: a real
                // name beats a placeholder, then a row with IdentityNo wins, then the longer name.
                // For example, a placeholder-named row that has IdentityNo loses to a named row
                // that has none, because the first key decides.
                var distinctSubscribers = rawSubscribers
                    .Where(s => !string.IsNullOrWhiteSpace(s.PhoneNumber))
                    .GroupBy(s => SubscriberLookupService.NormalizePhoneNumber(s.PhoneNumber) is { Length: > 0 } n ? n : s.PhoneNumber!)
                    .Select(g => g
                        .OrderByDescending(s => !SubscriberLookupService.IsPlaceholderName((s.Name + " " + s.Surname).Trim()))
                        .ThenByDescending(s => !string.IsNullOrWhiteSpace(s.IdentityNo))
                        .ThenByDescending(s => (s.Name + " " + s.Surname).Trim().Length)
                        .First()
                    );

                // PhoneNumber is copied from the chosen row as stored, not in normalized form, so
                // the list shows the original text.
                var subscribers = distinctSubscribers.Select(s => new SubscriberSelectableItem
                {
                    PhoneNumber = s.PhoneNumber!,
                    FullName = (s.Name + " " + s.Surname).Trim(),
                    BirthDate = s.BirthDate,
                    BirthPlace = s.BirthPlace,
                    City = s.City,
                    IsSelected = false
                }).ToList();

                // ✅ YENİ: İsmi eksik olan abonelerin numaralarını bul
                var phonesWithoutName = subscribers.Where(s => SubscriberLookupService.IsPlaceholderName(s.FullName))
                    .Select(s => s.PhoneNumber)
                    .ToList();

                // ✅ Eksik isimleri çöz
                if (phonesWithoutName.Count > 0)
                {
                    // Asks the lookup service for names of the placeholder numbers only, limited
                    // to the same project ids.
                    var lookupService = new SubscriberLookupService(_dbContext);
                    var nameMap = await lookupService.ResolveNamesForNumbersAsync(phonesWithoutName, projectIds, null);

                    // ✅ Yeniden yükle/refresh etmeye gerek kalmadan subscribers içinde değişiklikleri güncelle
                    foreach (var item in subscribers)
                    {
                        // The resolved map is keyed by normalized number, so each placeholder item
                        // is looked up by normalizing its phone first.
                        if (SubscriberLookupService.IsPlaceholderName(item.FullName))
                        {
                            var normalized = SubscriberLookupService.NormalizePhoneNumber(item.PhoneNumber);
                            if (nameMap.TryGetValue(normalized, out var name)
                                && !SubscriberLookupService.IsPlaceholderName(name))
                            {
                                // A resolved name replaces the placeholder only when it is itself
                                // a real name; otherwise the item keeps its old text.
                                item.FullName = name;
                            }
                        }
                    }
                }

                // ✅ İsimli olanları başa, sonra ada ve telefona göre sırala
                subscribers = subscribers.OrderByDescending(s => !SubscriberLookupService.IsPlaceholderName(s.FullName))
                                         .ThenBy(s => s.FullName)
                                         .ThenBy(s => s.PhoneNumber)
                                         .ToList();

                // The master list is replaced in place, since _allSubscribers is readonly and
                // ApplyFilter reads from it.
                _allSubscribers.Clear();
                _allSubscribers.AddRange(subscribers);

                // Reapplies any search text typed while the list was loading.
                ApplyFilter(); // Mevcut filtre kutusunda bir şey varsa uygula

                // The detail text also goes into StatusMessage, and the next assignment then
                // replaces it with the version that includes the file count.
                UpdateProgress(100, "Yükleme Tamamlandı", $"{_allSubscribers.Count} abone yüklendi.");
                StatusMessage = ProjectFileCount > 0 
                    ? $"{_allSubscribers.Count} abone yüklendi ({ProjectFileCount} dosya)."
                    : $"{_allSubscribers.Count} abone yüklendi.";
            }
            catch (Exception ex)
            {
                // Only logged: StatusMessage keeps the last progress text, and the list keeps
                // whatever it had before.
                Log.Error(ex, "Aboneler yüklenirken hata oluştu");
            }
            finally
            {
                // Cleared in finally so that the loading indicator always ends, even after an
                // exception.
                IsLoading = false;
                _loadSubscribersLock.Release();
            }
        }

        /// <summary>
        /// Matches the trimmed search text, case-insensitively with ordinal comparison, against
        /// phone, name, birth place, birth date and city. An empty search shows every subscriber.
        /// IsSelected lives on the shared items, so items hidden by the search keep their selection
        /// but are not counted by Analyze.
        /// </summary>
        private void ApplyFilter()
        {
            var search = SearchText?.Trim();
            var filtered = string.IsNullOrWhiteSpace(search)
                ? _allSubscribers
                : _allSubscribers.Where(s => s.PhoneNumber.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                                            s.FullName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                                            (s.BirthPlace != null && s.BirthPlace.Contains(search, StringComparison.OrdinalIgnoreCase)) ||
                                            (s.BirthDate != null && s.BirthDate.Contains(search, StringComparison.OrdinalIgnoreCase)) ||
                                            (s.City != null && s.City.Contains(search, StringComparison.OrdinalIgnoreCase)));
                                            
            Subscribers.ReplaceAll(filtered);
        }

        /// <summary>
        /// Refilters on every change of the search box, without any delay.
        /// </summary>
        partial void OnSearchTextChanged(string value)
        {
            ApplyFilter();
        }

        /// <summary>
        /// Assigning StartDate in here calls this handler again with the clamped value, so return
        /// stops the out-of-range value from going on to the EndDate check. For example, a value
        /// before ProjectMinDate becomes ProjectMinDate, and the second call then moves EndDate
        /// forward if needed.
        /// </summary>
        partial void OnStartDateChanged(DateTime value)
        {
            if (ProjectMinDate.HasValue && value < ProjectMinDate.Value)
            {
                StartDate = ProjectMinDate.Value;
                return;
            }
            if (ProjectMaxDate.HasValue && value > ProjectMaxDate.Value)
            {
                StartDate = ProjectMaxDate.Value;
                return;
            }
            // Keeps the range ordered by pulling EndDate up to the new start; OnEndDateChanged
            // then sees value equal to StartDate and makes no further change.
            if (EndDate < value)
            {
                EndDate = value;
            }
        }

        /// <summary>
        /// Mirrors OnStartDateChanged: clamps to the project bounds through a re-entrant
        /// assignment, then pulls StartDate back if the end moved before it.
        /// </summary>
        partial void OnEndDateChanged(DateTime value)
        {
            if (ProjectMinDate.HasValue && value < ProjectMinDate.Value)
            {
                EndDate = ProjectMinDate.Value;
                return;
            }
            if (ProjectMaxDate.HasValue && value > ProjectMaxDate.Value)
            {
                EndDate = ProjectMaxDate.Value;
                return;
            }
            if (value < StartDate)
            {
                StartDate = value;
            }
        }

        /// <summary>
        /// Acts only on the visible, filtered subscribers.
        /// </summary>
        [RelayCommand]
        private void SelectAll()
        {
            foreach (var s in Subscribers) s.IsSelected = true;
        }

        [RelayCommand]
        private void DeselectAll()
        {
            foreach (var s in Subscribers) s.IsSelected = false;
        }

        /// <summary>
        /// Merges the checked and typed numbers, runs the service on a background thread with the
        /// current settings, drops rows without a usable BaseNumber, then rebuilds the location
        /// filters, applies them, and writes a summary whose form depends on the counts.
        /// </summary>
        [RelayCommand]
        private async Task Analyze()
        {
            var checkedNumbers = Subscribers.Where(s => s.IsSelected).Select(s => s.PhoneNumber).ToList();
            // Typed numbers may be separated by newlines, commas or semicolons; empty pieces are
            // dropped and the rest trimmed.
            var manualNumbers = TargetNumbersInput
                .Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => n.Trim())
                .ToList();

            // Distinct compares exact strings, so the same number written in two formats counts
            // twice. For example, checked X and Y plus typed "Y;Z" give X, Y, Z: three numbers.
            var finalNumbers = checkedNumbers.Concat(manualNumbers).Distinct().ToList();

            // Fewer than two numbers returns before IsLoading is set, so the progress indicator
            // never appears.
            if (finalNumbers.Count < 2)
            {
                StatusMessage = "Beraberliği anlamak için en az 2 numara seçilmelidir.";
                return;
            }

            try
            {
                IsLoading = true;
                NoResultsFound = false;
                UpdateProgress(10, "Aşama 1/4: Hedef numaralar ve parametreler hazırlanıyor...", $"{finalNumbers.Count} numara için lokasyon kesişimleri hesaplanıyor...", false);
                StatusMessage = "Lokasyon kesişimleri hesaplanıyor...";
                
                // Yields once so the progress values just set can render before the heavier work
                // starts.
                await Task.Yield(); // UI'ın güncellenmesine izin ver
                Results.Clear();

                // ✅ Numara → ad eşlemesi (listelenen abonelerden)
                var nameMap = Subscribers.Where(s => !string.IsNullOrWhiteSpace(s.PhoneNumber))
                    .GroupBy(s => s.PhoneNumber)
                    .ToDictionary(g => g.Key, g => g.First().FullName);

                // UI bloklamadan async ilerleme raporlayıcısı
                var progress = new Progress<(int percent, string stage, string detail)>(p =>
                {
                    UpdateProgress(p.percent, p.stage, p.detail, false);
                });

                // Saat aralığı parse (boşsa null = saat kısıtı yok)
                var startTime = Helpers.DateHelper.ParseTimeSpan(StartTimeText);
                // Both values go to the service as they are; a null means no time-of-day limit, as
                // noted above.
                var endTime = Helpers.DateHelper.ParseTimeSpan(EndTimeText);

                // ✅ Asenkron analiz işlemini sonuçları toplamak için background thread'e al
                var resultsFromService = (await Task.Run(() => 
                    _coLocationService.AnalyzeCoLocationsAsync(
                        finalNumbers,
                        StartDate,
                        EndDate,
                        SelectedTolerance!.Minutes,
                        SelectedDistanceTolerance!.Meters,
                        CurrentProjectName,
                        nameMap,
                        progress,
                        startTime,
                        endTime)) ?? new List<Models.Analysis.CoLocationResult>())
                        .Where(item => !string.IsNullOrWhiteSpace(item.BaseNumber) &&
                                       !item.BaseNumber.Contains("Kayıt Bulunamadı", StringComparison.OrdinalIgnoreCase) &&
                                       !item.BaseNumber.Contains("kayıt bulunamadı", StringComparison.OrdinalIgnoreCase))
                        .ToList();

                // Stored as the unfiltered master set so that later filter changes can reapply to
                // it without running the analysis again.
                _allResults = resultsFromService ?? new List<Models.Analysis.CoLocationResult>();

                // ✅ Çoklu abone (3-4'lü) oturumu istatistiği
                MultiSubscriberCount = _allResults.Count(r => r.IsMultiSubscriber);

                // Filtre seçeneklerini güncelle
                RebuildCityFilterOptions();

                // Mevcut grup filtresini uygula
                ApplyResultFilter();

                // With no rows, ApplyResultFilter has already cleared Results and set
                // TotalActivitiesCount to 0, and a dialog is shown as well.
                if (_allResults.Count == 0)
                {
                    NoResultsFound = true;
                    StatusMessage = "⚠️ Belirtilen kriterlere uygun hiçbir ortak lokasyon / beraberlik kaydı bulunamadı.";
                    Helpers.DialogHelper.ShowInfo("Belirtilen kriterlere ve tarih aralığına uygun herhangi bir ortak lokasyon / beraberlik kaydı bulunamadı.", "Sonuç Bulunamadı");
                }
                else
                {
                    // Rows that are not exact matches are counted as nearby; for example, 10
                    // results with 7 exact give 3 nearby.
                    var exactCount = _allResults.Count(r => r.IsExactMatch);
                    var nearbyCount = _allResults.Count - exactCount;
                    var multiCount = _allResults.Count(r => r.IsMultiSubscriber);

                    // The multi-subscriber form takes priority; TotalActivitiesCount in the other
                    // two forms comes from the filtered list set by ApplyResultFilter above.
                    if (multiCount > 0)
                        StatusMessage = $"Analiz tamamlandı. {StartDate:dd.MM.yyyy} - {EndDate:dd.MM.yyyy} aralığında {_allResults.Count} oturum ({multiCount} çoklu 3-4'lü ortak baz, {exactCount} aynı baz, {nearbyCount} yakın konum).";
                    else if (nearbyCount > 0)
                        StatusMessage = $"Analiz tamamlandı. {StartDate:dd.MM.yyyy} - {EndDate:dd.MM.yyyy} aralığında {_allResults.Count} birliktelik oturumu ve toplam {TotalActivitiesCount} ortak hareket eşleşti ({exactCount} aynı baz, {nearbyCount} yakın konum).";
                    else
                        StatusMessage = $"Analiz tamamlandı. {StartDate:dd.MM.yyyy} - {EndDate:dd.MM.yyyy} aralığında {_allResults.Count} ortak baz oturumu ve toplam {TotalActivitiesCount} ortak hareket eşleşti.";
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and its message shown in StatusMessage; the previous
                // results stay cleared.
                Log.Error(ex, "Lokasyon Kesişimi Analizi sırasında hata oluştu");
                StatusMessage = "Hata oluştu: " + ex.Message;
            }
            finally
            {
                // Reset in finally so the indicator ends on both success and failure.
                IsLoading = false;
            }
        }

        /// <summary>İl / İlçe / Mahalle / Çoklu-Eşleşme filtresini uygula.</summary>
        private void ApplyResultFilter()
        {
            // Clears the view and the activity total when there is nothing to filter.
            if (_allResults.Count == 0)
            {
                Results.Clear();
                TotalActivitiesCount = 0;
                return;
            }

            // ✅ Grup tipi filtresi
            IEnumerable<Models.Analysis.CoLocationResult> filtered = _allResults;

            // The group filter splits results by IsMultiSubscriber; the default option keeps every
            // row.
            if (SelectedGroupFilter == "🎯 Çoklu Ortak Bazlar (3-4'lü)")
            {
                filtered = filtered.Where(r => r.IsMultiSubscriber);
            }
            else if (SelectedGroupFilter == "👤 2'li Eşleşmeler")
            {
                filtered = filtered.Where(r => !r.IsMultiSubscriber);
            }

            // ✅ İl filtresi
            if (SelectedCityFilter != "Tüm İller" && !string.IsNullOrWhiteSpace(SelectedCityFilter))
            {
                // Both sides are compared through ToAsciiKey. A row passes when its own City or
                // any participant's City gives the same key.
                var cKey = TurkishLocationCatalog.ToAsciiKey(SelectedCityFilter);
                filtered = filtered.Where(r =>
                    (!string.IsNullOrEmpty(r.City) && TurkishLocationCatalog.ToAsciiKey(r.City) == cKey) ||
                    (r.Participants != null && r.Participants.Any(p => !string.IsNullOrEmpty(p.City) && TurkishLocationCatalog.ToAsciiKey(p.City) == cKey))
                );
            }

            // ✅ İlçe filtresi
            if (SelectedDistrictFilter != "Tüm İlçeler" && !string.IsNullOrWhiteSpace(SelectedDistrictFilter))
            {
                // Same rule as the city filter, applied to District and stacked on the earlier
                // filters.
                var dKey = TurkishLocationCatalog.ToAsciiKey(SelectedDistrictFilter);
                filtered = filtered.Where(r =>
                    (!string.IsNullOrEmpty(r.District) && TurkishLocationCatalog.ToAsciiKey(r.District) == dKey) ||
                    (r.Participants != null && r.Participants.Any(p => !string.IsNullOrEmpty(p.District) && TurkishLocationCatalog.ToAsciiKey(p.District) == dKey))
                );
            }

            // ✅ Mahalle filtresi
            if (SelectedMahalleFilter != "Tüm Mahalleler" && !string.IsNullOrWhiteSpace(SelectedMahalleFilter))
            {
                // Same rule again for Mahalle; all active filters must pass together.
                var mKey = TurkishLocationCatalog.ToAsciiKey(SelectedMahalleFilter);
                filtered = filtered.Where(r =>
                    (!string.IsNullOrEmpty(r.Mahalle) && TurkishLocationCatalog.ToAsciiKey(r.Mahalle) == mKey) ||
                    (r.Participants != null && r.Participants.Any(p => !string.IsNullOrEmpty(p.Mahalle) && TurkishLocationCatalog.ToAsciiKey(p.Mahalle) == mKey))
                );
            }

            // Materialized once so that the same list feeds both Results and the activity sum.
            var list = filtered.ToList();
            Results.ReplaceAll(list);
            // For example, a row with two participants, one with 3 RawDates and one with null,
            // adds 3 + 1 = 4.
            TotalActivitiesCount = list.Sum(r => r.Participants.Sum(p => p.RawDates?.Count ?? 1));
        }

        /// <summary>
        /// Exports only the rows now in Results, so the active filters shape the workbook.
        /// </summary>
        [RelayCommand]
        private async Task ExportToExcel()
        {
            // Returns at once when the filtered view is empty, even if _allResults holds rows.
            if (Results.Count == 0)
            {
                StatusMessage = "Dışa aktarılacak sonuç bulunamadı.";
                return;
            }

            try
            {
                IsLoading = true;
                // ✅ Rapor başlangıcında ilerleme çubuğunu ve animasyonu sıfırla / başlat
                UpdateProgress(30, "Excel Dosyası Hazırlanıyor...", "Ortak lokasyon kayıtları Excel'e aktarılıyor...", true);
                StatusMessage = "Excel dosyası oluşturuluyor...";
                await Task.Yield(); // UI'ın güncellenmesine izin ver
                
                // Reports go into a fixed folder on the user's desktop, which is created on first
                // use.
                var desktopPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "HTS Analiz Raporları");
                if (!Directory.Exists(desktopPath)) Directory.CreateDirectory(desktopPath);

                // The service returns the path of the file it wrote; that path is used for the
                // status text and for opening the file.
                var filePath = await ExcelExportService.ExportCoLocationResultsAsync(Results.ToList(), desktopPath);

                StatusMessage = $"Excel başarıyla oluşturuldu: {Path.GetFileName(filePath)}";
                
                // Dosyayı otomatik aç
                Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Errors from folder creation, writing or opening the file all end here and are
                // shown in StatusMessage.
                Log.Error(ex, "Excel export hatası");
                StatusMessage = $"Excel oluşturulurken hata: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Collects every non-blank city from the result rows and their participants, then
        /// deduplicates and sorts them with a case-sensitive Turkish-culture comparer, and puts the
        /// "all" sentinel at the front.
        /// </summary>
        private void RebuildCityFilterOptions()
        {
            var currentCities = _allResults
                .SelectMany(r => new[] { r.City }.Concat(r.Participants?.Select(p => p.City) ?? Array.Empty<string?>()))
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.Create(TurkishLocationCatalog.TrCulture, ignoreCase: false))
                .OrderBy(c => c, StringComparer.Create(TurkishLocationCatalog.TrCulture, ignoreCase: false))
                .ToList();
            AvailableCities.Clear();
            AvailableCities.Add("Tüm İller");
            foreach (var c in currentCities) AvailableCities.Add(c!);
            // Assigning this triggers OnSelectedCityFilterChanged when the value differs, which
            // rebuilds districts and reapplies the filter. When it already holds "all", the lower
            // lists are rebuilt directly.
            if (SelectedCityFilter == "Tüm İller")
            {
                RebuildDistrictFilterOptions();
            }
            else
            {
                SelectedCityFilter = "Tüm İller";
            }
        }

        /// <summary>
        /// Limits the source to rows whose City or any participant's City equals the selected city,
        /// case-insensitively and by ordinal comparison, then gathers their districts in the same
        /// way the cities are gathered.
        /// </summary>
        private void RebuildDistrictFilterOptions()
        {
            // The sentinel maps to null so that the source below takes every result.
            var city = SelectedCityFilter == "Tüm İller" ? null : SelectedCityFilter;
            var districtsSource = string.IsNullOrEmpty(city)
                ? _allResults
                : _allResults.Where(r => string.Equals(r.City, city, StringComparison.OrdinalIgnoreCase)
                    || (r.Participants != null && r.Participants.Any(p => string.Equals(p.City, city, StringComparison.OrdinalIgnoreCase)))).ToList();

            var districts = districtsSource
                .SelectMany(r => new[] { r.District }.Concat(r.Participants?.Select(p => p.District) ?? Array.Empty<string?>()))
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Distinct(StringComparer.Create(TurkishLocationCatalog.TrCulture, ignoreCase: false))
                .OrderBy(d => d, StringComparer.Create(TurkishLocationCatalog.TrCulture, ignoreCase: false))
                .ToList();
            AvailableDistricts.Clear();
            AvailableDistricts.Add("Tüm İlçeler");
            foreach (var d in districts) AvailableDistricts.Add(d!);
            // This reset cascades through OnSelectedDistrictFilterChanged into the neighbourhood
            // list; when the district already holds "all", that list is rebuilt directly.
            if (SelectedDistrictFilter == "Tüm İlçeler")
                RebuildMahalleFilterOptions();
            else
                SelectedDistrictFilter = "Tüm İlçeler";
        }

        /// <summary>
        /// Keeps only the rows matching both the selected city and the selected district (null
        /// meaning any), and lists their Mahalle values with the same sorting.
        /// </summary>
        private void RebuildMahalleFilterOptions()
        {
            var city = SelectedCityFilter == "Tüm İller" ? null : SelectedCityFilter;
            var district = SelectedDistrictFilter == "Tüm İlçeler" ? null : SelectedDistrictFilter;

            var mahalles = _allResults.Where(r =>
                    (string.IsNullOrEmpty(city) || string.Equals(r.City, city, StringComparison.OrdinalIgnoreCase)
                        || (r.Participants != null && r.Participants.Any(p => string.Equals(p.City, city, StringComparison.OrdinalIgnoreCase))))
                    && (string.IsNullOrEmpty(district) || string.Equals(r.District, district, StringComparison.OrdinalIgnoreCase)
                        || (r.Participants != null && r.Participants.Any(p => string.Equals(p.District, district, StringComparison.OrdinalIgnoreCase)))))
                .SelectMany(r => new[] { r.Mahalle }.Concat(r.Participants?.Select(p => p.Mahalle) ?? Array.Empty<string?>()))
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Distinct(StringComparer.Create(TurkishLocationCatalog.TrCulture, ignoreCase: false))
                .OrderBy(m => m, StringComparer.Create(TurkishLocationCatalog.TrCulture, ignoreCase: false))
                .ToList();
            AvailableMahalles.Clear();
            AvailableMahalles.Add("Tüm Mahalleler");
            foreach (var m in mahalles) AvailableMahalles.Add(m!);
            // Assigning the sentinel fires OnSelectedMahalleFilterChanged only when the value
            // changes; otherwise no refilter happens here, which is why Analyze calls
            // ApplyResultFilter itself.
            SelectedMahalleFilter = "Tüm Mahalleler";
        }

        /// <summary>
        /// The rebuild may reset the district and refilter through its own handler; the call after
        /// it makes sure the new city is applied in every case.
        /// </summary>
        partial void OnSelectedCityFilterChanged(string value)
        {
            RebuildDistrictFilterOptions();
            ApplyResultFilter();
        }

        /// <summary>
        /// Rebuilds the Mahalle list for the new district, which may reset that selection, then
        /// refilters with the current selections.
        /// </summary>
        partial void OnSelectedDistrictFilterChanged(string value)
        {
            RebuildMahalleFilterOptions();
            ApplyResultFilter();
        }

        partial void OnSelectedMahalleFilterChanged(string value)
        {
            ApplyResultFilter();
        }

        // ✅ YENİ: Çoklu eşleşme filtresi değiştiğinde sonuçları yeniden filtrele
        partial void OnSelectedGroupFilterChanged(string value)
        {
            // The group filter has no dependent lists, so it only refilters.
            ApplyResultFilter();
        }

        /// <summary>
        /// İlerlemeyi güncelle - Fluent loading indicator ile uyumlu
        /// </summary>
        /// <param name="percentage">Yüzde (0-100)</param>
        /// <param name="stageText">Aşama metni (örn: "Aşama 1/4: Veriler yükleniyor...")</param>
        /// <param name="detailText">Detay metni (örn: "Dosya okunuyor...")</param>
        /// <param name="isIndeterminate">Belirsiz mod (animasyon için)</param>
        public void UpdateProgress(int percentage, string stageText, string? detailText = null, bool isIndeterminate = false)
        {
            // Out-of-range values are clamped: 120 becomes 100 and -5 becomes 0.
            ProgressPercentage = Math.Clamp(percentage, 0, 100);
            ProgressStageText = stageText;
            ProgressDetailText = detailText ?? string.Empty;
            IsProgressIndeterminate = isIndeterminate;
            
            // Status message'ı da güncelle
            if (!string.IsNullOrEmpty(detailText))
            {
                // Only a non-empty detail replaces StatusMessage, so a call without detail keeps
                // the last status.
                StatusMessage = detailText;
            }
        }
    }
}
