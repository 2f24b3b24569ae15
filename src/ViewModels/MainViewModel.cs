/*
 * Runs the main window: it holds the selected project, the dashboard counts, the status text and a
 * global date-time filter, and it opens the other tool windows. The constructor loads the saved
 * filter. InitializeAsync then loads the project names, fits the date range to the selected
 * project's data and computes the dashboard. Only after that do the property-change hooks react.
 * Changing the project reloads the date range and then the dashboard. Changing any filter field
 * saves it, broadcasts a DateFilterChangedMessage and reloads the counts. Dashboard loads share
 * one cancellation source, so a newer load cancels older ones, and results are thrown away if the
 * project changed while they ran.
 */
using System.Windows;
using System.Windows.Controls;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using GartaTro.UI.Views;
using GartaTro.UI.Services;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace GartaTro.UI.ViewModels
{
    public partial class MainViewModel : ObservableObject, CommunityToolkit.Mvvm.Messaging.IRecipient<Messages.DatabaseClearedMessage>, CommunityToolkit.Mvvm.Messaging.IRecipient<Messages.ProjectListChangedMessage>
    {
        /// <summary>
        /// Each load creates its own short-lived context from this factory and disposes it with
        /// await using. The background dashboard query therefore never shares a context with the
        /// UI-thread loads.
        /// </summary>
        private readonly Microsoft.EntityFrameworkCore.IDbContextFactory<HtsDbContext> _contextFactory;
        /// <summary>
        /// Resolves a fresh window when no open window of the requested type is found.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Persists the global date-time filter and supplies it again at startup.
        /// </summary>
        private readonly GartaTro.UI.Services.SettingsService _settingsService;
        /// <summary>
        /// Set while filter properties are assigned in code, whether from saved settings or from
        /// the project's date range. While it is set, the change hooks do not save, broadcast or
        /// reload, so only user edits are written back.
        /// </summary>
        private bool _isInitializingSettings;

        [ObservableProperty]
        private string _title = $"GartaTro v{ApiConfiguration.CurrentVersion} - Telekomünikasyon Analiz Aracı";

        [ObservableProperty]
        private string _statusMessage = "Hazır";

        [ObservableProperty]
        private string _appVersion = $"v{ApiConfiguration.CurrentVersion}";

        [ObservableProperty]
        private bool _isMenuExpanded = true;

        [ObservableProperty]
        private bool _isLoading;

        /// <summary>
        /// Replaced as a whole object by each dashboard load that is not discarded.
        /// </summary>
        [ObservableProperty]
        private DashboardStatistics _statistics = new();

        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<RecentActivity> _recentActivities = new();
        
        /// <summary>
        /// Null or empty means no project is selected; the dashboard then counts rows across all
        /// projects. After initialization, every real change starts SwitchProjectAsync through
        /// OnCurrentProjectNameChanged.
        /// </summary>
        [ObservableProperty]
        private string _currentProjectName;
        
        /// <summary>
        /// Kept as the same collection instance and updated in place by LoadAvailableProjectsAsync,
        /// so bound lists keep their binding.
        /// </summary>
        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<string> _availableProjects = new();

        /// <summary>
        /// Falls back to a fixed display name when the OS reports a blank user name.
        /// </summary>
        [ObservableProperty]
        private string _currentUserName = !string.IsNullOrWhiteSpace(Environment.UserName) ? Environment.UserName : "Kullanıcı";

        [ObservableProperty]
        private bool _isDateFilterEnabled;

        /// <summary>
        /// Holds only the calendar day. The time of day comes from StartTimeText when the dashboard
        /// builds its filter bounds.
        /// </summary>
        [ObservableProperty]
        private System.DateTime? _startDate;

        /// <summary>
        /// Parsed with TimeSpan.TryParse when the dashboard loads. Text that cannot be parsed is
        /// saved as typed, but the query falls back to 00:00 for the start or 23:59 for the end.
        /// </summary>
        [ObservableProperty]
        private string _startTimeText = "00:00";

        [ObservableProperty]
        private System.DateTime? _endDate;

        [ObservableProperty]
        private string _endTimeText = "23:59";

        /// <summary>
        /// Earliest and latest dated data of the selected project. The start and end date hooks
        /// clamp user choices to these bounds. Both are null when the project has no dated data,
        /// and then no clamping happens.
        /// </summary>
        [ObservableProperty]
        private System.DateTime? _projectMinDate;

        [ObservableProperty]
        private System.DateTime? _projectMaxDate;

        /// <summary>
        /// True exactly when a non-empty project name is selected.
        /// </summary>
        public bool HasSelectedProject => !string.IsNullOrEmpty(CurrentProjectName);
        /// <summary>
        /// Stays false until InitializeAsync ends; the finally block sets it even if a step throws.
        /// Until then the change hooks ignore assignments, so the startup loads do not start
        /// duplicate reloads.
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Constructor with DbContextFactory ve ServiceProvider injection
        /// </summary>
        public MainViewModel(Microsoft.EntityFrameworkCore.IDbContextFactory<HtsDbContext> contextFactory, IServiceProvider serviceProvider, GartaTro.UI.Services.SettingsService settingsService)
        {
            // The factory and provider are stored before any load or window command can use them.
            _contextFactory = contextFactory;
            _serviceProvider = serviceProvider;
            _settingsService = settingsService;

            // Runs while IsInitialized is still false, and the method also sets
            // _isInitializingSettings itself. Restoring the saved filter therefore never saves or
            // broadcasts it again.
            LoadGlobalDateFilterSettings();
            // WeakReferenceMessenger keeps only a weak reference to this recipient, so registering
            // does not by itself keep the view model alive.
            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Register<Messages.DatabaseClearedMessage>(this);
            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Register<Messages.ProjectListChangedMessage>(this);
            Log.Debug("MainViewModel oluşturuldu");
        }

        /// <summary>
        /// Called when another screen reports that projects changed. Work is dispatched to the UI
        /// thread because it edits bound collections and properties. Invoke returns once the async
        /// lambda yields at its first pending await, and the rest continues on the UI thread. Its
        /// exceptions end in the inner catch and are only logged. If there is no current
        /// Application, nothing happens.
        /// </summary>
        public void Receive(Messages.ProjectListChangedMessage message)
        {
            System.Windows.Application.Current?.Dispatcher?.Invoke(async () =>
            {
                try
                {
                    // Proje listesini, silinen projeyi ve seçimi okuyarak doğru şekilde yenile
                    await LoadAvailableProjectsAsync(message.SelectedProjectName);
                    // Dashboard istatistiklerini kalan projeye göre yenile
                    await LoadDashboardDataAsync();
                    // The message's selected name is only a preference: LoadAvailableProjectsAsync
                    // keeps it only if it still exists, so the logged name is the actual
                    // selection.
                    Log.Information("MainViewModel proje listesi güncellendi mesajını işledi. Seçili proje: {Selected}", CurrentProjectName ?? "Yok");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Proje listesi güncelleme mesajı işlenirken hata oluştu");
                }
            });
        }

        /// <summary>
        /// Handles a full database reset. The list and selection are cleared first so the window
        /// shows an empty state at once. The list is then rebuilt from whatever the database now
        /// contains, and the dashboard is recomputed.
        /// </summary>
        public void Receive(Messages.DatabaseClearedMessage message)
        {
            System.Windows.Application.Current?.Dispatcher?.Invoke(async () =>
            {
                try
                {
                    // Ekranı anında sıfırla
                    AvailableProjects.Clear();
                    // After initialization this assignment also starts SwitchProjectAsync without
                    // waiting for it. The explicit dashboard load below cancels that run's
                    // dashboard query through the shared token source.
                    CurrentProjectName = null;
                    
                    // Yeniden yükle
                    await LoadAvailableProjectsAsync();
                    await LoadDashboardDataAsync();
                    // Set last so it replaces the status text written by the two loads above.
                    StatusMessage = "Tüm veritabanı sıfırlandı. Sistem yeni analiz için hazır.";
                    Log.Information("MainViewModel veritabanı sıfırlama bildirimini aldı ve dashboard yenilendi.");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Veritabanı sıfırlama sonrası UI yenilenirken hata oluştu");
                }
            });
        }

        /// <summary>
        /// Copies the persisted filter into the bindable properties. Null saved times fall back to
        /// the whole-day defaults 00:00 and 23:59. The guard is cleared in finally, so a failing
        /// settings read cannot leave the hooks disabled for good.
        /// </summary>
        private void LoadGlobalDateFilterSettings()
        {
            _isInitializingSettings = true;
            try
            {
                var settings = _settingsService.GetSettings();
                IsDateFilterEnabled = settings.IsGlobalDateFilterEnabled;
                StartDate = settings.GlobalStartDate;
                EndDate = settings.GlobalEndDate;
                StartTimeText = settings.GlobalStartTime ?? "00:00";
                EndTimeText = settings.GlobalEndTime ?? "23:59";

                Log.Information("Global tarih-saat filtresi yüklendi - Aktif: {Active}, Başlangıç: {Start} {StartTime}, Bitiş: {End} {EndTime}", 
                    IsDateFilterEnabled, StartDate?.ToString("dd.MM.yyyy") ?? "Yok", StartTimeText, EndDate?.ToString("dd.MM.yyyy") ?? "Yok", EndTimeText);
            }
            finally
            {
                _isInitializingSettings = false;
            }
        }

        /// <summary>
        /// Finds the selected project's first and last dated data and fits StartDate/EndDate to it.
        /// The guard flag keeps these assignments from saving, broadcasting or reloading; callers
        /// reload the dashboard themselves afterwards. Errors are logged and not rethrown, and on
        /// error the previous project bounds stay in place.
        /// </summary>
        private async Task LoadQueryDateRangeFromDatabaseAsync(bool forceResetDates = false)
        {
            string projectName;
            _isInitializingSettings = true;
            try
            {
                // Captured before the background work, so the query uses the project that was
                // selected when loading began.
                projectName = CurrentProjectName;

                // The query runs on the thread pool with its own context. When this method is
                // called from the UI thread, the await resumes there, so the property assignments
                // below happen on the UI thread.
                var (minDate, maxDate) = await Task.Run(async () =>
                {
                    await using var db = await _contextFactory.CreateDbContextAsync();
                    return await GartaTro.UI.Helpers.ProjectDateHelper.GetProjectDateRangeAsync(db, projectName);
                });

                // A project with only one of the two bounds is treated like one with no dated
                // data.
                if (minDate.HasValue && maxDate.HasValue)
                {
                    ProjectMinDate = minDate.Value;
                    ProjectMaxDate = maxDate.Value;

                    // Reset when either date is missing or the saved range lies entirely outside
                    // the project's data. Example: project data from 1 to 31 March and a saved
                    // range of 10 to 20 January. EndDate (20 January) is before minDate (1 March),
                    // so the range becomes 1 March 00:00 to 31 March 23:59.
                    bool shouldResetToProjectDates = (!StartDate.HasValue || !EndDate.HasValue || StartDate.Value > maxDate.Value || EndDate.Value < minDate.Value);
                    
                    // forceResetDates always replaces the range and the times with the project's
                    // full span.
                    if (forceResetDates || shouldResetToProjectDates)
                    {
                        StartDate = minDate.Value;
                        EndDate = maxDate.Value;
                        StartTimeText = "00:00";
                        EndTimeText = "23:59";
                    }
                    else
                    {
                        // With partial overlap, only the side that sticks out is moved. Example:
                        // project data from 1 to 31 March and a saved range of 15 February to 15
                        // March. StartDate becomes 1 March and EndDate stays 15 March; the time
                        // texts are kept.
                        if (StartDate.HasValue && StartDate.Value < minDate.Value) StartDate = minDate.Value;
                        if (EndDate.HasValue && EndDate.Value > maxDate.Value) EndDate = maxDate.Value;
                    }

                    Log.Information("📅 Proje sorgu tarihleri yüklendi: {Start} - {End} (Proje: {Project})", 
                        StartDate?.ToString("dd.MM.yyyy") ?? "Yok", EndDate?.ToString("dd.MM.yyyy") ?? "Yok", CurrentProjectName);
                }
                else
                {
                    // Clearing the bounds switches off the clamping in the date hooks. StartDate
                    // and EndDate keep their current values.
                    ProjectMinDate = null;
                    ProjectMaxDate = null;
                    Log.Warning("⚠️ Proje için sorgu tarihi bulunamadı");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Sorgu tarihleri yüklenirken hata oluştu");
            }
            finally
            {
                _isInitializingSettings = false;
            }
        }

        /// <summary>
        /// Tries each exact pattern in turn against the trimmed text with the invariant culture,
        /// and the first match wins. Failing all of them, it falls back to DateTime.TryParse on the
        /// untrimmed text, which follows the current culture. Null, empty or whitespace input
        /// returns false with result set to DateTime.MinValue.
        /// </summary>
        private static bool TryParseDateTimeFromString(string? dateStr, out DateTime result)
        {
            result = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(dateStr)) return false;

            // Accepts dotted, ISO, slash and dash day-first forms, each with seconds, with minutes
            // only, or date only. A date-only match yields midnight.
            string[] formats = new[]
            {
                "dd.MM.yyyy HH:mm:ss",
                "dd.MM.yyyy HH:mm",
                "dd.MM.yyyy",
                "yyyy-MM-dd HH:mm:ss",
                "yyyy-MM-dd HH:mm",
                "yyyy-MM-dd",
                "dd/MM/yyyy HH:mm:ss",
                "dd/MM/yyyy HH:mm",
                "dd/MM/yyyy",
                "dd-MM-yyyy HH:mm:ss",
                "dd-MM-yyyy HH:mm",
                "dd-MM-yyyy"
            };

            foreach (var format in formats)
            {
                if (DateTime.TryParseExact(dateStr.Trim(), format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result))
                {
                    return true;
                }
            }

            // The fallback may accept forms that are not in the list, such as month names,
            // depending on the machine's culture.
            return DateTime.TryParse(dateStr, out result);
        }

        /// <summary>
        /// ViewModel başlangıç verilerini yükler
        /// </summary>
        public async Task InitializeAsync()
        {
            // The order matters. Projects load first so CurrentProjectName is set. Because
            // IsInitialized is still false, that assignment does not start SwitchProjectAsync. The
            // date range is then fitted to that project, and the dashboard reads the fitted dates
            // last.
            try
            {
                await LoadAvailableProjectsAsync();
                await LoadQueryDateRangeFromDatabaseAsync();
                await LoadDashboardDataAsync();
            }
            finally
            {
                // Each called method catches and logs its own errors, so this normally runs after
                // all three steps have been tried.
                IsInitialized = true;
            }
        }

        /// <summary>
        /// Mevcut projeleri yükler
        /// </summary>
        [RelayCommand]
        public async Task LoadAvailableProjectsAsync(string? targetProjectToSelect = null)
        {
            // Reads the distinct non-empty project names in sorted order and updates
            // AvailableProjects in place. Names missing from the database are removed and new
            // names are appended after the existing entries, so entries already present keep their
            // positions instead of being re-sorted. A selection is then chosen from the updated
            // list.
            try
            {
                await using var db = await _contextFactory.CreateDbContextAsync();
                var projectNames = await db.Projects
                    .AsNoTracking()
                    .Where(p => !string.IsNullOrEmpty(p.ProjectName))
                    .Select(p => p.ProjectName)
                    .Distinct()
                    .OrderBy(p => p)
                    .ToListAsync();

                // An explicit target wins. Otherwise the current selection is what the method
                // tries to keep.
                var target = targetProjectToSelect ?? CurrentProjectName;

                // Remove projects that no longer exist
                var projectsToRemove = AvailableProjects.Where(p => !projectNames.Contains(p)).ToList();
                foreach (var p in projectsToRemove)
                {
                    AvailableProjects.Remove(p);
                }

                foreach (var name in projectNames)
                {
                    if (!AvailableProjects.Contains(name))
                        AvailableProjects.Add(name);
                }

                // Koruma: Belirtilen proje varsa onu seç, yoksa veya değişmişse, akıllı seçim yap
                if (!string.IsNullOrEmpty(target) && AvailableProjects.Contains(target))
                {
                    // Assigning the same name raises no change notification, so keeping the
                    // selection does not reload anything. A different name after initialization
                    // starts SwitchProjectAsync.
                    CurrentProjectName = target;
                    StatusMessage = "Proje seçildi: " + CurrentProjectName;
                    Log.Information("Aktif proje seçildi/korundu: {ProjectName}", CurrentProjectName);
                }
                else if (AvailableProjects.Count == 0)
                {
                    // Empty database: the selection is cleared, and the dashboard then counts over
                    // all projects, of which there are none.
                    CurrentProjectName = null;
                    StatusMessage = "Henüz proje yok. Lütfen yeni proje oluşturun veya Excel import yapın.";
                    Log.Information("Veritabanında proje bulunamadı");
                }
                else if (AvailableProjects.Count > 0)
                {
                    // İlk yüklemede veya seçili proje yoksa, ilk projeyi seç
                    if (string.IsNullOrEmpty(CurrentProjectName) || !AvailableProjects.Contains(CurrentProjectName))
                    {
                        // Reached when the target is missing from the list. If a requested target
                        // was not found but the current selection still exists, the check above
                        // keeps the current selection and nothing changes. Otherwise the first
                        // entry in the collection is chosen. That entry is alphabetical only when
                        // the list was built from empty.
                        CurrentProjectName = AvailableProjects.First();
                        StatusMessage = $"Proje seçildi: {CurrentProjectName} ({AvailableProjects.Count} proje mevcut)";
                        Log.Information("Yeni proje seçildi: {ProjectName}", CurrentProjectName);
                    }
                }

                Log.Information("Toplam {Count} proje yüklendi", AvailableProjects.Count);
            }
            catch (Exception ex)
            {
                // On failure the list and selection stay as they were, and the error text goes to
                // the status bar.
                Log.Error(ex, "Projeler yüklenirken hata oluştu");
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        /// <summary>
        /// Cancellation source of the most recent dashboard load. Each new load cancels and
        /// replaces it, so only the newest run publishes statistics.
        /// </summary>
        private System.Threading.CancellationTokenSource? _dashboardCts;

        /// <summary>
        /// Dashboard istatistiklerini yükler
        /// </summary>
        [RelayCommand]
        private async Task LoadDashboardDataAsync()
        {
            // Önceki yükleme görevini iptal et
            _dashboardCts?.Cancel();
            // The older run holds its own copy of the token. It sees the cancellation at its next
            // check or awaited query, then either returns null or throws
            // OperationCanceledException, and neither path publishes anything.
            _dashboardCts?.Dispose();
            _dashboardCts = new System.Threading.CancellationTokenSource();
            var ct = _dashboardCts.Token;

            // Compared again after the awaits. If the user picks another project meanwhile, the
            // results are dropped and IsLoading is left to the newer run.
            var targetProject = CurrentProjectName;

            try
            {
                // Set before the background work starts, so a bound progress indicator shows
                // during the whole query.
                IsLoading = true;
                StatusMessage = "Dashboard yükleniyor...";

                // Tarih filtre sınırlarını hesapla
                DateTime? filterStart = null;
                DateTime? filterEnd = null;

                // Bounds are built only when the filter is enabled, and each side is optional.
                // Example: StartDate 1 March with "08:30" gives 1 March 08:30:00. EndDate 31 March
                // with "17:00" gives 31 March 17:00:59. The extra 59 seconds make the "<="
                // comparison include every record in the final minute.
                if (IsDateFilterEnabled)
                {
                    if (StartDate.HasValue)
                    {
                        // StartDate.Value.Date drops any time already stored on the picked value
                        // before the parsed time is added.
                        var (sHour, sMinute) = ParseTimeOrDefault(StartTimeText, 0, 0);
                        filterStart = StartDate.Value.Date.AddHours(sHour).AddMinutes(sMinute);
                    }
                    if (EndDate.HasValue)
                    {
                        var (eHour, eMinute) = ParseTimeOrDefault(EndTimeText, 23, 59);
                        filterEnd = EndDate.Value.Date.AddHours(eHour).AddMinutes(eMinute).AddSeconds(59);
                    }
                }

                // An enabled filter with neither date set adds no SQL condition.
                bool hasActiveDateFilter = IsDateFilterEnabled && (filterStart.HasValue || filterEnd.HasValue);

                // Ağır veri tabanı sorgu istatistiklerini arka plan thread havuzunda çalıştır
                var stats = await Task.Run(async () =>
                {
                    // A null result tells the caller to discard this run without changing the
                    // display.
                    if (ct.IsCancellationRequested) return null;
                    
                    await using var db = await _contextFactory.CreateDbContextAsync(ct);
                    var s = new DashboardStatistics();

                    var projectsQuery = db.Projects.AsQueryable();
                    // With no project selected, every project row is included.
                    if (!string.IsNullOrEmpty(targetProject))
                    {
                        projectsQuery = projectsQuery.Where(p => p.ProjectName == targetProject);
                    }

                    var projectIds = await projectsQuery.Select(p => p.Id).ToListAsync(ct);

                    if (ct.IsCancellationRequested) return null;

                    // Counts project rows, not names, so several rows sharing one name add to
                    // TotalFiles. TotalProjects is 1 when a name is selected, and otherwise the
                    // number of distinct non-empty names.
                    s.TotalFiles = projectIds.Count;

                    // Toplam Proje
                    s.TotalProjects = string.IsNullOrEmpty(targetProject) ? 
                        await db.Projects.AsNoTracking().Where(p => !string.IsNullOrEmpty(p.ProjectName)).Select(p => p.ProjectName).Distinct().CountAsync(ct) : 1;

                    // With no matching project rows, the subscriber and record counts keep their
                    // DashboardStatistics defaults and the raw SQL is skipped.
                    if (projectIds.Count > 0)
                    {
                        // TotalSubscribers counts distinct phone numbers. TotalSubscriberRecords
                        // below counts every subscriber row of these projects.
                        s.TotalSubscribers = await db.Subscribers
                            .Where(sub => sub.ProjectId != null && projectIds.Contains(sub.ProjectId.Value))
                            .Select(sub => sub.PhoneNumber)
                            .Distinct()
                            .CountAsync(ct);

                        s.TotalSubscriberRecords = await db.Subscribers
                            .Where(sub => sub.ProjectId != null && projectIds.Contains(sub.ProjectId.Value))
                            .CountAsync(ct);

                        if (ct.IsCancellationRequested) return null;

                        // The ids become a comma list for the IN clauses. Example: ids 3 and 7
                        // give "3,7". The Count > 0 check above means this list is never empty.
                        var pidString = string.Join(",", projectIds);
                        
                        // An empty string leaves every subquery below without a date condition.
                        string dateFilter = "";
                        if (hasActiveDateFilter)
                        {
                            // The tarih column holds text in several layouts. The CASE expression
                            // below rewrites it as yyyy-MM-dd HH:mm:ss so that plain string
                            // comparison follows time order. Example: a 16-character dd.MM.yyyy
                            // HH:mm value takes year, month and day with substr, then adds the
                            // rest from position 11 plus ":00". Date-only values of 10 characters
                            // or fewer get " 00:00:00". Values in any other layout are compared as
                            // stored.
                            var filters = new List<string>();
                            // Tüm formatları yyyy-MM-dd HH:mm:ss biçimine normalize ederek SQL'de karşılaştır
                            var safeTarihSql = @"(CASE 
                            WHEN tarih LIKE '__.__.____%' THEN 
                                substr(tarih, 7, 4) || '-' || substr(tarih, 4, 2) || '-' || substr(tarih, 1, 2) || 
                                CASE 
                                    WHEN length(tarih) <= 10 THEN ' 00:00:00'
                                    WHEN length(tarih) = 16 THEN substr(tarih, 11) || ':00'
                                    ELSE substr(tarih, 11)
                                END
                            WHEN tarih LIKE '__/__/____%' THEN 
                                substr(tarih, 7, 4) || '-' || substr(tarih, 4, 2) || '-' || substr(tarih, 1, 2) || 
                                CASE 
                                    WHEN length(tarih) <= 10 THEN ' 00:00:00'
                                    WHEN length(tarih) = 16 THEN substr(tarih, 11) || ':00'
                                    ELSE substr(tarih, 11)
                                END
                            WHEN tarih LIKE '____-__-__%' THEN
                                CASE 
                                    WHEN length(tarih) <= 10 THEN tarih || ' 00:00:00'
                                    WHEN length(tarih) = 16 THEN tarih || ':00'
                                    ELSE tarih
                                END
                            ELSE tarih 
                        END)";
                            // The bounds are written in the same zero-padded, largest-unit-first
                            // layout, which is why comparing text gives the same result as
                            // comparing times.
                            if (filterStart.HasValue)
                                filters.Add($"{safeTarihSql} >= '{filterStart.Value:yyyy-MM-dd HH:mm:ss}'");
                            if (filterEnd.HasValue)
                                filters.Add($"{safeTarihSql} <= '{filterEnd.Value:yyyy-MM-dd HH:mm:ss}'");
                                
                            // Rows with null or empty tarih are also excluded. The same fragment
                            // goes into every subquery, including the distinct baz_no count.
                            dateFilter = " AND tarih IS NOT NULL AND tarih <> '' AND " + string.Join(" AND ", filters);
                        }

                        // One round trip returns a single row of eight counts. The column order
                        // must match the ordinal reads in the reader block below.
                        var query = $@"
                        SELECT 
                            (SELECT COUNT(*) FROM gsm_gorusme WHERE case_id IN ({pidString}){dateFilter}) AS GsmCount,
                            (SELECT COUNT(*) FROM mesaj_bilgileri WHERE case_id IN ({pidString}){dateFilter}) AS MsgCount,
                            (SELECT COUNT(*) FROM internet_gprs WHERE case_id IN ({pidString}){dateFilter}) AS GprsCount,
                            (SELECT COUNT(*) FROM internet_wap WHERE case_id IN ({pidString}){dateFilter}) AS WapCount,
                            (SELECT COUNT(*) FROM sth_gorusme WHERE case_id IN ({pidString}){dateFilter}) AS SthCount,
                            (SELECT COUNT(*) FROM sabit_telefon_gorusme WHERE case_id IN ({pidString}){dateFilter}) AS LandlineCount,
                            (SELECT COUNT(*) FROM uluslararasi_gorusme WHERE case_id IN ({pidString}){dateFilter}) AS IntlCount,
                            (SELECT COUNT(DISTINCT baz_no) FROM gsm_gorusme WHERE case_id IN ({pidString}) AND baz_no IS NOT NULL{dateFilter}) AS BaseCount";

                        // Runs raw SQL on the context's own connection and opens it only if EF has
                        // not already done so.
                        var connection = db.Database.GetDbConnection();
                        try
                        {
                            if (connection.State != System.Data.ConnectionState.Open)
                                await connection.OpenAsync(ct);
                                
                            await using var command = connection.CreateCommand();
                            command.CommandText = query;
                            // The command timeout is 30 seconds. A timeout exception reaches the
                            // general catch and is shown in the status bar.
                            command.CommandTimeout = 30;

                            await using var reader = await command.ExecuteReaderAsync(ct);
                            // Only the first row is read; the query produces exactly one.
                            if (await reader.ReadAsync(ct))
                            {
                                s.TotalCallRecords = reader.GetInt32(0);
                                s.TotalMessageRecords = reader.GetInt32(1);
                                // Internet records add GprsCount and WapCount. Other calls add
                                // SthCount, LandlineCount and IntlCount.
                                s.TotalInternetRecords = reader.GetInt32(2) + reader.GetInt32(3);
                                s.TotalOtherCallRecords = reader.GetInt32(4) + reader.GetInt32(5) + reader.GetInt32(6);
                                // Counts distinct non-null baz_no values in gsm_gorusme, under the
                                // same date filter as the other counts.
                                s.TotalBaseStations = reader.GetInt32(7);
                            }
                        }
                        finally
                        {
                            if (connection != null) await connection.DisposeAsync();
                        }
                    }

                    if (ct.IsCancellationRequested) return null;

                    // The highest Id among the matched projects counts as the latest import, and
                    // its FileName is shown. With no match the name stays unset.
                    var lastProject = await projectsQuery.OrderByDescending(p => p.Id).FirstOrDefaultAsync(ct);
                    if (lastProject != null)
                        s.LastImportFileName = lastProject.FileName;

                    return s;
                }, ct);

                // Discards the result if the run exited early, was cancelled, or the selection
                // changed while it ran.
                if (stats == null || ct.IsCancellationRequested || CurrentProjectName != targetProject)
                {
                    return;
                }

                // The whole object is replaced, so a single change notification refreshes every
                // bound counter.
                Statistics = stats;

                // Uses the live selection. The check above has already ensured it equals
                // targetProject.
                var projectNameText = string.IsNullOrEmpty(CurrentProjectName) ? "Tüm projeler" : "Proje: " + CurrentProjectName;
                var dateFilterInfo = IsDateFilterEnabled 
                    ? $" | Tarih: {StartDate?.ToString("dd.MM.yyyy") ?? "Başlangıç yok"} - {EndDate?.ToString("dd.MM.yyyy") ?? "Bitiş yok"}" 
                    : "";
                // The status shows either a summary or a hint to import data, depending on
                // Statistics.HasData.
                StatusMessage = Statistics.HasData
                    ? $"Dashboard yüklendi - {projectNameText}{dateFilterInfo} - {Statistics.TotalFiles} dosya, {Statistics.TotalRecords:N0} kayıt"
                    : projectNameText + dateFilterInfo + " - Henüz veri yok. Excel import yaparak başlayın.";

                Log.Information("Dashboard istatistikleri yüklendi: Proje={Project}, TarihFiltresi={DateFilter}, Dosya={FileCount}, Kayıt={RecordCount}",
                    CurrentProjectName ?? "Tümü", IsDateFilterEnabled ? "Aktif" : "Pasif", Statistics.TotalFiles, Statistics.TotalRecords);
            }
            catch (OperationCanceledException)
            {
                // Also reached when cancellation hits inside the awaited context creation or
                // queries, because they all receive the token.
                Log.Debug("Dashboard yükleme işlemi yeni bir sorgu başlatıldığı için iptal edildi.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Dashboard verileri yüklenirken hata oluştu");
                // Other errors leave the previous Statistics in place and show the message in the
                // status bar.
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                // A run whose project is no longer selected leaves IsLoading alone, so it cannot
                // hide the indicator of the run that replaced it.
                if (CurrentProjectName == targetProject)
                {
                    IsLoading = false;
                }
            }
        }

        /// <summary>
        /// Returns only the hour and minute parts of the parsed TimeSpan, so seconds are dropped.
        /// Example: "14:45:30" gives (14, 45). Empty or unparseable text such as "abc" returns the
        /// given defaults.
        /// </summary>
        private static (int Hour, int Minute) ParseTimeOrDefault(string? timeText, int defaultHour, int defaultMinute)
        {
            if (!string.IsNullOrWhiteSpace(timeText) && TimeSpan.TryParse(timeText.Trim(), out var ts))
            {
                return (ts.Hours, ts.Minutes);
            }
            return (defaultHour, defaultMinute);
        }

        /// <summary>
        /// Açık olan pencereyi bulup öne getirir
        /// </summary>
        public static bool TryActivateExistingWindow<TWindow>(Action<TWindow>? configure = null, WindowState defaultState = WindowState.Maximized) where TWindow : Window
        {
            // Looks for an open window of type TWindow and takes the first one found. If one
            // exists, it runs configure, restores the window if minimized, shows it if hidden,
            // brings it to the front and returns true. If none exists it returns false, and the
            // caller then creates a new window. Exceptions are logged and also produce false.
            TWindow? existingWindow = null;
            try
            {
                var app = System.Windows.Application.Current;
                // Without a running Application there is no window list to search.
                if (app == null)
                {
                    return false;
                }

                // Application.Windows may only be read on the dispatcher thread, so calls from
                // other threads are marshalled through Invoke.
                if (app.Dispatcher.CheckAccess())
                {
                    existingWindow = app.Windows.OfType<TWindow>().FirstOrDefault();
                }
                else
                {
                    existingWindow = app.Dispatcher.Invoke(() => app.Windows.OfType<TWindow>().FirstOrDefault());
                }

                if (existingWindow != null)
                {
                    // Activation changes window state, so it is marshalled the same way as the
                    // lookup.
                    if (app.Dispatcher.CheckAccess())
                    {
                        ActivateWindow();
                    }
                    else
                    {
                        app.Dispatcher.Invoke(ActivateWindow);
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "{WindowType} penceresi aranırken/odaklanırken istisna oluştu", typeof(TWindow).Name);
            }

            return false;

            // Runs only after existingWindow has been found non-null, which is why it can be
            // dereferenced here.
            void ActivateWindow()
            {
                configure?.Invoke(existingWindow!);

                // A minimized window is restored to defaultState: Maximized unless the caller
                // passes Normal.
                if (existingWindow!.WindowState == WindowState.Minimized)
                {
                    existingWindow.WindowState = defaultState;
                }

                if (!existingWindow.IsVisible)
                {
                    existingWindow.Show();
                }

                existingWindow.Activate();
                existingWindow.Focus();
                // Setting Topmost on and then off raises the window above other windows without
                // leaving it pinned on top.
                existingWindow.Topmost = true;
                existingWindow.Topmost = false;
            }
        }

        /// <summary>
        /// Opens the import window or focuses the one already open. A reused window receives the
        /// current project only when one is selected, so it keeps its own project otherwise. A new
        /// window receives the current name even when it is null.
        /// </summary>
        [RelayCommand]
        private void ImportExcel()
        {
            StatusMessage = "Excel import ekranı açılıyor...";
            Log.Information("Excel içe aktarma butonu tıklandı");

            try
            {
                // The lambda runs on the existing window before it is activated.
                if (TryActivateExistingWindow<ImportWindow>(importWindow =>
                {
                    if (importWindow.DataContext is ImportViewModel vm && !string.IsNullOrEmpty(CurrentProjectName))
                    {
                        vm.CurrentProjectName = CurrentProjectName;
                    }
                }))
                {
                    StatusMessage = "İçe aktarma ekranına odaklanıldı.";
                    return;
                }

                // GetRequiredService throws if the window type is not registered. The exception is
                // caught below and reported in the status bar.
                var importWindow = _serviceProvider.GetRequiredService<ImportWindow>();

                if (importWindow.DataContext is ImportViewModel viewModel)
                {
                    viewModel.CurrentProjectName = CurrentProjectName;
                }

                // New import windows open maximized. Reused ones keep their size unless they were
                // minimized.
                importWindow.WindowState = WindowState.Maximized;
                importWindow.Show();

                // The opening message is reset once the window has been shown.
                StatusMessage = "Hazır";
            }
            catch (Exception ex)
            {
                // Any error from the lookup, creation or show ends here.
                Log.Error(ex, "Import penceresi açılırken hata oluştu");
                StatusMessage = "Hata: Import penceresi açılamadı";
            }
        }

        /// <summary>
        /// The date range is fitted to the new project first, so the dashboard builds its filter
        /// bounds from the fitted dates. The caller does not await this method, so failures are
        /// logged here.
        /// </summary>
        private async Task SwitchProjectAsync(string? projectName)
        {
            try
            {
                await LoadQueryDateRangeFromDatabaseAsync();
                await LoadDashboardDataAsync();
                Log.Information("Aktif proje değiştirildi: {ProjectName}", projectName ?? "Tümü");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Proje değiştirilirken hata oluştu");
            }
        }

        /// <summary>
        /// Called by the generated setter after the new value has been stored. It is ignored before
        /// initialization because InitializeAsync runs the same loads itself.
        /// </summary>
        partial void OnCurrentProjectNameChanged(string? value)
        {
            if (!IsInitialized) return;
            // Not awaited, so the setter returns at once. Overlapping runs are sorted out by the
            // dashboard's cancellation source.
            _ = SwitchProjectAsync(value);
        }

        /// <summary>
        /// Switching the filter on or off changes the counts either way, so the dashboard always
        /// reloads. The full current filter is saved and broadcast so other screens can apply the
        /// same range.
        /// </summary>
        partial void OnIsDateFilterEnabledChanged(bool value)
        {
            if (_isInitializingSettings || !IsInitialized) return;
            _settingsService.UpdateGlobalDateTimeFilter(value, StartDate, EndDate, StartTimeText, EndTimeText);
            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new Messages.DateFilterChangedMessage(
                value, StartDate, EndDate, StartTimeText, EndTimeText));
            _ = LoadDashboardDataAsync();
        }

        /// <summary>
        /// Handles an edited start date. An out-of-range value is replaced by the nearest project
        /// bound and the method returns at once. The replacing assignment re-enters this hook with
        /// an in-range value, which is the one saved and broadcast. Example: project data starts 1
        /// March and the user picks 20 February. StartDate becomes 1 March, and the second pass
        /// saves 1 March.
        /// </summary>
        partial void OnStartDateChanged(System.DateTime? value)
        {
            if (_isInitializingSettings || !IsInitialized) return;

            // Clamping applies only when the project bounds are known. A cleared (null) date skips
            // clamping and is saved as null.
            if (value.HasValue && ProjectMinDate.HasValue && value.Value < ProjectMinDate.Value)
            {
                StartDate = ProjectMinDate.Value;
                return;
            }
            if (value.HasValue && ProjectMaxDate.HasValue && value.Value > ProjectMaxDate.Value)
            {
                StartDate = ProjectMaxDate.Value;
                return;
            }

            // The new value is passed explicitly, together with the other filter fields as they
            // are now.
            _settingsService.UpdateGlobalDateTimeFilter(IsDateFilterEnabled, value, EndDate, StartTimeText, EndTimeText);
            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new Messages.DateFilterChangedMessage(
                IsDateFilterEnabled, value, EndDate, StartTimeText, EndTimeText));
            // When the filter is off, dates do not affect the counts, so no reload is needed.
            if (IsDateFilterEnabled) _ = LoadDashboardDataAsync();
        }

        /// <summary>
        /// Same flow as the start date hook: out-of-range values are replaced by the nearest bound,
        /// and the in-range value that re-enters the hook is what gets saved and broadcast.
        /// </summary>
        partial void OnEndDateChanged(System.DateTime? value)
        {
            if (_isInitializingSettings || !IsInitialized) return;

            if (value.HasValue && ProjectMinDate.HasValue && value.Value < ProjectMinDate.Value)
            {
                EndDate = ProjectMinDate.Value;
                return;
            }
            if (value.HasValue && ProjectMaxDate.HasValue && value.Value > ProjectMaxDate.Value)
            {
                EndDate = ProjectMaxDate.Value;
                return;
            }

            _settingsService.UpdateGlobalDateTimeFilter(IsDateFilterEnabled, StartDate, value, StartTimeText, EndTimeText);
            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new Messages.DateFilterChangedMessage(
                IsDateFilterEnabled, StartDate, value, StartTimeText, EndTimeText));
            if (IsDateFilterEnabled) _ = LoadDashboardDataAsync();
        }

        /// <summary>
        /// Time text is saved and broadcast as typed. Text that cannot be parsed takes effect only
        /// as the default time when the dashboard builds its bounds.
        /// </summary>
        partial void OnStartTimeTextChanged(string value)
        {
            if (_isInitializingSettings || !IsInitialized) return;
            _settingsService.UpdateGlobalDateTimeFilter(IsDateFilterEnabled, StartDate, EndDate, value, EndTimeText);
            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new Messages.DateFilterChangedMessage(
                IsDateFilterEnabled, StartDate, EndDate, value, EndTimeText));
            if (IsDateFilterEnabled) _ = LoadDashboardDataAsync();
        }

        /// <summary>
        /// Same flow as the start time hook, for the end time.
        /// </summary>
        partial void OnEndTimeTextChanged(string value)
        {
            if (_isInitializingSettings || !IsInitialized) return;
            _settingsService.UpdateGlobalDateTimeFilter(IsDateFilterEnabled, StartDate, EndDate, StartTimeText, value);
            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new Messages.DateFilterChangedMessage(
                IsDateFilterEnabled, StartDate, EndDate, StartTimeText, value));
            if (IsDateFilterEnabled) _ = LoadDashboardDataAsync();
        }

        /// <summary>
        /// Proje yönetim ekranını açar
        /// </summary>
        [RelayCommand]
        private void OpenProjectManagement()
        {
            // Opens the settings window on tab 0. The shared settings window type serves both this
            // command and OpenSettings. On both paths the project list of the settings view model
            // is reloaded without waiting. A reused window that is minimized is restored to Normal
            // size rather than maximized.
            StatusMessage = "Sistem ve proje yönetim ekranı açılıyor...";
            Log.Information("Sistem ve proje yönetim merkezi açılıyor");

            try
            {
                if (TryActivateExistingWindow<SettingsWindow>(settingsWindow =>
                {
                    if (settingsWindow.DataContext is SettingsViewModel vm)
                    {
                        vm.SelectedTabIndex = 0; // Proje Yönetimi sekmesi
                        // Reloaded on each focus, so the list reflects projects added since the
                        // window first opened.
                        _ = vm.ProjectManager.LoadProjectsAsync();
                    }
                }, WindowState.Normal))
                {
                    StatusMessage = "Proje yönetim ekranına odaklanıldı.";
                    return;
                }

                var settingsWindow = _serviceProvider.GetRequiredService<SettingsWindow>();
                
                if (settingsWindow.DataContext is SettingsViewModel viewModel)
                {
                    viewModel.SelectedTabIndex = 0; // Proje Yönetimi sekmesine seçili başlayacak
                    _ = viewModel.ProjectManager.LoadProjectsAsync();
                }
                
                // Show is modeless, so the main window stays usable. OpenSettings opens the same
                // window type as a modal dialog instead.
                settingsWindow.Show();
                StatusMessage = "Hazır";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Sistem ve proje yönetim merkezi açılırken hata oluştu");
                StatusMessage = "Hata: Proje yönetim ekranı açılamadı";
            }
        }

        /// <summary>
        /// Abone sorgulama ekranını açar
        /// </summary>
        [RelayCommand]
        private void OpenSubscriberQuery()
        {
            // Follows the same open-or-focus pattern as the import command. A reused window
            // receives the project only when one is selected; a new window receives it even when
            // it is null.
            StatusMessage = "Abone sorgulama ekranı açılıyor...";
            Log.Information("Abone sorgulama penceresi açılıyor");

            try
            {
                if (TryActivateExistingWindow<SubscriberQueryWindow>(subscriberQueryWindow =>
                {
                    if (subscriberQueryWindow.DataContext is SubscriberQueryViewModel vm && !string.IsNullOrEmpty(CurrentProjectName))
                    {
                        vm.CurrentProjectName = CurrentProjectName;
                    }
                }))
                {
                    StatusMessage = "Abone sorgulama ekranına odaklanıldı.";
                    return;
                }

                var subscriberQueryWindow = _serviceProvider.GetRequiredService<SubscriberQueryWindow>();
                
                // ViewModel'e proje adını aktar
                if (subscriberQueryWindow.DataContext is SubscriberQueryViewModel viewModel)
                {
                    viewModel.CurrentProjectName = CurrentProjectName;
                }

                // New windows open maximized. The reuse path uses the helper's default, which also
                // maximizes a minimized window.
                subscriberQueryWindow.WindowState = WindowState.Maximized;
                subscriberQueryWindow.Show();
                StatusMessage = "Hazır";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Abone sorgulama penceresi açılırken hata oluştu");
                StatusMessage = "Hata: Abone sorgulama penceresi açılamadı";
            }
        }

        /// <summary>
        /// Export penceresini açar
        /// </summary>
        [RelayCommand]
        private void OpenExportView()
        {
            // Same open-or-focus pattern for the export window, with the same rule for passing the
            // selected project.
            StatusMessage = "Raporlama ekranı açılıyor...";
            Log.Information("Export penceresi açılıyor");

            try
            {
                if (TryActivateExistingWindow<ExportWindow>(exportWindow =>
                {
                    if (exportWindow.DataContext is ExportViewModel vm && !string.IsNullOrEmpty(CurrentProjectName))
                    {
                        vm.CurrentProjectName = CurrentProjectName;
                    }
                }))
                {
                    StatusMessage = "Raporlama ekranına odaklanıldı.";
                    return;
                }

                var exportWindow = _serviceProvider.GetRequiredService<ExportWindow>();
                
                if (exportWindow.DataContext is ExportViewModel viewModel)
                {
                    viewModel.CurrentProjectName = CurrentProjectName;
                }

                exportWindow.WindowState = WindowState.Maximized;
                exportWindow.Show();
                StatusMessage = "Hazır";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Export penceresi açılırken hata oluştu");
                StatusMessage = "Hata: Export penceresi açılamadı";
            }
        }

        /// <summary>
        /// Karşılıklı Temas Analizi ekranını açar (Tüm analizleri listeler)
        /// </summary>
        [RelayCommand]
        private void OpenContactAnalysis()
        {
            // Here the project is handed over through the window's SetCurrentProject method, even
            // when it is null, on both paths.
            StatusMessage = "Karşılıklı temas analizi ekranı açılıyor...";
            Log.Information("Karşılıklı temas analizi penceresi açılıyor");

            try
            {
                if (TryActivateExistingWindow<ContactAnalysisWindow>(contactAnalysisWindow =>
                {
                    contactAnalysisWindow.SetCurrentProject(CurrentProjectName);
                }))
                {
                    StatusMessage = "Analizler ekranına odaklanıldı.";
                    return;
                }

                // App.GetService may return null. In that case nothing is shown, yet the status
                // still returns to ready.
                var window = App.GetService<ContactAnalysisWindow>();
                if (window != null)
                {
                    window.SetCurrentProject(CurrentProjectName);
                    window.WindowState = WindowState.Maximized;
                    window.Show();
                }
                StatusMessage = "Hazır";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Karşılıklı temas analizi penceresi açılırken hata oluştu");
                StatusMessage = "Hata: Karşılıklı temas analizi penceresi açılamadı";
            }
        }

        /// <summary>
        /// Ortak IMEI Analizi ekranını açar
        /// </summary>
        [RelayCommand]
        private void OpenSharedImeiAnalysis()
        {
            // Same pattern for the shared IMEI window. The new window is resolved through
            // App.GetService and skipped if that returns null.
            StatusMessage = "Ortak IMEI analizi ekranı açılıyor...";
            Log.Information("Ortak IMEI analizi penceresi açılıyor");

            try
            {
                if (TryActivateExistingWindow<SharedImeiWindow>(sharedImeiWindow =>
                {
                    if (sharedImeiWindow.DataContext is SharedImeiViewModel vm && !string.IsNullOrEmpty(CurrentProjectName))
                    {
                        vm.CurrentProjectName = CurrentProjectName;
                    }
                }))
                {
                    StatusMessage = "Ortak IMEI analizi ekranına odaklanıldı.";
                    return;
                }

                var window = App.GetService<SharedImeiWindow>();
                if (window != null)
                {
                    // A new window receives the project even when it is null; a reused one only
                    // when a project is selected.
                    if (window.DataContext is SharedImeiViewModel vm)
                    {
                        vm.CurrentProjectName = CurrentProjectName;
                    }
                    window.WindowState = WindowState.Maximized;
                    window.Show();
                }
                StatusMessage = "Hazır";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ortak IMEI analizi penceresi açılırken hata oluştu");
                StatusMessage = "Hata: Ortak IMEI analizi penceresi açılamadı";
            }
        }

        /// <summary>
        /// Kişi İletişim Analizi (Network & N-ci Derece) ekranını açar
        /// </summary>
        [RelayCommand]
        private void OpenNetworkContactAnalysis()
        {
            // Same pattern for the network contact window, with the same null-tolerant resolution
            // and project hand-over.
            StatusMessage = "Kişi İletişim analizi ekranı açılıyor...";
            Log.Information("Kişi İletişim analizi penceresi açılıyor");

            try
            {
                if (TryActivateExistingWindow<NetworkContactWindow>(networkContactWindow =>
                {
                    if (networkContactWindow.DataContext is NetworkContactViewModel vm && !string.IsNullOrEmpty(CurrentProjectName))
                    {
                        vm.CurrentProjectName = CurrentProjectName;
                    }
                }))
                {
                    StatusMessage = "Kişi İletişim analizi ekranına odaklanıldı.";
                    return;
                }

                var window = App.GetService<NetworkContactWindow>();
                if (window != null)
                {
                    if (window.DataContext is NetworkContactViewModel vm)
                    {
                        vm.CurrentProjectName = CurrentProjectName;
                    }
                    window.WindowState = WindowState.Maximized;
                    window.Show();
                }
                StatusMessage = "Hazır";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Kişi İletişim analizi penceresi açılırken hata oluştu");
                StatusMessage = "Hata: Kişi İletişim analizi penceresi açılamadı";
            }
        }

        /// <summary>
        /// Lokasyon Ortaklık Analizi (Co-Lokasyon) ekranını açar
        /// </summary>
        [RelayCommand]
        private void OpenCoLocationAnalysis()
        {
            // Besides the project, this window also receives the global start and end dates, each
            // only when set. The time texts are not passed.
            StatusMessage = "Lokasyon ortaklık analizi ekranı açılıyor...";
            Log.Information("Lokasyon ortaklık analizi penceresi açılıyor");

            try
            {
                if (TryActivateExistingWindow<CoLocationWindow>(coLocationWindow =>
                {
                    if (coLocationWindow.DataContext is CoLocationViewModel vm)
                    {
                        if (!string.IsNullOrEmpty(CurrentProjectName))
                        {
                            vm.CurrentProjectName = CurrentProjectName;
                        }
                        if (StartDate.HasValue)
                        {
                            // Only the day value is copied. The receiving view model's own time
                            // handling applies from there.
                            vm.StartDate = StartDate.Value;
                        }
                        if (EndDate.HasValue)
                        {
                            vm.EndDate = EndDate.Value;
                        }
                    }
                }))
                {
                    StatusMessage = "Lokasyon ortaklık analizi ekranına odaklanıldı.";
                    return;
                }

                var window = App.GetService<CoLocationWindow>();
                if (window != null)
                {
                    if (window.DataContext is CoLocationViewModel vm)
                    {
                        // A new window takes the name even when it is null. Its dates are left as
                        // the window set them when the global dates are empty.
                        vm.CurrentProjectName = CurrentProjectName;
                        if (StartDate.HasValue) vm.StartDate = StartDate.Value;
                        if (EndDate.HasValue) vm.EndDate = EndDate.Value;
                    }
                    window.WindowState = WindowState.Maximized;
                    window.Show();
                }
                StatusMessage = "Hazır";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Lokasyon ortaklık analizi penceresi açılırken hata oluştu");
                StatusMessage = "Hata: Lokasyon ortaklık analizi penceresi açılamadı";
            }
        }

        /// <summary>
        /// Coğrafi Harita & Güzergah Analizi penceresini açar
        /// </summary>
        [RelayCommand]
        private void OpenGeoMapAnalysis()
        {
            // Same hand-over as the co-location command: the project, plus the start and end dates
            // when they are set.
            StatusMessage = "Coğrafi Harita & Güzergah Analizi ekranı açılıyor...";
            Log.Information("Coğrafi Harita & Güzergah Analizi penceresi açılıyor");

            try
            {
                if (TryActivateExistingWindow<GeoMapWindow>(geoWindow =>
                {
                    if (geoWindow.DataContext is GeoMapViewModel vm)
                    {
                        if (!string.IsNullOrEmpty(CurrentProjectName))
                        {
                            vm.CurrentProjectName = CurrentProjectName;
                        }
                        if (StartDate.HasValue)
                        {
                            vm.StartDate = StartDate.Value;
                        }
                        if (EndDate.HasValue)
                        {
                            vm.EndDate = EndDate.Value;
                        }
                    }
                }))
                {
                    StatusMessage = "Coğrafi Harita & Güzergah Analizi ekranına odaklanıldı.";
                    return;
                }

                var window = App.GetService<GeoMapWindow>();
                if (window != null)
                {
                    if (window.DataContext is GeoMapViewModel vm)
                    {
                        // Mirrors the reuse path, except that the name is passed even when it is
                        // null.
                        vm.CurrentProjectName = CurrentProjectName;
                        if (StartDate.HasValue) vm.StartDate = StartDate.Value;
                        if (EndDate.HasValue) vm.EndDate = EndDate.Value;
                    }
                    window.WindowState = WindowState.Maximized;
                    window.Show();
                }
                StatusMessage = "Hazır";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Coğrafi Harita & Güzergah Analizi penceresi açılırken hata oluştu");
                StatusMessage = "Hata: Harita analizi penceresi açılamadı";
            }
        }

        /// <summary>
        /// Abone Hızlı Seçim ve Kopyalama Aracını açar (Telegram toplu abone analizi)
        /// </summary>
        [RelayCommand]
        private void OpenSubscriberQuickTool()
        {
            // Reused windows restore to Normal size. New ones are not maximized and get the main
            // window as Owner, so in WPF they stay above it and minimize along with it.
            StatusMessage = "Abone hızlı seçim ve kopyalama aracı açılıyor...";
            Log.Information("Abone hızlı seçim ve kopyalama aracı açılıyor");

            try
            {
                if (TryActivateExistingWindow<SubscriberQuickToolWindow>(window =>
                {
                    if (window.DataContext is SubscriberQuickToolViewModel vm && !string.IsNullOrEmpty(CurrentProjectName))
                    {
                        vm.CurrentProjectName = CurrentProjectName;
                    }
                }, WindowState.Normal))
                {
                    StatusMessage = "Abone hızlı seçim aracına odaklanıldı.";
                    return;
                }

                var window = _serviceProvider.GetRequiredService<SubscriberQuickToolWindow>();

                if (window.DataContext is SubscriberQuickToolViewModel viewModel)
                {
                    viewModel.CurrentProjectName = CurrentProjectName;
                }

                // Application.Current.MainWindow is the owner whenever this command runs.
                window.Owner = Application.Current.MainWindow;
                window.Show();
                StatusMessage = "Hazır";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Abone hızlı seçim aracı açılırken hata oluştu");
                StatusMessage = "Hata: Abone hızlı seçim aracı açılamadı";
            }
        }

        /// <summary>
        /// Menüyü aç/kapat
        /// </summary>
        [RelayCommand]
        private void ToggleMenu()
        {
            // Only flips the flag. The view's bindings decide how the menu width follows.
            IsMenuExpanded = !IsMenuExpanded;
            Log.Debug("Menü durumu değiştirildi: {IsExpanded}", IsMenuExpanded);
        }

        /// <summary>
        /// Uygulamadan çıkış
        /// </summary>
        [RelayCommand]
        private void Exit()
        {
            // Asks for confirmation and stops on any answer other than Yes. On Yes it calls
            // Shutdown, which ends the WPF application.
            try
            {
                var result = System.Windows.MessageBox.Show(
                    "Uygulamadan çıkmak istediğinize emin misiniz?",
                    "Çıkış",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);

                if (result != System.Windows.MessageBoxResult.Yes)
                {
                    Log.Debug("Kullanıcı çıkışı iptal etti");
                    return;
                }

                Log.Information("Uygulama kapatılıyor...");
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Çıkış hatası");
                // Errors during shutdown are shown directly in a message box, because the status
                // bar may no longer be visible.
                System.Windows.MessageBox.Show(
                    "Uygulama kapatılırken hata oluştu:\n" + ex.Message,
                    "Hata",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Oturumu kapatır (uygulamadan çıkış)
        /// </summary>
        [RelayCommand]
        private void Logout()
        {
            // Çıkış yap komutu
            Exit();
        }
        /// <summary>
        /// Ayarlar ekranını açar
        /// </summary>
        [RelayCommand]
        private void OpenSettings()
        {
            // Opens the settings window on tab 1. Unlike the project management command, a new
            // window opens with ShowDialog, which blocks this command and input to other windows
            // until it closes. A window that is already open, from either command, is only
            // switched to tab 1 and focused.
            try
            {
                if (TryActivateExistingWindow<SettingsWindow>(settingsWindow =>
                {
                    if (settingsWindow.DataContext is SettingsViewModel vm)
                    {
                        vm.SelectedTabIndex = 1; // Uygulama Ayarlarına geç
                    }
                }, WindowState.Normal))
                {
                    StatusMessage = "Ayarlar ekranına odaklanıldı.";
                    return;
                }

                var settingsWindow = _serviceProvider.GetRequiredService<SettingsWindow>();
                
                if (settingsWindow.DataContext is SettingsViewModel viewModel)
                {
                    viewModel.SelectedTabIndex = 1; // Uygulama Ayarları sekmesi
                }
                
                // Returns only after the dialog closes.
                settingsWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ayarlar penceresi açılırken hata oluştu");
                System.Windows.MessageBox.Show("Ayarlar penceresi açılırken bir hata oluştu.", "Hata", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Requires two separate Yes answers; any other answer returns without changing anything.
        /// Before the reset runs, IsLoading and the status are set so the user sees that work has
        /// started.
        /// </summary>
        [RelayCommand]
        private async Task ClearDatabaseAsync()
        {
            var result = System.Windows.MessageBox.Show(
                "DİKKAT: Veritabanındaki TÜM projeler, abone kayıtları, GSM aramaları, SMS ve internet verileri kalıcı olarak silinecektir!\n\n" +
                "Veritabanı dosyası tamamen silinecek ve uygulama temiz bir veritabanı ile otomatik olarak yeniden başlatılacaktır.\n\n" +
                "Devam etmek istiyor musunuz?",
                "Tüm Verileri Sıfırlama (1/2)",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            var secondResult = System.Windows.MessageBox.Show(
                "GERÇEKTEN EMİN MİSİNİZ?\n\n" +
                "Bu işlem geri alınamaz. Veritabanı dosyası silinerek program yeniden başlatılacaktır.",
                "Son Onay - Veritabanını Sıfırla ve Yeniden Başlat (2/2)",
                MessageBoxButton.YesNo,
                MessageBoxImage.Error);

            if (secondResult != MessageBoxResult.Yes)
                return;

            IsLoading = true;
            StatusMessage = "⏳ Veritabanı sıfırlanıyor ve uygulama yeniden başlatılıyor...";

            // The short delay yields to the dispatcher so the new status and busy indicator are
            // drawn before the synchronous reset call runs. On success IsLoading is left set. It
            // is cleared only in the failure path below.
            try
            {
                // UI thread'ini nefes alması için kısa bir bekleme ekle
                await Task.Delay(100);
                
                // Veritabanı dosyasını sil ve yeniden başlat
                GartaTro.UI.Services.Security.DatabaseSecurityService.ResetDatabaseAndRestart();
            }
            catch (Exception ex)
            {
                // On failure the error appears both in the status bar and in a message box, and
                // the busy indicator is turned off.
                StatusMessage = "❌ Sıfırlama hatası: " + ex.Message;
                Log.Error(ex, "Veritabanı sıfırlanırken hata oluştu");
                System.Windows.MessageBox.Show("Veritabanı sıfırlanırken bir hata oluştu:\n" + ex.Message, "Hata", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                IsLoading = false;
            }
        }

        /// <summary>
        /// Returns a nullable date instead of a bool with an out value. It tries the dotted and ISO
        /// patterns with a null provider, so the current culture applies, and it does not trim the
        /// input. It then falls back to DateTime.TryParse. Null or empty input returns null, and so
        /// does input that none of the attempts accept.
        /// </summary>
        private static DateTime? TryParseDate(string? dateStr)
        {
            if (string.IsNullOrEmpty(dateStr))
                return null;

            // Only dotted and ISO layouts are tried exactly; slash and dash forms can succeed only
            // through the culture-dependent fallback.
            string[] formats = { "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd" };
            
            foreach (var format in formats)
            {
                if (DateTime.TryParseExact(dateStr, format, null, System.Globalization.DateTimeStyles.None, out var date))
                    return date;
            }
            
            if (DateTime.TryParse(dateStr, out var parsed))
                return parsed;
                
            return null;
        }
    }
}
