/*
 * Drives a WPF screen that analyses a project's call and message records in several tabs: a
 * two-number mutual-contact analysis, a many-number network analysis that also builds a graph
 * payload, and an activity timeline with column filters and Excel export. It also shows progress
 * for two child view models. InitializeAsync loads the project date range and then the subscriber
 * lists, and that list fills the subscriber, network and timeline pickers. Choosing a subscriber
 * loads the numbers that subscriber talked to; picking one of those enables AnalyzeContactsAsync,
 * whose matched records are searched and paged in memory. Loads that read the database context, or
 * call the mutual analysis service, wait on one semaphore. The date filter is kept in step with
 * the settings service and with DateFilterChangedMessage broadcasts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using GartaTro.UI.Helpers;
using GartaTro.UI.Messages;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Models.ContactAnalysis;
using GartaTro.UI.Services;
using GartaTro.UI.Services.Analysis;
using GartaTro.UI.Services.ContactAnalysis;
using GartaTro.UI.Services.Export;
using GartaTro.UI.Services.Excel;

namespace GartaTro.UI.ViewModels;

/// <summary>
/// Karşılıklı temas analizi ViewModel
/// HTS sistemindeki arama alanı mantığı: Önce abone → sonra aboneyle görüşen numaralar
/// </summary>
public class ContactAnalysisViewModel : INotifyPropertyChanged, IRecipient<DateFilterChangedMessage>
{
    private readonly MutualContactAnalysisService _analysisService;
    /// <summary>
    /// Every method here that reads this context, and the two that call _analysisService, first
    /// wait on _dbContextLock, so these loads run one at a time; an EF Core context does not allow
    /// overlapping operations.
    /// </summary>
    private readonly HtsDbContext _context;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Both services are optional constructor arguments. AnalyzeNetworkAsync and LoadTimelineAsync
    /// test for null and report the problem instead of running.
    /// </summary>
    private readonly INetworkContactAnalysisService? _networkContactService;
    private readonly ITimelineAnalysisService? _timelineService;
    
    // Seçili öğeler
    private PhoneNumberItem? _selectedSubscriber;
    private PhoneNumberItem? _selectedContact;
    
    // Numara bilgileri (SelectedSubscriber/SelectedContact null ise fallback)
    private string _phoneNumber1 = string.Empty;
    /// <summary>
    /// Raw text of the two pickers. When SelectedSubscriber or SelectedContact is null, CanAnalyze
    /// and AnalyzeContactsAsync strip this text to digits with CleanPhoneNumber and use the result
    /// as the number.
    /// </summary>
    private string _phoneNumber2 = string.Empty;
    
    private Subscriber? _subscriber1Info;
    private Subscriber? _subscriber2Info;
    private string _searchText = string.Empty;
    private bool _isLoading;
    private int _totalRecords;
    private int _currentPage = 1;
    private int _pageSize = 50; // RecordsGrid ile aynı: 50 kayıt/sayfa
    private string _statusMessage = "Önce bir abone seçin, sonra o aboneyle görüşen numaralardan birini seçin";
    /// <summary>
    /// Set while code writes the picker text itself, for example when a selection copies its
    /// DisplayName into PhoneNumber1. While it is true, the text setters skip list filtering and
    /// SelectedSubscriber skips loading contacts, so updates made by code neither narrow the lists
    /// nor start a second load.
    /// </summary>
    private bool _isInternalUpdating = false;
    
    // Şebeke analiz durumları
    private bool _isNetworkLoading;
    private bool _noResultsFound;
    private bool _networkNoResultsFound;
    private int _selectedTabIndex;
    private string _networkSubscriberSearchText = string.Empty;
    private string _manualNumberInput = string.Empty;
    private string _targetNumbersInput = string.Empty;
    private string _networkStatusMessage = "Analiz edilecek numaraları seçin veya girin.";
    
    // Zaman tüneli analiz durumları
    private DateTime? _timelineStartDate;
    private DateTime? _timelineEndDate;
    private string _timelineStartTimeText = "00:00";
    private string _timelineEndTimeText = "23:59";
    private bool _isTimelineLoading;
    private int _timelineProgressPercentage;
    private string _timelineProgressText = string.Empty;
    private string _timelineStatusMessage = "Zaman tüneli verilerini yüklemek için 'Zaman Tünelini Getir' butonuna tıklayın.";
    private bool _timelineNoResultsFound;

    // Zaman tüneli başlık filtreleme özellikleri
    private string _timelineFilteredCountText = "0 Kayıt";
    private string _timelineFilterDate = string.Empty;
    private string _timelineFilterSubscriber = string.Empty;
    private string _timelineFilterPhone = string.Empty;
    private string _timelineFilterRecordType = string.Empty;
    private string _timelineFilterDescription = string.Empty;
    private string _timelineFilterDuration = string.Empty;
    private string _timelineFilterLocation = string.Empty;
    private string _timelineFilterBaseStation = string.Empty;
    /// <summary>
    /// Complete result of the last timeline load. Column filters run against this list and write
    /// into FilteredTimelineRecords, so clearing a filter brings rows back without a new query.
    /// </summary>
    private List<TimelineRecord> _allTimelineRecords = new();
    private PhoneNumberItem? _selectedTimelineSubscriber;
    private RangeObservableCollection<TimelineRecord> _filteredTimelineRecords = new();
    
    // Orijinal abone listeleri (filtreleme için), grid'de sadece filtrelenmiş liste gösteriliyor
    private readonly List<SubscriberSelectableItem> _allNetworkSubscribers = new();
    /// <summary>
    /// Filled next to _allNetworkSubscribers from the same merged subscriber list. Both keep the
    /// full set, while the bound collections may show only a filtered part.
    /// </summary>
    private readonly List<SubscriberSelectableItem> _allTimelineSubscribers = new();
    
    // DbContext için lock
    private readonly SemaphoreSlim _dbContextLock = new(1, 1);
    
    // Tüm abonelerin orijinal listesi (filtreleme için, HTS sistemindeki gibi)
    private readonly List<PhoneNumberItem> _allSubscribers = new();
    
    // Tüm rehber numaralarının orijinal listesi (filtreleme için)
    private readonly List<PhoneNumberItem> _allContacts = new();

    // Ortak kısımlar
    private string _progressTitle = "ANALİZ VE VERİ YÜKLENİYOR";
    private int _progressPercentage;
    private string _progressStageText = string.Empty;
    private string _progressDetailText = string.Empty;
    private bool _isProgressIndeterminate;
    /// <summary>
    /// Cached OR of every loading flag in this class and in the two child view models.
    /// UpdateAnyLoadingState recomputes it, and the setter raises a change only when the value
    /// flips.
    /// </summary>
    private bool _isAnyLoading;
    private bool _isDateFilterEnabled;
    private DateTime? _startDate;
    private DateTime? _endDate;
    private string _startTimeText = "00:00";
    private string _endTimeText = "23:59";
    /// <summary>
    /// Null until a project name is assigned. LoadPhoneNumberListsAsync treats null or empty as no
    /// project restriction.
    /// </summary>
    private string? _currentProjectName;
    private DateTime? _projectMinDate;
    private DateTime? _projectMaxDate;
    private int _totalCallCount;
    private string _totalDuration = "00:00:00";
    private int _callsFromSub1;
    private int _callsFromSub2;

    // Koleksiyonlar
    public RangeObservableCollection<NetworkContactResult> NetworkResults { get; } = new();
    public RangeObservableCollection<SubscriberSelectableItem> NetworkSubscribers { get; } = new();

    public CoLocationViewModel CoLocation { get; }
    public SharedImeiViewModel SharedImei { get; }

    /// <summary>
    /// Holds the last graph built by AnalyzeNetworkAsync. The setter raises a change only when a
    /// different payload instance is assigned.
    /// </summary>
    private NetworkGraphPayload? _currentNetworkGraph;
    public NetworkGraphPayload? CurrentNetworkGraph
    {
        get => _currentNetworkGraph;
        set { if (_currentNetworkGraph != value) { _currentNetworkGraph = value; OnPropertyChanged(nameof(CurrentNetworkGraph)); } }
    }

    /// <summary>
    /// Raised with the same payload right after CurrentNetworkGraph is set, so a listener can
    /// redraw without watching PropertyChanged.
    /// </summary>
    public event Action<NetworkGraphPayload>? NetworkGraphUpdated;
    /// <summary>
    /// Turns "HH:mm" or "HH:mm:ss" text into a time of day. Blank text, fewer than two parts, or a
    /// non-numeric hour or minute return defaultTime unchanged. Hours are clamped to 0–23, and
    /// minutes and seconds to 0–59, so with a zero-second default "25:70" becomes 23:59:00. Parts
    /// after the seconds are ignored.
    /// </summary>
    private static TimeSpan ParseTimeSpan(string timeText, TimeSpan defaultTime)
    {
        if (string.IsNullOrWhiteSpace(timeText))
        {
            return defaultTime;
        }
        
        string trimmed = timeText.Trim();
        string[] parts = trimmed.Split(':');
        if (parts.Length >= 2)
        {
            if (int.TryParse(parts[0], out int hours) && int.TryParse(parts[1], out int minutes))
            {
                hours = Math.Clamp(hours, 0, 23);
                minutes = Math.Clamp(minutes, 0, 59);
                int seconds = 0;
                int milliseconds = 0;
                
                // When there is no seconds part that parses, the seconds and milliseconds of the
                // default are used if it has any. With the end default 23:59:59.999, "18:30"
                // becomes 18:30:59.999, so an end time given in minutes covers the whole minute;
                // with the start default 00:00:00 it stays 18:30:00.
                if (parts.Length >= 3 && int.TryParse(parts[2], out int parsedSeconds))
                {
                    seconds = Math.Clamp(parsedSeconds, 0, 59);
                }
                else
                {
                    // Saniye verilmezse varsayılan bitiş/başlangıç saniyelerini kullan
                    if (defaultTime.Seconds > 0 || defaultTime.Milliseconds > 0)
                    {
                        seconds = defaultTime.Seconds;
                        milliseconds = defaultTime.Milliseconds;
                    }
                }
                
                // Days are fixed at 0, so the result lies within one day and can be added to a
                // date's midnight.
                return new TimeSpan(0, hours, minutes, seconds, milliseconds);
            }
        }
        
        return defaultTime;
    }

    // Rehber numaraları (HTS sistemindeki gibi)
    public RangeObservableCollection<PhoneNumberItem> SubscriberList { get; set; }
    /// <summary>
    /// Holds the counterparts of the chosen subscriber and is bound to the second picker.
    /// LoadContactsForSubscriberAsync refills it together with _allContacts, and FilterContacts
    /// narrows it as PhoneNumber2 is typed.
    /// </summary>
    public RangeObservableCollection<PhoneNumberItem> ContactList { get; set; }
    
    // Abone 1 bilgileri (detaylı)
    public Subscriber? Subscriber1Info
    {
        get => _subscriber1Info;
        set
        {
            _subscriber1Info = value;
            OnPropertyChanged(nameof(Subscriber1Info));
        }
    }
    
    // Abone 2 bilgileri
    public Subscriber? Subscriber2Info
    {
        get => _subscriber2Info;
        set
        {
            _subscriber2Info = value;
            OnPropertyChanged(nameof(Subscriber2Info));
        }
    }
    
    // Abone 1 kayıtları (AKTİF/current list for DataGrid)
    public RangeObservableCollection<MutualContactRecord> RecordsSubscriber1 { get; set; }
    
    // Abone 2 kayıtları (AKTİF/current list for DataGrid)
    public RangeObservableCollection<MutualContactRecord> RecordsSubscriber2 { get; set; }
    
    // Eşleşmiş kayıtlar
    public RangeObservableCollection<MatchedContactRecord> MatchedRecords { get; set; }
    
    // TÜM kayıtlar (sayfalama için)
    private List<MutualContactRecord> AllRecordsSubscriber1 { get; set; }
    private List<MutualContactRecord> AllRecordsSubscriber2 { get; set; }
    /// <summary>
    /// Full matched result of the last mutual analysis. MatchedRecords holds only the current page
    /// of its searched subset. ExportToExcelCommand can execute only while this list is non-empty.
    /// </summary>
    private List<MatchedContactRecord> AllMatchedRecords { get; set; }
    
    // Zaman tüneli aktivite kayıtları
    public RangeObservableCollection<TimelineRecord> FilteredTimelineRecords
    {
        get => _filteredTimelineRecords;
        // The timeline code updates this collection in place with ReplaceAll and Clear. The setter
        // matters only if the instance itself is swapped.
        private set { _filteredTimelineRecords = value; OnPropertyChanged(nameof(FilteredTimelineRecords)); }
    }
    /// <summary>
    /// After LoadPhoneNumberListsAsync runs, its first entry has an empty PhoneNumber and stands
    /// for all project subscribers. LoadTimelineAsync treats an empty number as no
    /// single-subscriber choice.
    /// </summary>
    public RangeObservableCollection<PhoneNumberItem> TimelineSubscriberList { get; } = new();
    public RangeObservableCollection<SubscriberSelectableItem> TimelineSubscribers { get; } = new();

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (_isLoading != value)
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
                // Each loading-flag setter calls UpdateAnyLoadingState, so IsAnyLoading follows
                // whichever flag changed. The equality check keeps repeated assignments from
                // raising events.
                UpdateAnyLoadingState();
            }
        }
    }
    
    public bool IsNetworkLoading
    {
        get => _isNetworkLoading;
        set
        {
            if (_isNetworkLoading != value)
            {
                _isNetworkLoading = value;
                OnPropertyChanged(nameof(IsNetworkLoading));
                UpdateAnyLoadingState();
            }
        }
    }
    
    public bool IsTimelineLoading
    {
        get => _isTimelineLoading;
        set
        {
            if (_isTimelineLoading != value)
            {
                _isTimelineLoading = value;
                OnPropertyChanged(nameof(IsTimelineLoading));
                UpdateAnyLoadingState();
            }
        }
    }
    
    public bool IsAnyLoading
    {
        get => _isAnyLoading;
        private set
        {
            if (_isAnyLoading != value)
            {
                _isAnyLoading = value;
                OnPropertyChanged(nameof(IsAnyLoading));
            }
        }
    }

    public string ProgressTitle
    {
        get => _progressTitle;
        set { if (_progressTitle != value) { _progressTitle = value; OnPropertyChanged(nameof(ProgressTitle)); } }
    }

    public int ProgressPercentage
    {
        get => _progressPercentage;
        set { if (_progressPercentage != value) { _progressPercentage = value; OnPropertyChanged(nameof(ProgressPercentage)); } }
    }

    public string ProgressStageText
    {
        get => _progressStageText;
        set { if (_progressStageText != value) { _progressStageText = value; OnPropertyChanged(nameof(ProgressStageText)); } }
    }

    public string ProgressDetailText
    {
        get => _progressDetailText;
        set { if (_progressDetailText != value) { _progressDetailText = value; OnPropertyChanged(nameof(ProgressDetailText)); } }
    }

    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;
        set { if (_isProgressIndeterminate != value) { _isProgressIndeterminate = value; OnPropertyChanged(nameof(IsProgressIndeterminate)); } }
    }

    /// <summary>
    /// Sets the four progress values of the shared overlay in one call. Each property raises a
    /// change only if its value differs.
    /// </summary>
    public void UpdateProgress(int percentage, string stageText, string detailText, bool isIndeterminate = false)
    {
        ProgressPercentage = percentage;
        ProgressStageText = stageText;
        ProgressDetailText = detailText;
        IsProgressIndeterminate = isIndeterminate;
    }
    
    /// <summary>
    /// Combines this class's three flags with those of CoLocation and SharedImei; a null child
    /// counts as not loading. The child flags are re-read from the PropertyChanged handlers
    /// attached in the constructor.
    /// </summary>
    private void UpdateAnyLoadingState()
    {
        IsAnyLoading = IsLoading || IsNetworkLoading || IsTimelineLoading ||
                       (CoLocation?.IsLoading ?? false) ||
                       (SharedImei?.IsLoading ?? false) ||
                       (SharedImei?.IsTimelineLoading ?? false);
    }
    
    public bool NoResultsFound
    {
        get => _noResultsFound;
        set { _noResultsFound = value; OnPropertyChanged(nameof(NoResultsFound)); }
    }
    
    public bool NetworkNoResultsFound
    {
        get => _networkNoResultsFound;
        set { _networkNoResultsFound = value; OnPropertyChanged(nameof(NetworkNoResultsFound)); }
    }

    public string SearchText
    {
        get => _searchText;
        set { _searchText = value; OnPropertyChanged(nameof(SearchText)); }
    }
    
    /// <summary>
    /// No range check happens here; PreviousPage, NextPage and the command CanExecute delegates
    /// keep the value between 1 and TotalPages. The setter casts PreviousPageCommand and
    /// NextPageCommand to RelayCommand, so it must not run before the constructor has created them.
    /// It refreshes PageInfo and both buttons on every assignment.
    /// </summary>
    public int CurrentPage
    {
        get => _currentPage;
        set 
        { 
            _currentPage = value; 
            OnPropertyChanged(nameof(CurrentPage));
            OnPropertyChanged(nameof(PageInfo));
            ((RelayCommand)PreviousPageCommand).NotifyCanExecuteChanged();
            ((RelayCommand)NextPageCommand).NotifyCanExecuteChanged();
        }
    }
    
    public int PageSize
    {
        get => _pageSize;
        set 
        { 
            if (_pageSize != value)
            {
                _pageSize = value; 
                OnPropertyChanged(nameof(PageSize));
                // A new page size returns to the first page and rebuilds the visible page from the
                // records already loaded; no new query runs. Example: with 120 records, switching
                // from 50 to 100 shows records 1–100 on page 1 of 2.
                CurrentPage = 1; // Sayfayı başa al
                LoadPage(); // Mevcut veriyi yeni sayfa boyutuyla göster
            }
        }
    }
    
    /// <summary>
    /// Also raises TotalPages and PageInfo, which are derived from it. LoadPage sets it to the
    /// count left after the search filter, not to the full matched count.
    /// </summary>
    public int TotalRecords
    {
        get => _totalRecords;
        set 
        { 
            _totalRecords = value; 
            OnPropertyChanged(nameof(TotalRecords));
            OnPropertyChanged(nameof(TotalPages));
            OnPropertyChanged(nameof(PageInfo));
        }
    }
    
    /// <summary>
    /// Rounded up: 120 records at 50 per page give ceil(2.4) = 3 pages, and zero records give 0
    /// pages.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling((double)TotalRecords / PageSize);
    
    /// <summary>
    /// Math.Max shows at least one page, so an empty result reads "0 Kayıt - Sayfa 1/1" rather than
    /// "1/0".
    /// </summary>
    public string PageInfo => $"{TotalRecords} Kayıt - Sayfa {CurrentPage}/{Math.Max(1, TotalPages)}";

    public string StatusMessage
    {
        get => _statusMessage;
        set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); }
    }
    
    // Rehber olmayan numaraların listede gösterilip gösterilmeyeceği
    public bool ShowSubscribersWithoutContacts => _settingsService.GetSettings().ShowSubscribersWithoutContacts;
    
    // Eksik rehber kayıtlarını (444, 850 vb.) karşılıklı temas analizinden gizle
    public bool HideIncompleteRecords => _settingsService.GetSettings().HideIncompleteRecords;

    public bool IsDateFilterEnabled
    {
        get => _isDateFilterEnabled;
        // Every date-filter setter passes the full current filter to UpdateGlobalDateTimeFilter,
        // with the new value in its own position, so the settings service receives all five values
        // together.
        set { _isDateFilterEnabled = value; OnPropertyChanged(nameof(IsDateFilterEnabled)); _settingsService.UpdateGlobalDateTimeFilter(value, StartDate, EndDate, StartTimeText, EndTimeText); }
    }

    public DateTime? StartDate
    {
        get => _startDate;
        set
        {
            if (value.HasValue)
            {
                // A date outside the project range is moved to the nearest end of that range
                // before it is stored; a start two days after ProjectMaxDate becomes
                // ProjectMaxDate. With no range loaded, any value is kept. The clamped value, not
                // the one entered, goes to the settings service.
                if (ProjectMinDate.HasValue && value.Value < ProjectMinDate.Value) value = ProjectMinDate.Value;
                if (ProjectMaxDate.HasValue && value.Value > ProjectMaxDate.Value) value = ProjectMaxDate.Value;
            }
            _startDate = value;
            OnPropertyChanged(nameof(StartDate));
            _settingsService.UpdateGlobalDateTimeFilter(IsDateFilterEnabled, value, EndDate, StartTimeText, EndTimeText);
        }
    }

    /// <summary>
    /// Clamped to the project range in the same way as StartDate, then stored and passed on with
    /// the other filter values.
    /// </summary>
    public DateTime? EndDate
    {
        get => _endDate;
        set
        {
            if (value.HasValue)
            {
                if (ProjectMinDate.HasValue && value.Value < ProjectMinDate.Value) value = ProjectMinDate.Value;
                if (ProjectMaxDate.HasValue && value.Value > ProjectMaxDate.Value) value = ProjectMaxDate.Value;
            }
            _endDate = value;
            OnPropertyChanged(nameof(EndDate));
            _settingsService.UpdateGlobalDateTimeFilter(IsDateFilterEnabled, StartDate, value, StartTimeText, EndTimeText);
        }
    }

    /// <summary>
    /// Stored as typed; nothing is parsed here. The text goes to the settings service, and the
    /// analysis services receive it only when IsDateFilterEnabled is true.
    /// </summary>
    public string StartTimeText
    {
        get => _startTimeText;
        set { _startTimeText = value; OnPropertyChanged(nameof(StartTimeText)); _settingsService.UpdateGlobalDateTimeFilter(IsDateFilterEnabled, StartDate, EndDate, value, EndTimeText); }
    }

    public string EndTimeText
    {
        get => _endTimeText;
        set { _endTimeText = value; OnPropertyChanged(nameof(EndTimeText)); _settingsService.UpdateGlobalDateTimeFilter(IsDateFilterEnabled, StartDate, EndDate, StartTimeText, value); }
    }

    public string CurrentProjectName
    {
        // Returns the field as it is, which is null until a name has been set. LoadTimelineAsync
        // and ExportTimelineExcelAsync supply a fallback for that case.
        get => _currentProjectName!;
        set
        {
            if (_currentProjectName != value)
            {
                _currentProjectName = value;
                OnPropertyChanged(nameof(CurrentProjectName));
                // A change is pushed into both child view models so all tabs query the same
                // project. InitializeAsync assigns the name to them again before loading.
                if (CoLocation != null) CoLocation.CurrentProjectName = value;
                if (SharedImei != null) SharedImei.CurrentProjectName = value;
            }
        }
    }
    
    public DateTime? ProjectMinDate
    {
        get => _projectMinDate;
        set { if (_projectMinDate != value) { _projectMinDate = value; OnPropertyChanged(nameof(ProjectMinDate)); } }
    }
    
    public DateTime? ProjectMaxDate
    {
        get => _projectMaxDate;
        set { if (_projectMaxDate != value) { _projectMaxDate = value; OnPropertyChanged(nameof(ProjectMaxDate)); } }
    }
    
    /// <summary>
    /// Clamped to the project range like StartDate, but not written back to the settings service;
    /// it belongs to the timeline tab only.
    /// </summary>
    public DateTime? TimelineStartDate
    {
        get => _timelineStartDate;
        set
        {
            if (value.HasValue)
            {
                if (ProjectMinDate.HasValue && value.Value < ProjectMinDate.Value) value = ProjectMinDate.Value;
                if (ProjectMaxDate.HasValue && value.Value > ProjectMaxDate.Value) value = ProjectMaxDate.Value;
            }
            _timelineStartDate = value;
            OnPropertyChanged(nameof(TimelineStartDate));
        }
    }

    public DateTime? TimelineEndDate
    {
        get => _timelineEndDate;
        set
        {
            if (value.HasValue)
            {
                if (ProjectMinDate.HasValue && value.Value < ProjectMinDate.Value) value = ProjectMinDate.Value;
                if (ProjectMaxDate.HasValue && value.Value > ProjectMaxDate.Value) value = ProjectMaxDate.Value;
            }
            _timelineEndDate = value;
            OnPropertyChanged(nameof(TimelineEndDate));
        }
    }

    /// <summary>
    /// Parsed only when LoadTimelineAsync runs, through ParseTimeSpan with a 00:00 start default
    /// and a 23:59:59.999 end default.
    /// </summary>
    public string TimelineStartTimeText
    {
        get => _timelineStartTimeText;
        set { if (_timelineStartTimeText != value) { _timelineStartTimeText = value; OnPropertyChanged(nameof(TimelineStartTimeText)); } }
    }

    public string TimelineEndTimeText
    {
        get => _timelineEndTimeText;
        set { if (_timelineEndTimeText != value) { _timelineEndTimeText = value; OnPropertyChanged(nameof(TimelineEndTimeText)); } }
    }
    
    public int TimelineProgressPercentage
    {
        get => _timelineProgressPercentage;
        set { _timelineProgressPercentage = value; OnPropertyChanged(nameof(TimelineProgressPercentage)); }
    }
    
    public string TimelineProgressText
    {
        get => _timelineProgressText;
        set { _timelineProgressText = value; OnPropertyChanged(nameof(TimelineProgressText)); }
    }
    
    public string TimelineStatusMessage
    {
        get => _timelineStatusMessage;
        set { _timelineStatusMessage = value; OnPropertyChanged(nameof(TimelineStatusMessage)); }
    }
    
    public bool TimelineNoResultsFound
    {
        get => _timelineNoResultsFound;
        set { _timelineNoResultsFound = value; OnPropertyChanged(nameof(TimelineNoResultsFound)); }
    }

    public string TimelineFilteredCountText
    {
        get => _timelineFilteredCountText;
        set { _timelineFilteredCountText = value; OnPropertyChanged(nameof(TimelineFilteredCountText)); }
    }
    
    /// <summary>
    /// When this item has a non-empty number, LoadTimelineAsync loads only that number and ignores
    /// the checkbox list.
    /// </summary>
    public PhoneNumberItem? SelectedTimelineSubscriber
    {
        get => _selectedTimelineSubscriber;
        set { _selectedTimelineSubscriber = value; OnPropertyChanged(nameof(SelectedTimelineSubscriber)); }
    }
    
    /// <summary>
    /// The filter texts only store and announce their value. Rows are filtered again when
    /// ApplyTimelineFiltersCommand runs, not on each keystroke.
    /// </summary>
    public string TimelineFilterDate
    {
        get => _timelineFilterDate;
        set { if (_timelineFilterDate != value) { _timelineFilterDate = value; OnPropertyChanged(nameof(TimelineFilterDate)); } }
    }

    public string TimelineFilterSubscriber
    {
        get => _timelineFilterSubscriber;
        set { if (_timelineFilterSubscriber != value) { _timelineFilterSubscriber = value; OnPropertyChanged(nameof(TimelineFilterSubscriber)); } }
    }

    public string TimelineFilterPhone
    {
        get => _timelineFilterPhone;
        set { if (_timelineFilterPhone != value) { _timelineFilterPhone = value; OnPropertyChanged(nameof(TimelineFilterPhone)); } }
    }

    public string TimelineFilterRecordType
    {
        get => _timelineFilterRecordType;
        set { if (_timelineFilterRecordType != value) { _timelineFilterRecordType = value; OnPropertyChanged(nameof(TimelineFilterRecordType)); } }
    }

    public string TimelineFilterDescription
    {
        get => _timelineFilterDescription;
        set { if (_timelineFilterDescription != value) { _timelineFilterDescription = value; OnPropertyChanged(nameof(TimelineFilterDescription)); } }
    }

    public string TimelineFilterDuration
    {
        get => _timelineFilterDuration;
        set { if (_timelineFilterDuration != value) { _timelineFilterDuration = value; OnPropertyChanged(nameof(TimelineFilterDuration)); } }
    }

    public string TimelineFilterLocation
    {
        get => _timelineFilterLocation;
        set { if (_timelineFilterLocation != value) { _timelineFilterLocation = value; OnPropertyChanged(nameof(TimelineFilterLocation)); } }
    }

    public string TimelineFilterBaseStation
    {
        get => _timelineFilterBaseStation;
        set { if (_timelineFilterBaseStation != value) { _timelineFilterBaseStation = value; OnPropertyChanged(nameof(TimelineFilterBaseStation)); } }
    }

    /// <summary>
    /// TotalCallCount, TotalDuration and the two per-direction counts are written by
    /// AnalyzeContactsAsync and reset by ClearData.
    /// </summary>
    public int TotalCallCount
    {
        get => _totalCallCount;
        set { _totalCallCount = value; OnPropertyChanged(nameof(TotalCallCount)); }
    }
    
    public string TotalDuration
    {
        get => _totalDuration;
        set { _totalDuration = value; OnPropertyChanged(nameof(TotalDuration)); }
    }
    
    // Abone 1'in aradığı çağrı sayısı
    public int CallsFromSubscriber1
    {
        get => _callsFromSub1;
        set { _callsFromSub1 = value; OnPropertyChanged(nameof(CallsFromSubscriber1)); }
    }
    
    // Abone 2'nin aradığı çağrı sayısı
    public int CallsFromSubscriber2
    {
        get => _callsFromSub2;
        set { _callsFromSub2 = value; OnPropertyChanged(nameof(CallsFromSubscriber2)); }
    }

    /// <summary>
    /// The commands are created in the constructor. Several setters and methods cast them back to
    /// RelayCommand, AsyncRelayCommand or AsyncRelayCommand&lt;object?&gt; to refresh CanExecute,
    /// so the concrete types used there must stay as they are.
    /// </summary>
    public ICommand AnalyzeCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand PreviousPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand ExportToExcelCommand { get; }
    public ICommand AnalyzeNetworkCommand { get; }
    public ICommand SelectAllNetworkSubscribersCommand { get; }
    public ICommand DeselectAllNetworkSubscribersCommand { get; }
    public ICommand AddManualNumberCommand { get; }
    public ICommand NavigateToMutualContactCommand { get; }

    /// <summary>
    /// The network and timeline services are optional; the context, the analysis service and the
    /// settings service are used without null checks. Global date settings are read before the
    /// messenger registration, and the commands exist before the child PropertyChanged handlers are
    /// attached.
    /// </summary>
    public ContactAnalysisViewModel(HtsDbContext context, MutualContactAnalysisService analysisService, SettingsService settingsService, CoLocationViewModel coLocationViewModel, SharedImeiViewModel sharedImeiViewModel, INetworkContactAnalysisService? networkContactService = null, ITimelineAnalysisService? timelineService = null)
    {
        _context = context;
        _analysisService = analysisService;
        _settingsService = settingsService;
        _networkContactService = networkContactService;
        _timelineService = timelineService;
        
        CoLocation = coLocationViewModel;
        SharedImei = sharedImeiViewModel;
        
        // Global tarih filtresi ayarlarını yükle ve değişiklik mesajlarına abone ol
        LoadGlobalDateFilterSettings();
        
        // Registers for DateFilterChangedMessage so that later global filter changes arrive in
        // Receive. The weak-reference messenger does not by itself keep this object alive.
        WeakReferenceMessenger.Default.Register<DateFilterChangedMessage>(this);
        
        RecordsSubscriber1 = new RangeObservableCollection<MutualContactRecord>();
        RecordsSubscriber2 = new RangeObservableCollection<MutualContactRecord>();
        MatchedRecords = new RangeObservableCollection<MatchedContactRecord>();
        AllRecordsSubscriber1 = new List<MutualContactRecord>();
        AllRecordsSubscriber2 = new List<MutualContactRecord>();
        AllMatchedRecords = new List<MatchedContactRecord>();
        SubscriberList = new RangeObservableCollection<PhoneNumberItem>();
        ContactList = new RangeObservableCollection<PhoneNumberItem>();
        _subscriber1Info = null;
        _subscriber2Info = null;

        // AnalyzeCommand uses CanAnalyze, which the picker setters query again on every change.
        AnalyzeCommand = new AsyncRelayCommand(AnalyzeContactsAsync, CanAnalyze);
        ClearCommand = new RelayCommand(ClearData);
        SearchCommand = new RelayCommand(ApplySearch);
        PreviousPageCommand = new RelayCommand(PreviousPage, () => CurrentPage > 1);
        NextPageCommand = new RelayCommand(NextPage, () => CurrentPage < TotalPages);
        // The optional parameter is expected to be the result DataGrid. When it is, the export
        // follows that grid's visible columns and sort order.
        ExportToExcelCommand = new AsyncRelayCommand<object?>(ExportToExcelAsync, _ => AllMatchedRecords.Count > 0);
        AnalyzeNetworkCommand = new AsyncRelayCommand(AnalyzeNetworkAsync);
        SelectAllNetworkSubscribersCommand = new RelayCommand(SelectAllNetworkSubscribers);
        DeselectAllNetworkSubscribersCommand = new RelayCommand(DeselectAllNetworkSubscribers);
        AddManualNumberCommand = new RelayCommand(AddManualNumber);
        // The parameter is cast with as, so any value that is not a NetworkContactResult becomes
        // null and NavigateToMutualContactAsync returns at once.
        NavigateToMutualContactCommand = new AsyncRelayCommand<object?>(async (p) => await NavigateToMutualContactAsync(p as NetworkContactResult));
        LoadTimelineCommand = new AsyncRelayCommand(LoadTimelineAsync);
        ApplyTimelineFiltersCommand = new AsyncRelayCommand(ApplyTimelineColumnFiltersAsync);
        ClearTimelineFiltersCommand = new RelayCommand(ClearTimelineFilters);
        ExportTimelineExcelCommand = new AsyncRelayCommand(ExportTimelineExcelAsync, () => FilteredTimelineRecords.Count > 0);
        SelectAllTimelineSubscribersCommand = new RelayCommand(SelectAllTimelineSubscribers);
        DeselectAllTimelineSubscribersCommand = new RelayCommand(DeselectAllTimelineSubscribers);
        
        // Copies CoLocation's progress into the shared overlay. When its IsLoading turns true, the
        // title and the current progress are copied. Later progress changes are copied only while
        // it is still loading, so a finished child does not overwrite another operation's
        // progress.
        if (CoLocation != null)
        {
            CoLocation.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(CoLocationViewModel.IsLoading))
                {
                    if (CoLocation.IsLoading)
                    {
                        ProgressTitle = "LOKASYON & BERABERLİK TESPİTİ";
                        UpdateProgress(CoLocation.ProgressPercentage, CoLocation.ProgressStageText, CoLocation.ProgressDetailText, CoLocation.IsProgressIndeterminate);
                    }
                    UpdateAnyLoadingState();
                }
                else if (CoLocation.IsLoading && (e.PropertyName == nameof(CoLocationViewModel.ProgressPercentage) ||
                                                   e.PropertyName == nameof(CoLocationViewModel.ProgressStageText) ||
                                                   e.PropertyName == nameof(CoLocationViewModel.ProgressDetailText) ||
                                                   e.PropertyName == nameof(CoLocationViewModel.IsProgressIndeterminate)))
                {
                    UpdateProgress(CoLocation.ProgressPercentage, CoLocation.ProgressStageText, CoLocation.ProgressDetailText, CoLocation.IsProgressIndeterminate);
                }
            };
        }
        
        // Copies SharedImei's progress in the same way; that child has two loading flags. The
        // title shows which one is active, and the timeline flag wins when both are true.
        if (SharedImei != null)
        {
            SharedImei.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(SharedImeiViewModel.IsLoading) || e.PropertyName == nameof(SharedImeiViewModel.IsTimelineLoading))
                {
                    if (SharedImei.IsLoading || SharedImei.IsTimelineLoading)
                    {
                        ProgressTitle = SharedImei.IsTimelineLoading ? "IMEI KULLANIM GEÇMİŞİ" : "ORTAK IMEI ANALİZİ";
                        UpdateProgress(SharedImei.ProgressPercentage, SharedImei.ProgressStageText, SharedImei.ProgressDetailText, SharedImei.IsProgressIndeterminate);
                    }
                    UpdateAnyLoadingState();
                }
                else if ((SharedImei.IsLoading || SharedImei.IsTimelineLoading) && 
                         (e.PropertyName == nameof(SharedImeiViewModel.ProgressPercentage) ||
                          e.PropertyName == nameof(SharedImeiViewModel.ProgressStageText) ||
                          e.PropertyName == nameof(SharedImeiViewModel.ProgressDetailText) ||
                          e.PropertyName == nameof(SharedImeiViewModel.IsProgressIndeterminate)))
                {
                    UpdateProgress(SharedImei.ProgressPercentage, SharedImei.ProgressStageText, SharedImei.ProgressDetailText, SharedImei.IsProgressIndeterminate);
                }
            };
        }
    }
    
    /// <summary>
    /// Loads in a fixed order: the project date range, then the subscriber lists, then the
    /// co-location child. IsLoading covers the whole sequence and is reset in finally. Exceptions
    /// from these steps are not caught here and reach the caller.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            IsLoading = true;
            ProgressTitle = "PROJE VERİLERİ YÜKLENİYOR";
            UpdateProgress(20, "Proje Verileri Taranıyor...", "Abone ve rehber listeleri hazırlanıyor...", isIndeterminate: true);
            
            // The method returns to its caller here and resumes in a later continuation, so the
            // database work does not run inside the caller's synchronous part.
            await Task.Yield();
            // The two loads are awaited one after the other, and each takes and releases
            // _dbContextLock itself. Calling either from inside another locked section would wait
            // forever, because SemaphoreSlim is not re-entrant.
            await LoadProjectDatesAsync();
            await LoadPhoneNumberListsAsync();
            
            if (CoLocation != null)
            {
                // The child gets the current project name before its own initialization.
                // SharedImei only receives the name and is not initialized here.
                CoLocation.CurrentProjectName = CurrentProjectName;
                await CoLocation.InitializeAsync();
            }
            if (SharedImei != null)
            {
                SharedImei.CurrentProjectName = CurrentProjectName;
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Reads the project's date range. Only when both ends exist does it make them the bounds and
    /// the starting values of the global and timeline date pickers.
    /// </summary>
    private async Task LoadProjectDatesAsync()
    {
        await _dbContextLock.WaitAsync();
        try
        {
            var (min, max) = await Helpers.ProjectDateHelper.GetProjectDateRangeAsync(_context, CurrentProjectName);
            if (min.HasValue && max.HasValue)
            {
                // The bounds are set before the dates because the date setters clamp against them.
                // Setting StartDate and EndDate also writes this range into the global filter
                // through the settings service.
                ProjectMinDate = min.Value;
                ProjectMaxDate = max.Value;
                
                StartDate = min.Value;
                EndDate = max.Value;
                TimelineStartDate = min.Value;
                TimelineEndDate = max.Value;
            }
        }
        finally
        {
            _dbContextLock.Release();
        }
    }

    #region Rehber Tabs Properties

    // Telefon numarası ayrımı - HTS sistemindeki gibi
    // ContactSearchTextBox ile SelectedItem ayrı tutulmalı

    public string PhoneNumber1
    {
        get => _phoneNumber1;
        set
        {
            if (_phoneNumber1 != value)
            {
                _phoneNumber1 = value;
                OnPropertyChanged(nameof(PhoneNumber1));
                
                // HTS sistemindeki gibi: Metin değiştiğinde seçili öğeyi temizle
                if (SelectedSubscriber != null && 
                    !string.Equals(SelectedSubscriber.DisplayName, value, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(SelectedSubscriber.PhoneNumber, value, StringComparison.OrdinalIgnoreCase))
                {
                    // Typing text that matches neither the selected item's DisplayName nor its
                    // PhoneNumber drops the selection. The field is cleared directly, so the
                    // SelectedSubscriber setter, which can start a contact load, does not run;
                    // only the text is left, and CanAnalyze then cleans it to digits.
                    _selectedSubscriber = null;
                    OnPropertyChanged(nameof(SelectedSubscriber));
                }
                
                // Arama metni değişince listeyi güncelle (HTS'deki gibi)
                if (!_isInternalUpdating)
                {
                    // When the user types, SubscriberList is narrowed. Writes made by
                    // SelectedSubscriber run with _isInternalUpdating set and skip this, so
                    // choosing an item does not shrink the list to that one entry.
                    FilterSubscribers(value);
                }
                
                ((AsyncRelayCommand)AnalyzeCommand).NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Follows the same rules as PhoneNumber1 for the counterpart picker: text that does not match
    /// drops SelectedContact, and typing filters ContactList through FilterContacts.
    /// </summary>
    public string PhoneNumber2
    {
        get => _phoneNumber2;
        set
        {
            if (_phoneNumber2 != value)
            {
                _phoneNumber2 = value;
                OnPropertyChanged(nameof(PhoneNumber2));
                
                // HTS sistemindeki gibi: Metin değiştiğinde seçili öğeyi temizle
                if (SelectedContact != null && 
                    !string.Equals(SelectedContact.DisplayName, value, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(SelectedContact.PhoneNumber, value, StringComparison.OrdinalIgnoreCase))
                {
                    _selectedContact = null;
                    OnPropertyChanged(nameof(SelectedContact));
                }
                
                // Arama metni değişince rehber listesini filtrele (HTS'deki gibi)
                if (!_isInternalUpdating)
                {
                    FilterContacts(value);
                }
                
                ((AsyncRelayCommand)AnalyzeCommand).NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Choosing an item copies its DisplayName into PhoneNumber1 under the internal-update flag and
    /// starts LoadContactsForSubscriberAsync without awaiting it. Setting null clears only the
    /// selection and leaves the text.
    /// </summary>
    public PhoneNumberItem? SelectedSubscriber
    {
        get => _selectedSubscriber;
        set
        {
            _selectedSubscriber = value;
            if (value != null)
            {
                // The previous flag value is restored rather than set to false. A call made inside
                // NavigateToMutualContactAsync, which already holds the flag, keeps it set; in
                // that case no load starts here and the caller loads the contacts itself.
                var wasUpdating = _isInternalUpdating;
                _isInternalUpdating = true;
                PhoneNumber1 = value.DisplayName; // TextBox'a göster
                _isInternalUpdating = wasUpdating;
                
                // Abone seçilince aboneyle görüşen numaraları yükle (sadece bir kez)
                if (!wasUpdating)
                {
                    // The discarded task writes its own errors into StatusMessage. It waits on
                    // _dbContextLock, so choosing a subscriber during an analysis queues the load
                    // until the analysis ends.
                    _ = LoadContactsForSubscriberAsync(value.PhoneNumber);
                }
            }
            OnPropertyChanged(nameof(SelectedSubscriber));
            ((AsyncRelayCommand)AnalyzeCommand).NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Works like SelectedSubscriber but starts no load: the DisplayName goes into PhoneNumber2 and
    /// AnalyzeCommand is evaluated again.
    /// </summary>
    public PhoneNumberItem? SelectedContact
    {
        get => _selectedContact;
        set
        {
            _selectedContact = value;
            if (value != null)
            {
                var wasUpdating = _isInternalUpdating;
                _isInternalUpdating = true;
                PhoneNumber2 = value.DisplayName; // TextBox'a göster
                _isInternalUpdating = wasUpdating;
            }
            OnPropertyChanged(nameof(SelectedContact));
            ((AsyncRelayCommand)AnalyzeCommand).NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Each change rebuilds NetworkSubscribers at once from the full list.
    /// </summary>
    public string NetworkSubscriberSearchText
    {
        get => _networkSubscriberSearchText;
        set
        {
            _networkSubscriberSearchText = value;
            OnPropertyChanged(nameof(NetworkSubscriberSearchText));
            FilterNetworkSubscribers(value);
        }
    }

    /// <summary>
    /// Matches on number or full name, ignoring case; blank text shows every item. The item objects
    /// are shared by both lists, so an IsSelected value set while filtered stays on the object when
    /// the filter changes.
    /// </summary>
    private void FilterNetworkSubscribers(string filter)
    {
        IEnumerable<SubscriberSelectableItem> filtered;
        if (string.IsNullOrWhiteSpace(filter))
        {
            filtered = _allNetworkSubscribers;
        }
        else
        {
            filtered = _allNetworkSubscribers.Where(s =>
                (!string.IsNullOrEmpty(s.PhoneNumber) && s.PhoneNumber.Contains(filter, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(s.FullName) && s.FullName.Contains(filter, StringComparison.OrdinalIgnoreCase)));
        }

        NetworkSubscribers.ReplaceAll(filtered);
    }

    /// <summary>
    /// Changes only the items visible in the filtered grid; hidden items keep their state.
    /// DeselectAllNetworkSubscribers works the same way.
    /// </summary>
    private void SelectAllNetworkSubscribers()
    {
        foreach (var sub in NetworkSubscribers)
        {
            sub.IsSelected = true;
        }
    }

    private void DeselectAllNetworkSubscribers()
    {
        foreach (var sub in NetworkSubscribers)
        {
            sub.IsSelected = false;
        }
    }

    public string ManualNumberInput
    {
        get => _manualNumberInput;
        set { _manualNumberInput = value; OnPropertyChanged(nameof(ManualNumberInput)); }
    }

    /// <summary>
    /// Accepts several numbers separated by commas, semicolons, spaces or line breaks. A number
    /// already in the full list, compared as an exact string, is simply ticked. Any other number is
    /// added to the full list as a new ticked item with a placeholder name.
    /// </summary>
    private void AddManualNumber()
    {
        if (string.IsNullOrWhiteSpace(ManualNumberInput)) return;

        var numbers = ManualNumberInput.Split(new[] { ',', ';', ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var num in numbers)
        {
            var cleaned = num.Trim();
            if (string.IsNullOrWhiteSpace(cleaned)) continue;

            // Mevcut aboneler listesinde var mı bak
            var existing = _allNetworkSubscribers.FirstOrDefault(s => s.PhoneNumber == cleaned);
            if (existing != null)
            {
                existing.IsSelected = true;
            }
            else
            {
                // Listede yoksa yeni SubscriberSelectableItem olarak ekle
                var newSub = new SubscriberSelectableItem
                {
                    PhoneNumber = cleaned,
                    FullName = "(Manuel Eklendi)",
                    IsSelected = true
                };
                _allNetworkSubscribers.Add(newSub);
                // A new item appears in the grid only if it passes the current search, tested here
                // against the number alone, so the visible list stays close to what
                // FilterNetworkSubscribers would produce.
                if (string.IsNullOrWhiteSpace(NetworkSubscriberSearchText) || cleaned.Contains(NetworkSubscriberSearchText, StringComparison.OrdinalIgnoreCase))
                {
                    NetworkSubscribers.Add(newSub);
                }
            }
        }
        ManualNumberInput = string.Empty;
    }

    /// <summary>
    /// Extra target numbers for AnalyzeNetworkAsync. That method splits them on line breaks, commas
    /// and semicolons, but not on spaces as AddManualNumber does.
    /// </summary>
    public string TargetNumbersInput
    {
        get => _targetNumbersInput;
        set { _targetNumbersInput = value; OnPropertyChanged(nameof(TargetNumbersInput)); }
    }

    public string NetworkStatusMessage
    {
        get => _networkStatusMessage;
        set { _networkStatusMessage = value; OnPropertyChanged(nameof(NetworkStatusMessage)); }
    }

    /// <summary>
    /// Index 0 is the mutual-contact tab; NavigateToMutualContactAsync switches to it.
    /// </summary>
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set { _selectedTabIndex = value; OnPropertyChanged(nameof(SelectedTabIndex)); }
    }

    // Timeline Commands
    public ICommand LoadTimelineCommand { get; }
    public ICommand ApplyTimelineFiltersCommand { get; }
    public ICommand ClearTimelineFiltersCommand { get; }
    public ICommand ExportTimelineExcelCommand { get; }
    public ICommand SelectAllTimelineSubscribersCommand { get; }
    public ICommand DeselectAllTimelineSubscribersCommand { get; }

    /// <summary>
    /// Ticks every item in the timeline checkbox list. LoadTimelineAsync uses the ticked numbers
    /// only when no single timeline subscriber with a number is chosen.
    /// </summary>
    private void SelectAllTimelineSubscribers()
    {
        foreach (var sub in TimelineSubscribers)
        {
            sub.IsSelected = true;
        }
    }

    private void DeselectAllTimelineSubscribers()
    {
        foreach (var sub in TimelineSubscribers)
        {
            sub.IsSelected = false;
        }
    }

    /// <summary>
    /// Builds a start and an end moment from the timeline date and time fields, chooses which
    /// numbers to load, fetches records on a worker thread and applies the column filters to the
    /// result. A missing service or a reversed range shows a message box and returns before
    /// IsTimelineLoading is set.
    /// </summary>
    public async Task LoadTimelineAsync()
    {
        if (_timelineService == null)
        {
            MessageBox.Show("Zaman tüneli analiz servisi başlatılamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // A missing date falls back to the project bounds, and then to a window that starts five
        // years before today and ends today.
        DateTime startDate = TimelineStartDate ?? ProjectMinDate ?? DateTime.Today.AddYears(-5);
        DateTime endDate = TimelineEndDate ?? ProjectMaxDate ?? DateTime.Today;
        
        // The end default includes the last millisecond of the day, so an end date with no valid
        // time text covers that whole day. Example: end date D with the text "23:59" becomes D
        // 23:59:59.999.
        TimeSpan parsedStartTime = ParseTimeSpan(TimelineStartTimeText, new TimeSpan(0, 0, 0));
        TimeSpan parsedEndTime = ParseTimeSpan(TimelineEndTimeText, new TimeSpan(0, 23, 59, 59, 999));

        DateTime startDateTime = startDate.Date.Add(parsedStartTime);
        DateTime endDateTime = endDate.Date.Add(parsedEndTime);

        // Equal start and end moments are allowed; only a start strictly after the end is
        // rejected.
        if (startDateTime > endDateTime)
        {
            MessageBox.Show("Başlangıç tarih ve saati bitiş tarih ve saatinden sonra olamaz.", "Geçersiz Tarih/Saat", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            IsTimelineLoading = true;
            ProgressTitle = "TARİHSEL ZAMAN TÜNELİ ANALİZİ";
            TimelineStatusMessage = "Zaman tüneli verileri taranıyor...";
            UpdateProgress(10, "Zaman Tüneli Analizi", "Veritabanı kayıtları taranıyor...", isIndeterminate: true);

            await Task.Yield();

            List<string>? specificNumbers = null;
            // A specific timeline subscriber takes priority. The "all subscribers" entry has an
            // empty number and falls through to the ticked checkboxes. With nothing ticked,
            // specificNumbers stays null and is passed on as null.
            if (SelectedTimelineSubscriber != null && !string.IsNullOrWhiteSpace(SelectedTimelineSubscriber.PhoneNumber))
            {
                specificNumbers = new List<string> { SelectedTimelineSubscriber.PhoneNumber };
            }
            else
            {
                var selectedNumbers = TimelineSubscribers
                    .Where(s => s.IsSelected)
                    .Select(s => s.PhoneNumber)
                    .ToList();
                    
                if (selectedNumbers.Any())
                {
                    specificNumbers = selectedNumbers;
                }
            }

            // Progress<T> posts each report back to the context in which it was created, so these
            // property updates run on the UI thread even though the service runs inside Task.Run.
            // A percentage of 0 shows the overlay as indeterminate.
            var progress = new Progress<(int Percentage, string Message)>(update =>
            {
                TimelineProgressPercentage = update.Percentage;
                TimelineProgressText = update.Message;
                UpdateProgress(update.Percentage, "Zaman Tüneli Taranıyor", update.Message, isIndeterminate: update.Percentage == 0);
            });

            // Task.Run keeps the synchronous parts of the service off the UI thread; the lambda
            // uses the moments and numbers captured above.
            var analysisResult = await Task.Run(async () =>
            {
                return await _timelineService.GetTimelineRecordsAsync(CurrentProjectName ?? "", startDateTime, endDateTime, 0, progress, specificNumbers);
            });

            // A null result is treated as an empty list. The synchronous filter then fills
            // FilteredTimelineRecords using the current column filter texts.
            _allTimelineRecords = analysisResult?.Records ?? new List<TimelineRecord>();
            ApplyTimelineColumnFilters();

            // This message depends on the unfiltered count. If records exist but the filters hide
            // all of them, TimelineNoResultsFound is set by the filter step instead, and no
            // message box appears.
            if (_allTimelineRecords.Count == 0)
            {
                TimelineNoResultsFound = true;
                TimelineStatusMessage = "⚠️ Belirtilen tarih aralığında hiçbir aktivite kaydı bulunamadı.";
                MessageBox.Show("Belirtilen kriterlere uygun herhangi bir zaman tüneli aktivite kaydı bulunamadı.", "Sonuç Bulunamadı", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                TimelineStatusMessage = $"Toplam {_allTimelineRecords.Count:N0} adet zaman tüneli kaydı yüklendi.";
            }

        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Zaman tüneli analizi yükleme hatası");
            TimelineStatusMessage = "Hata: " + ex.Message;
            MessageBox.Show("Zaman tüneli verileri alınırken bir hata oluştu:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs after success, after an error and after the no-results dialog. It leaves the
            // overlay at 100%, and the export command is queried again because
            // FilteredTimelineRecords may have changed.
            IsTimelineLoading = false;
            UpdateProgress(100, "Tamamlandı", "", isIndeterminate: false);
            
            if (ExportTimelineExcelCommand is AsyncRelayCommand cmd)
                cmd.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Applies the eight column filters on the calling thread and is used right after a load.
    /// ApplyTimelineColumnFiltersAsync does the same work on a worker thread with the loading
    /// overlay, so the two must be changed together.
    /// </summary>
    public void ApplyTimelineColumnFilters()
    {
        if (_allTimelineRecords == null || _allTimelineRecords.Count == 0)
        {
            FilteredTimelineRecords.Clear();
            TimelineFilteredCountText = "0 / 0 Kayıt";
            TimelineNoResultsFound = true;
            if (ExportTimelineExcelCommand is AsyncRelayCommand cmd)
                cmd.NotifyCanExecuteChanged();
            return;
        }

        string fDate = TimelineFilterDate?.Trim() ?? string.Empty;
        string fSub = TimelineFilterSubscriber?.Trim() ?? string.Empty;
        string fPhone = TimelineFilterPhone?.Trim() ?? string.Empty;
        string fType = TimelineFilterRecordType?.Trim() ?? string.Empty;
        string fDesc = TimelineFilterDescription?.Trim() ?? string.Empty;
        string fDuration = TimelineFilterDuration?.Trim() ?? string.Empty;
        string fLoc = TimelineFilterLocation?.Trim() ?? string.Empty;
        string fBase = TimelineFilterBaseStation?.Trim() ?? string.Empty;

        // Only chooses the wording of the count text, since FilterTimelineRecords skips blank
        // filters on its own. Example: 40 of 500 rows left gives "Filtrelenen: 40 / Toplam: 500
        // Kayıt".
        bool hasFilter = !string.IsNullOrEmpty(fDate) || 
                         !string.IsNullOrEmpty(fSub) || 
                         !string.IsNullOrEmpty(fPhone) || 
                         !string.IsNullOrEmpty(fType) || 
                         !string.IsNullOrEmpty(fDesc) || 
                         !string.IsNullOrEmpty(fDuration) || 
                         !string.IsNullOrEmpty(fLoc) || 
                         !string.IsNullOrEmpty(fBase);

        var filtered = FilterTimelineRecords(fDate, fSub, fPhone, fType, fDesc, fDuration, fLoc, fBase);
        FilteredTimelineRecords.ReplaceAll(filtered);

        if (hasFilter)
        {
            TimelineFilteredCountText = $"Filtrelenen: {FilteredTimelineRecords.Count:N0} / Toplam: {_allTimelineRecords.Count:N0} Kayıt";
        }
        else
        {
            TimelineFilteredCountText = $"Toplam: {_allTimelineRecords.Count:N0} Kayıt";
        }

        TimelineNoResultsFound = FilteredTimelineRecords.Count == 0;

        if (ExportTimelineExcelCommand is AsyncRelayCommand exportCmd)
            exportCmd.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Same steps as ApplyTimelineColumnFilters, but the filtering runs in Task.Run while
    /// IsTimelineLoading is held. The filter texts are read into locals first, so the worker does
    /// not touch the bound properties.
    /// </summary>
    public async Task ApplyTimelineColumnFiltersAsync()
    {
        if (_allTimelineRecords == null || _allTimelineRecords.Count == 0)
        {
            FilteredTimelineRecords.Clear();
            TimelineFilteredCountText = "0 / 0 Kayıt";
            TimelineNoResultsFound = true;
            if (ExportTimelineExcelCommand is AsyncRelayCommand cmd)
                cmd.NotifyCanExecuteChanged();
            return;
        }

        try
        {
            IsTimelineLoading = true;
            ProgressTitle = "ZAMAN TÜNELİ FİLTRELEME";
            UpdateProgress(40, "Filtre Uygulanıyor...", "Zaman tüneli kayıtları filtreleniyor...", isIndeterminate: true);
            await Task.Yield();

            string fDate = TimelineFilterDate?.Trim() ?? string.Empty;
            string fSub = TimelineFilterSubscriber?.Trim() ?? string.Empty;
            string fPhone = TimelineFilterPhone?.Trim() ?? string.Empty;
            string fType = TimelineFilterRecordType?.Trim() ?? string.Empty;
            string fDesc = TimelineFilterDescription?.Trim() ?? string.Empty;
            string fDuration = TimelineFilterDuration?.Trim() ?? string.Empty;
            string fLoc = TimelineFilterLocation?.Trim() ?? string.Empty;
            string fBase = TimelineFilterBaseStation?.Trim() ?? string.Empty;

            bool hasFilter = !string.IsNullOrEmpty(fDate) || 
                             !string.IsNullOrEmpty(fSub) || 
                             !string.IsNullOrEmpty(fPhone) || 
                             !string.IsNullOrEmpty(fType) || 
                             !string.IsNullOrEmpty(fDesc) || 
                             !string.IsNullOrEmpty(fDuration) || 
                             !string.IsNullOrEmpty(fLoc) || 
                             !string.IsNullOrEmpty(fBase);

            // Only the list is built on the worker. ReplaceAll on the bound collection runs after
            // the await, in the caller's context.
            var records = await Task.Run(() =>
            {
                return FilterTimelineRecords(fDate, fSub, fPhone, fType, fDesc, fDuration, fLoc, fBase);
            });

            FilteredTimelineRecords.ReplaceAll(records);

            if (hasFilter)
            {
                TimelineFilteredCountText = $"Filtrelenen: {FilteredTimelineRecords.Count:N0} / Toplam: {_allTimelineRecords.Count:N0} Kayıt";
            }
            else
            {
                TimelineFilteredCountText = $"Toplam: {_allTimelineRecords.Count:N0} Kayıt";
            }

            TimelineNoResultsFound = FilteredTimelineRecords.Count == 0;

            if (ExportTimelineExcelCommand is AsyncRelayCommand exportCmd)
                exportCmd.NotifyCanExecuteChanged();
        }
        finally
        {
            IsTimelineLoading = false;
        }
    }

    /// <summary>
    /// Adds one Where per non-blank filter, so every filter given must match, each as a
    /// case-insensitive substring test through ContainsTurkishText. The query is lazy and is run
    /// once by the ToList at the end.
    /// </summary>
    private List<TimelineRecord> FilterTimelineRecords(string fDate, string fSub, string fPhone, string fType, string fDesc, string fDuration, string fLoc, string fBase)
    {
        if (_allTimelineRecords == null) return new List<TimelineRecord>();

        IEnumerable<TimelineRecord> query = _allTimelineRecords;

        if (!string.IsNullOrEmpty(fDate))
        {
            query = query.Where(r => ContainsTurkishText(r.DateString, fDate));
        }
        if (!string.IsNullOrEmpty(fSub))
        {
            query = query.Where(r => ContainsTurkishText(r.SubscriberName, fSub));
        }
        if (!string.IsNullOrEmpty(fPhone))
        {
            query = query.Where(r => ContainsTurkishText(r.PhoneNumber, fPhone));
        }
        // "Tümü" in the type filter means all types and adds no condition.
        if (!string.IsNullOrEmpty(fType) && !fType.Equals("Tümü", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(r => ContainsTurkishText(r.RecordType, fType));
        }
        if (!string.IsNullOrEmpty(fDesc))
        {
            query = query.Where(r => ContainsTurkishText(r.Description, fDesc));
        }
        if (!string.IsNullOrEmpty(fDuration))
        {
            query = query.Where(r => ContainsTurkishText(r.DurationOrSize, fDuration));
        }
        if (!string.IsNullOrEmpty(fLoc))
        {
            // The location filter passes when any one of the four address fields contains the
            // text.
            query = query.Where(r => ContainsTurkishText(r.Location, fLoc) ||
                                      ContainsTurkishText(r.City, fLoc) ||
                                      ContainsTurkishText(r.District, fLoc) ||
                                      ContainsTurkishText(r.Mahalle, fLoc));
        }
        if (!string.IsNullOrEmpty(fBase))
        {
            query = query.Where(r => ContainsTurkishText(r.BaseStation, fBase));
        }

        return query.ToList();
    }

    /// <summary>
    /// Tests whether source contains search. A blank search matches everything and a blank source
    /// matches nothing. It first tries a case-insensitive, culture-aware search in the current
    /// culture. It then tries again on the keys TurkishLocationCatalog.ToAsciiKey gives for both
    /// strings, compared ordinally and ignoring case; if either key is empty, the result is false.
    /// </summary>
    private static bool ContainsTurkishText(string? source, string search)
    {
        if (string.IsNullOrWhiteSpace(search)) return true;
        if (string.IsNullOrWhiteSpace(source)) return false;

        if (CultureInfo.CurrentCulture.CompareInfo.IndexOf(source, search, CompareOptions.IgnoreCase) >= 0)
            return true;

        string sourceAscii = TurkishLocationCatalog.ToAsciiKey(source);
        string searchAscii = TurkishLocationCatalog.ToAsciiKey(search);

        return !string.IsNullOrEmpty(sourceAscii) && !string.IsNullOrEmpty(searchAscii) && 
               sourceAscii.Contains(searchAscii, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Synchronous wrapper for the RelayCommand; the returned task is discarded.
    /// </summary>
    public void ClearTimelineFilters()
    {
        _ = ClearTimelineFiltersAsync();
    }

    /// <summary>
    /// The fields are written directly, bypassing the eight property setters, and each change is
    /// then raised. The filters are applied once more with every field empty, which shows all
    /// loaded records.
    /// </summary>
    public async Task ClearTimelineFiltersAsync()
    {
        _timelineFilterDate = string.Empty;
        _timelineFilterSubscriber = string.Empty;
        _timelineFilterPhone = string.Empty;
        _timelineFilterRecordType = string.Empty;
        _timelineFilterDescription = string.Empty;
        _timelineFilterDuration = string.Empty;
        _timelineFilterLocation = string.Empty;
        _timelineFilterBaseStation = string.Empty;

        OnPropertyChanged(nameof(TimelineFilterDate));
        OnPropertyChanged(nameof(TimelineFilterSubscriber));
        OnPropertyChanged(nameof(TimelineFilterPhone));
        OnPropertyChanged(nameof(TimelineFilterRecordType));
        OnPropertyChanged(nameof(TimelineFilterDescription));
        OnPropertyChanged(nameof(TimelineFilterDuration));
        OnPropertyChanged(nameof(TimelineFilterLocation));
        OnPropertyChanged(nameof(TimelineFilterBaseStation));

        await ApplyTimelineColumnFiltersAsync();
    }

    /// <summary>
    /// Exports exactly the rows now in FilteredTimelineRecords, so the file reflects the active
    /// column filters. Cancelling the save dialog ends the method without changing any state.
    /// </summary>
    public async Task ExportTimelineExcelAsync()
    {
        if (FilteredTimelineRecords.Count == 0)
        {
            MessageBox.Show("Dışa aktarılacak zaman tüneli kaydı bulunmamaktadır.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The suggested file name has the form Zaman_Tuneli_<project, or Analiz when there is
        // none>_yyyyMMdd_HHmmss.xlsx, with the project name inserted as it is.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel Dosyası (*.xlsx)|*.xlsx",
            FileName = $"Zaman_Tuneli_{CurrentProjectName ?? "Analiz"}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
            Title = "Zaman Tüneli Analizini Excel'e Aktar"
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                IsTimelineLoading = true;
                ProgressTitle = "ZAMAN TÜNELİ EXCEL RAPORU";
                UpdateProgress(30, "Zaman tüneli Excel'e aktarılıyor...", "Excel tablosu hazırlanıyor...", isIndeterminate: true);
                await Task.Yield();

                // The service returns the path it wrote, and both the message and the open step
                // use that path.
                string excelPath = await GartaTro.UI.Services.Export.ExcelExportService.ExportTimelineAsync(
                    FilteredTimelineRecords,
                    dialog.FileName,
                    CurrentProjectName);

                UpdateProgress(100, "Aktarım tamamlandı", "Dosya başarıyla kaydedildi.", isIndeterminate: false);

                var result = MessageBox.Show($"Zaman tüneli analizi başarıyla Excel'e aktarıldı:\n{excelPath}\n\nDosyayı şimdi açmak ister misiniz?",
                    "Aktarım Başarılı", MessageBoxButton.YesNo, MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    // UseShellExecute opens the file with whatever application the system
                    // associates with .xlsx files.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = excelPath,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Zaman tüneli Excel aktarım hatası");
                MessageBox.Show($"Excel aktarımı sırasında hata oluştu:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsTimelineLoading = false;
            }
        }
    }
    /// <summary>
    /// Turns a network result row into a mutual-contact analysis. It switches to the first tab,
    /// selects or types the caller as the subscriber, loads the caller's counterparts, selects or
    /// types the receiver, and then runs the analysis. The order matters because loading contacts
    /// clears SelectedContact and PhoneNumber2.
    /// </summary>
    public async Task NavigateToMutualContactAsync(NetworkContactResult item)
    {
        if (item == null) return;

        // 1. Sayfayı değiştir
        SelectedTabIndex = 0;

        // Numbers are compared as digits only, so formatting differences between the network row
        // and the picker items do not block a match.
        string caller = CleanPhoneNumber(item.CallerNumber);
        string receiver = CleanPhoneNumber(item.ReceiverNumber);

        // 2. Abone 1 (Arayan) seçimi
        var sub1 = _allSubscribers.FirstOrDefault(s => CleanPhoneNumber(s.PhoneNumber) == caller);
        
        // With the flag set, SelectedSubscriber starts no contact load of its own and PhoneNumber1
        // does not filter. The load is awaited explicitly below instead, so the receiver is chosen
        // only after the list is complete.
        _isInternalUpdating = true;
        try
        {
            if (sub1 != null)
            {
                SelectedSubscriber = sub1;
            }
            else
            {
                // A caller that is not among the project subscribers is entered as plain text;
                // CanAnalyze and AnalyzeContactsAsync then clean it to digits.
                _selectedSubscriber = null;
                OnPropertyChanged(nameof(SelectedSubscriber));
                PhoneNumber1 = item.CallerNumber;
            }
        }
        finally
        {
            _isInternalUpdating = false;
        }

        // 3. Rehber listesini yükle ve Abone 2 (Arandığı) seçimi
        await LoadContactsForSubscriberAsync(caller);

        // Searched in _allContacts, which the awaited load has just refilled for this caller.
        var sub2 = _allContacts.FirstOrDefault(c => CleanPhoneNumber(c.PhoneNumber) == receiver);
        _isInternalUpdating = true;
        try
        {
            if (sub2 != null)
            {
                SelectedContact = sub2;
            }
            else
            {
                _selectedContact = null;
                OnPropertyChanged(nameof(SelectedContact));
                PhoneNumber2 = item.ReceiverNumber;
            }
        }
        finally
        {
            _isInternalUpdating = false;
        }

        // Analyze Command'ı tetikle
        ((AsyncRelayCommand)AnalyzeCommand).NotifyCanExecuteChanged();
        
        // 4. Analizi başlat
        await AnalyzeContactsAsync();
    }

    #endregion

    /// <summary>
    /// Uses the selected item's number if there is one, otherwise the digits of the typed text. It
    /// requires two non-blank numbers that differ as strings, so the same digits typed in both
    /// pickers disable the analysis.
    /// </summary>
    private bool CanAnalyze()
    {
        var phone1 = SelectedSubscriber?.PhoneNumber ?? CleanPhoneNumber(PhoneNumber1);
        var phone2 = SelectedContact?.PhoneNumber ?? CleanPhoneNumber(PhoneNumber2);
        return !string.IsNullOrWhiteSpace(phone1) && !string.IsNullOrWhiteSpace(phone2) && phone1 != phone2;
    }

    /// <summary>
    /// Copies the saved global filter into the backing fields instead of going through the setters.
    /// As a result nothing is clamped, and UpdateGlobalDateTimeFilter is not called back with the
    /// values just read. Missing time texts default to 00:00 and 23:59.
    /// </summary>
    private void LoadGlobalDateFilterSettings()
    {
        var settings = _settingsService.GetSettings();
        _isDateFilterEnabled = settings.IsGlobalDateFilterEnabled;
        _startDate = settings.GlobalStartDate;
        _endDate = settings.GlobalEndDate;
        _startTimeText = settings.GlobalStartTime ?? "00:00";
        _endTimeText = settings.GlobalEndTime ?? "23:59";

        // Global filtre açıksa zaman tüneli tarihlerini de aynı değerlerle başlat
        if (settings.IsGlobalDateFilterEnabled)
        {
            // The timeline fields follow the global filter only while it is enabled, and only
            // where a value is present. LoadProjectDatesAsync runs later during InitializeAsync
            // and overwrites both the timeline and the global dates with the project range
            // whenever that range exists.
            if (settings.GlobalStartDate.HasValue) _timelineStartDate = settings.GlobalStartDate;
            if (settings.GlobalEndDate.HasValue) _timelineEndDate = settings.GlobalEndDate;
            if (!string.IsNullOrEmpty(settings.GlobalStartTime)) _timelineStartTimeText = settings.GlobalStartTime;
            if (!string.IsNullOrEmpty(settings.GlobalEndTime)) _timelineEndTimeText = settings.GlobalEndTime;

            OnPropertyChanged(nameof(TimelineStartDate));
            OnPropertyChanged(nameof(TimelineEndDate));
            OnPropertyChanged(nameof(TimelineStartTimeText));
            OnPropertyChanged(nameof(TimelineEndTimeText));
        }

        OnPropertyChanged(nameof(IsDateFilterEnabled));
        OnPropertyChanged(nameof(StartDate));
        OnPropertyChanged(nameof(EndDate));
        OnPropertyChanged(nameof(StartTimeText));
        OnPropertyChanged(nameof(EndTimeText));
    }

    /// <summary>
    /// Takes the part before the first " - " and keeps only its digits. Example: "0 (555) 010 20 30
    /// - Name Surname" gives "05550102030", and blank input gives an empty string. The DisplayName
    /// values built in LoadPhoneNumberListsAsync use this same " - " form.
    /// </summary>
    private string CleanPhoneNumber(string phoneNumber)
    {
        if (string.IsNullOrWhiteSpace(phoneNumber)) return string.Empty;
        
        // Eğer "number - name" formatındaysa number kısmını al
        var parts = phoneNumber.Split(new[] { " - " }, StringSplitOptions.None);
        string numPart = parts[0].Trim();
        
        return new string(numPart.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Marks a counterpart as incomplete when its number is blank, when its digits start with one
    /// of the four listed prefixes or number fewer than 5, or when its name contains one of the
    /// listed markers. Example: "12 34" becomes "1234", which has four digits, so it is incomplete.
    /// </summary>
    private bool IsIncompleteContact(string phoneNumber, string fullName)
    {
        if (string.IsNullOrWhiteSpace(phoneNumber)) return true;
        
        string cleanPhone = new string(phoneNumber.Where(char.IsDigit).ToArray());
        
        // GSM Operatör, Kurum, Kısa kod veya geçersiz prefix kontrolleri
        if (cleanPhone.StartsWith("444") || cleanPhone.StartsWith("850") || 
            cleanPhone.StartsWith("900") || cleanPhone.StartsWith("800"))
        {
            return true;
        }
        if (cleanPhone.Length < 5)
        {
            return true;
        }
        
        // İsim alanında "Kayıt Bulunamadı" vb. geçiyorsa eksiktir
        if (!string.IsNullOrWhiteSpace(fullName))
        {
            // The name markers are matched as substrings of the lower-cased, trimmed name, except
            // "null" and "-", which must be the whole name.
            string fLower = fullName.ToLower().Trim();
            if (fLower.Contains("kayıt bulunamadı") ||
                fLower.Contains("kayit bulunamadi") ||
                fLower.Contains("bilinmeyen") ||
                fLower.Contains("yok") ||
                fLower == "null" || fLower == "-")
            {
                return true;
            }
        }
        
        return false;
    }

    /// <summary>
    /// Abone listesini yükle (Subscribers tablosundan)
    /// Proje seçiliyse sadece o projeye ait aboneler alınır
    /// </summary>
    private async Task LoadPhoneNumberListsAsync()
    {
        // Holds _dbContextLock for the whole load, including the queries and the filling of every
        // bound list. Errors go into StatusMessage, and the lock is released in finally.
        await _dbContextLock.WaitAsync();
        try
        {
            StatusMessage = "Abone listesi yükleniyor...";
                
            // Without a project name, every subscriber row is loaded.
            var subscribersQuery = _context.Subscribers.AsQueryable();
                
            // Proje seçiliyse abone listesini o projeyle sınırla
            if (!string.IsNullOrEmpty(CurrentProjectName))
            {
                var projectIds = await _context.Projects
                    .Where(p => p.ProjectName == CurrentProjectName)
                    .Select(p => p.Id)
                    .ToListAsync();

                // A project name that matches no project row leaves projectIds empty, and then no
                // subscriber is listed.
                subscribersQuery = subscribersQuery.Where(s => s.ProjectId != null && projectIds.Contains(s.ProjectId.Value));
            }
            
            // Only three columns are read. The rows are then grouped by their digits-only number,
            // and the row with the longest trimmed full name is kept. If one row has only a name
            // and another has a name and surname for the same digits, the second row stays, with
            // its own raw PhoneNumber.
            var subscribers = await subscribersQuery
                .Select(s => new { s.PhoneNumber, s.Name, s.Surname })
                .ToListAsync();

            // Aynı numaraya ait kayıtlardan en uzun isimli olanı tut
            var allProjectSubscribers = subscribers
                .GroupBy(s => CleanPhoneNumber(s.PhoneNumber))
                .Select(g => g.OrderByDescending(s => (s.Name + " " + s.Surname).Trim().Length).First())
                .ToList();

            // Rehberi olmayan aboneler gösterilmeyecekse, geçerli bir rehber kaydıyla iletişimi olanları tut
            if (!ShowSubscribersWithoutContacts)
            {
                // Collects the numbers that have at least one call or message with a counterpart
                // that passes IsIncompleteContact. Calls and messages are limited to the project
                // only when the name matched at least one project; otherwise all rows are read.
                HashSet<string> subscribersWithValidContacts = new HashSet<string>();
                var outboundCalls = _context.GsmCalls.AsQueryable();
                var outboundMessages = _context.Messages.AsQueryable();

                if (!string.IsNullOrEmpty(CurrentProjectName))
                {
                    var projectIds = await _context.Projects
                        .Where(p => p.ProjectName == CurrentProjectName)
                        .Select(p => p.Id)
                        .ToListAsync();

                    if (projectIds.Any())
                    {
                        outboundCalls = outboundCalls.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
                        outboundMessages = outboundMessages.Where(m => m.ProjectId != null && projectIds.Contains(m.ProjectId.Value));
                    }
                }

                var callPairs = await outboundCalls
                    .Where(c => !string.IsNullOrEmpty(c.PhoneNumber) && !string.IsNullOrEmpty(c.OtherNumber))
                    .Select(c => new { c.PhoneNumber, c.OtherNumber, c.OtherFullName })
                    .ToListAsync();
                var messagePairs = await outboundMessages
                    .Where(m => !string.IsNullOrEmpty(m.PhoneNumber) && !string.IsNullOrEmpty(m.OtherNumber))
                    .Select(m => new { m.PhoneNumber, m.OtherNumber, m.OtherFullName })
                    .ToListAsync();

                // The counterpart checks run in memory over all loaded pairs. The set holds the
                // raw PhoneNumber strings from those rows.
                foreach (var pair in callPairs.Concat(messagePairs))
                {
                    if (!IsIncompleteContact(pair.OtherNumber, pair.OtherFullName))
                    {
                        subscribersWithValidContacts.Add(pair.PhoneNumber);
                    }
                }

                // A subscriber is kept when the raw number of its kept row is exactly in that set;
                // this comparison does not clean digits.
                allProjectSubscribers = allProjectSubscribers.Where(s => subscribersWithValidContacts.Contains(s.PhoneNumber)).ToList();
            }
            
            // Sorted by DisplayName, which starts with the number, so the order follows the number
            // text. A subscriber with no name or surname shows just the number.
            var mergedList = allProjectSubscribers
                .Select(s => new PhoneNumberItem
                {
                    PhoneNumber = s.PhoneNumber,
                    Name = (s.Name + " " + s.Surname).Trim(),
                    DisplayName = string.IsNullOrWhiteSpace(s.Name) && string.IsNullOrWhiteSpace(s.Surname) 
                        ? s.PhoneNumber 
                        : $"{s.PhoneNumber} - {s.Name} {s.Surname}".Trim()
                })
                .OrderBy(s => s.DisplayName)
                .ToList();
                
            // The same merged list feeds four pickers: the subscriber combo box, the network
            // checkbox grid, the timeline combo box and the timeline checkbox list. Each checkbox
            // list gets its own new items, so ticks in one tab do not affect the other.
            _allSubscribers.Clear();
            _allSubscribers.AddRange(mergedList);
            
            SubscriberList.ReplaceAll(mergedList);
            
            // Şebeke analizi için tüm aboneleri doldur
            var allSubs = mergedList.Select(subscriber => new SubscriberSelectableItem
            {
                PhoneNumber = subscriber.PhoneNumber,
                FullName = subscriber.Name,
                IsSelected = false
            }).ToList();
            
            _allNetworkSubscribers.Clear();
            _allNetworkSubscribers.AddRange(allSubs);
            NetworkSubscribers.ReplaceAll(allSubs);

            // Timeline Abone listesini doldur
            var timelineList = new List<PhoneNumberItem>(mergedList.Count + 1);
            // This extra first entry with an empty number stands for all project subscribers and
            // is selected by default.
            timelineList.Add(new PhoneNumberItem
            {
                PhoneNumber = "",
                Name = "Tüm Proje Aboneleri",
                DisplayName = "⭐ Tüm Proje Aboneleri (Tümü)"
            });
            timelineList.AddRange(mergedList);
            TimelineSubscriberList.ReplaceAll(timelineList);
            SelectedTimelineSubscriber = TimelineSubscriberList.FirstOrDefault();

            // Timeline checkbox listesini doldur
            var allTimelineSubs = mergedList.Select(subscriber => new SubscriberSelectableItem
            {
                PhoneNumber = subscriber.PhoneNumber,
                FullName = subscriber.Name,
                IsSelected = false
            }).ToList();
            
            _allTimelineSubscribers.Clear();
            _allTimelineSubscribers.AddRange(allTimelineSubs);
            TimelineSubscribers.ReplaceAll(allTimelineSubs);
            
            var projectText = string.IsNullOrEmpty(CurrentProjectName) 
                ? "" 
                : $" ({CurrentProjectName})";
            var filterText = ShowSubscribersWithoutContacts 
                ? "" 
                : " (rehberi olanlar)";
            StatusMessage = $"Yüklendi: {SubscriberList.Count} abone{projectText}{filterText}";
        }
        catch (Exception ex)
        {
            StatusMessage = "Liste yükleme hatası: " + ex.Message;
        }
        finally
        {
            _dbContextLock.Release();
        }
    }

    /// <summary>
    /// Aboneyle görüşen numaraları yükle (sadece abone seçilince)
    /// </summary>
    private async Task LoadContactsForSubscriberAsync(string subscriberNumber)
    {
        // Loads one subscriber's counterparts through the mutual analysis service, using the
        // project and HideIncompleteRecords. It then replaces _allContacts and ContactList and
        // resets the counterpart picker. A blank number returns before anything is changed.
        if (string.IsNullOrWhiteSpace(subscriberNumber))
            return;
        
        await _dbContextLock.WaitAsync();
        try
        {
            IsLoading = true;
            ProgressTitle = "REHBER NUMARALARI YÜKLENİYOR";
            UpdateProgress(20, "Rehber Taranıyor...", $"{subscriberNumber} numarasına ait irtibatlar listeleniyor...", isIndeterminate: true);
            
            await Task.Yield();

            StatusMessage = "Rehber numaraları yükleniyor...";
            
            // The service call runs in Task.Run while the lock is held, so no other locked load
            // starts during it.
            var contactNumbers = await Task.Run(async () =>
            {
                return await _analysisService.GetContactNumbersForSubscriberAsync(subscriberNumber, CurrentProjectName, HideIncompleteRecords);
            });
            
            _allContacts.Clear();
            _allContacts.AddRange(contactNumbers);
            ContactList.ReplaceAll(contactNumbers);
            
            var hiddenInfo = HideIncompleteRecords ? " (eksik kayıtlar hariç)" : "";
            StatusMessage = $"{contactNumbers.Count} rehber numarası yüklendi{hiddenInfo}";
            
            // Rehber ComboBox'ını temizle ve seçimi sıfırla
            SelectedContact = null;
            // Clearing the selection and text here discards any counterpart chosen before the
            // load. A caller that wants a counterpart selected must set it after awaiting this
            // method.
            PhoneNumber2 = string.Empty;
        }
        catch (Exception ex)
        {
            StatusMessage = "Rehber yükleme hatası: " + ex.Message;
        }
        finally
        {
            // IsLoading and the lock are both reset even after an error, and the error text stays
            // in StatusMessage.
            IsLoading = false;
            _dbContextLock.Release();
        }
    }
    
    
    /// <summary>
    /// HTS sistemindeki gibi: Girilen metne göre abone listesini filtrele
    /// </summary>
    private void FilterSubscribers(string filter)
    {
        // Eğer seçili bir öğe varsa ve filtre o öğenin DisplayName veya PhoneNumber'ıyla eşleşiyorsa,
        // yani ComboBox zaten metni doldurduysa filtrelemeye gerek yok
        if (SelectedSubscriber != null && 
            (string.Equals(SelectedSubscriber.DisplayName, filter, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(SelectedSubscriber.PhoneNumber, filter, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Blank text restores the full list, but only when the visible count differs, which avoids
        // rebuilding the bound collection for nothing.
        if (string.IsNullOrWhiteSpace(filter))
        {
            if (SubscriberList.Count != _allSubscribers.Count)
            {
                SubscriberList.ReplaceAll(_allSubscribers);
            }
            return;
        }
        
        var query = filter.Trim();
        // Case-insensitive substring match on number, name or display text; typing "010" keeps
        // every item whose number contains it.
        var filtered = _allSubscribers
            .Where(s => (!string.IsNullOrEmpty(s.PhoneNumber) && s.PhoneNumber.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrEmpty(s.Name) && s.Name.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrEmpty(s.DisplayName) && s.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        
        SubscriberList.ReplaceAll(filtered);
    }
    
    /// <summary>
    /// HTS sistemindeki gibi: Girilen metne göre rehber listesini filtrele
    /// </summary>
    private void FilterContacts(string filter)
    {
        // Eğer seçili bir öğe varsa ve filtre o öğenin DisplayName veya PhoneNumber'ıyla eşleşiyorsa,
        // yani ComboBox zaten metni doldurduysa filtrelemeye gerek yok
        if (SelectedContact != null && 
            (string.Equals(SelectedContact.DisplayName, filter, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(SelectedContact.PhoneNumber, filter, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Same matching as FilterSubscribers, applied to _allContacts and ContactList.
        if (string.IsNullOrWhiteSpace(filter))
        {
            if (ContactList.Count != _allContacts.Count)
            {
                ContactList.ReplaceAll(_allContacts);
            }
            return;
        }
        
        var query = filter.Trim();
        var filtered = _allContacts
            .Where(c => (!string.IsNullOrEmpty(c.PhoneNumber) && c.PhoneNumber.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrEmpty(c.Name) && c.Name.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrEmpty(c.DisplayName) && c.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        
        ContactList.ReplaceAll(filtered);
    }

    /// <summary>
    /// Collects the target numbers and runs the network analysis, applying the date filter only
    /// when it is enabled. It fills in missing caller and receiver names from the loaded subscriber
    /// lists, publishes the results and the graph, and reports through NetworkStatusMessage. It
    /// does not take _dbContextLock.
    /// </summary>
    private async Task AnalyzeNetworkAsync()
    {
        if (_networkContactService == null)
        {
            NetworkStatusMessage = "Şebeke analiz servisi hazır değil.";
            return;
        }

        try
        {
            // Ticks are read from the full list, so numbers that were ticked and then hidden by
            // the search box are still analysed.
            var networkSelected = _allNetworkSubscribers.Where(s => s.IsSelected).Select(s => s.PhoneNumber).ToList();
            
            var manualInput = TargetNumbersInput ?? string.Empty;
            var splitManual = manualInput.Split(new[] { "\r\n", "\n", ",", ";" }, StringSplitOptions.RemoveEmptyEntries)
                                         .Select(n => n.Trim()).ToList();
            
            // Distinct compares exact strings, so one number written in two formats counts twice.
            // At least two numbers are required: one ticked number plus the same number typed
            // again leaves one entry and stops here.
            var numbers = networkSelected.Concat(splitManual).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();

            if (numbers.Count < 2)
            {
                NetworkStatusMessage = "En az 2 farklı numara seçmeli veya girmelisiniz.";
                return;
            }

            IsNetworkLoading = true;
            ProgressTitle = "ABONELER ARASI İLETİŞİM ANALİZİ";
            NetworkNoResultsFound = false;
            NetworkStatusMessage = $"{numbers.Count} numara için bağlantılar analiz ediliyor...";

            // Old results are cleared before the analysis so the grid does not show rows from an
            // earlier run beside the new progress.
            NetworkResults.Clear();
            UpdateProgress(10, "Aşama 1/4: Hedef Numaralar Hazırlanıyor...", $"{numbers.Count} adet numara listelendi...", isIndeterminate: false);

            await Task.Yield();

            // Reports from the service carry their own stage and detail text, and Progress<T>
            // posts them to the UI thread.
            var progress = new Progress<(int Percentage, string Message, string Detail)>(report =>
            {
                UpdateProgress(report.Percentage, report.Message, report.Detail, isIndeterminate: false);
            });

            // Each date argument is null when the filter is off, so the service never gets part of
            // a filter.
            var analysisData = await _networkContactService.AnalyzeNetworkContactsAsync(
                numbers, progress, CurrentProjectName,
                IsDateFilterEnabled ? StartDate : null,
                IsDateFilterEnabled ? EndDate : null,
                IsDateFilterEnabled ? StartTimeText : null,
                IsDateFilterEnabled ? EndTimeText : null);
            
            UpdateProgress(95, "Sonuçlar Düzenleniyor...", "Abone isimleri ve bağlantı haritası oluşturuluyor...", isIndeterminate: false);
            await Task.Yield();

            // Ad haritalandırması için HashMap hazırla (Performans kritik)
            var nameMap = _allNetworkSubscribers
                .Where(s => !string.IsNullOrEmpty(s.PhoneNumber))
                .GroupBy(s => s.PhoneNumber)
                .ToDictionary(g => g.Key, g => g.First().FullName);

            // Two lookups are built: nameMap, keyed by the raw number from the network list, and
            // cleanSubMap, keyed by the digits-only number. Grouping first stops ToDictionary from
            // throwing when a key appears twice; the first item in each group wins.
            var cleanSubMap = _allSubscribers
                .Where(s => !string.IsNullOrEmpty(s.PhoneNumber))
                .GroupBy(s => CleanPhoneNumber(s.PhoneNumber))
                .ToDictionary(g => g.Key, g => g.First().Name);

            await Task.Run(() =>
            {
                foreach (var item in analysisData)
                {
                    // Only empty names are filled, trying the digits-only key in nameMap, then the
                    // raw number, then cleanSubMap. A name supplied by the service is left as it
                    // is. The items are changed on a worker thread before they go into the bound
                    // collection.
                    if (string.IsNullOrWhiteSpace(item.CallerName))
                    {
                        var cleanCaller = CleanPhoneNumber(item.CallerNumber);
                        if (nameMap.TryGetValue(cleanCaller, out var name) && !string.IsNullOrWhiteSpace(name))
                            item.CallerName = name;
                        else if (nameMap.TryGetValue(item.CallerNumber, out var rawName) && !string.IsNullOrWhiteSpace(rawName))
                            item.CallerName = rawName;
                        else if (cleanSubMap.TryGetValue(cleanCaller, out var subName))
                            item.CallerName = subName;
                    }
                    if (string.IsNullOrWhiteSpace(item.ReceiverName))
                    {
                        var cleanReceiver = CleanPhoneNumber(item.ReceiverNumber);
                        if (nameMap.TryGetValue(cleanReceiver, out var name) && !string.IsNullOrWhiteSpace(name))
                            item.ReceiverName = name;
                        else if (nameMap.TryGetValue(item.ReceiverNumber, out var rawName) && !string.IsNullOrWhiteSpace(rawName))
                            item.ReceiverName = rawName;
                        else if (cleanSubMap.TryGetValue(cleanReceiver, out var subName))
                            item.ReceiverName = subName;
                    }
                }
            });

            // The bound collection is filled only after the names are final, so the grid gets
            // complete rows in a single replace.
            NetworkResults.ReplaceAll(analysisData);

            if (_networkContactService != null)
            {
                // The graph is built from the same list, with the names already filled in.
                var payload = _networkContactService.BuildNetworkGraphPayload(analysisData);
                CurrentNetworkGraph = payload;
                NetworkGraphUpdated?.Invoke(payload);
            }
            
            if (NetworkResults.Count == 0)
            {
                NetworkNoResultsFound = true;
                NetworkStatusMessage = $"⚠️ Analiz tamamlandı. Seçilen {numbers.Count} numara arasında şebeke bağlantısı bulunamadı.";
                GartaTro.UI.Helpers.DialogHelper.ShowInfo("Seçilen aboneler arasında doğrudan herhangi bir şebeke/iletişim bağlantısı bulunamadı.", "Sonuç Bulunamadı");
            }
            else
            {
                NetworkStatusMessage = $"Analiz tamamlandı. {NetworkResults.Count} bağlantı bulundu ({numbers.Count} numara tarandı).";
            }
        }
        catch (Exception ex)
        {
            NetworkStatusMessage = $"Hata oluştu: {ex.Message}";
        }
        finally
        {
            IsNetworkLoading = false;
        }
    }

    /// <summary>
    /// Runs the two-number analysis while holding _dbContextLock the whole time, including the
    /// early return for missing numbers, which still passes through finally. The results replace
    /// the stored subscriber details, the statistics and the matched records, and the first page is
    /// shown.
    /// </summary>
    private async Task AnalyzeContactsAsync()
    {
        await _dbContextLock.WaitAsync();
        try
        {
            IsLoading = true;
            ProgressTitle = "KARŞILIKLI TEMAS ANALİZİ";
            NoResultsFound = false;
            StatusMessage = "Analiz yapılıyor...";
        
            // Numaraları al (ComboBox seçiminden veya text'ten)
            var phone1 = SelectedSubscriber?.PhoneNumber ?? CleanPhoneNumber(PhoneNumber1);
            var phone2 = SelectedContact?.PhoneNumber ?? CleanPhoneNumber(PhoneNumber2);
            
            // Text such as "- Name" cleans to an empty string and stops here. CanAnalyze is not
            // consulted when NavigateToMutualContactAsync calls this method directly.
            if (string.IsNullOrEmpty(phone1) || string.IsNullOrEmpty(phone2))
            {
                StatusMessage = "Geçerli telefon numaraları girilmedi";
                return;
            }
            
            // Tarih filtresi bilgisini hazırla
            var dateFilterInfo = IsDateFilterEnabled 
                ? $" (Tarih: {StartDate?.ToString("dd.MM.yyyy") ?? "Başlangıç yok"} - {EndDate?.ToString("dd.MM.yyyy") ?? "Bitiş yok"}, Saat: {StartTimeText}-{EndTimeText})"
                : "";
            
            StatusMessage = $"Analiz yapılıyor: {phone1} <-> {phone2}{dateFilterInfo}";
            
            UpdateProgress(10, "Aşama 1/4: Kimlik ve Proje Bilgileri Sorgulanıyor...", "Hedef numaralar ve aktif proje kayıtları kontrol ediliyor...", isIndeterminate: false);
            await Task.Yield();
            
            // Stage reports from the analysis service go straight into the shared overlay.
            var progress = new Progress<(int Percentage, string Message, string Detail)>(report =>
            {
                UpdateProgress(report.Percentage, report.Message, report.Detail, isIndeterminate: false);
            });

            // HTS uygulamasındaki mantık: Karşılıklı iletişim analizi (veritabanı sorgulama)
            var result = await _analysisService.GetMutualContactsAsync(
                phone1, 
                phone2,
                CurrentProjectName,
                IsDateFilterEnabled ? StartDate : null,
                IsDateFilterEnabled ? EndDate : null,
                IsDateFilterEnabled ? StartTimeText : null,
                IsDateFilterEnabled ? EndTimeText : null,
                progress);

            StatusMessage = $"Sorgu tamamlandı{dateFilterInfo}: {result.RecordsFromSubscriber1.Count} + {result.RecordsFromSubscriber2.Count} kayıt";
            
            // Abone 1 bilgileri
            if (result.Subscriber1 != null)
            {
                // The details are copied into a new Subscriber, and each text field the service
                // returns as null becomes an empty string.
                Subscriber1Info = new Subscriber
                {
                    PhoneNumber = result.Subscriber1.PhoneNumber ?? "",
                    Name = result.Subscriber1.Name ?? "",
                    Surname = result.Subscriber1.Surname ?? "",
                    Address = result.Subscriber1.Address ?? "",
                    BirthDate = result.Subscriber1.BirthDate ?? "",
                    BirthPlace = result.Subscriber1.BirthPlace ?? "",
                    District = result.Subscriber1.District ?? "",
                    City = result.Subscriber1.City ?? "",
                    IdentityNo = result.Subscriber1.IdentityNo ?? "",
                    MotherName = result.Subscriber1.MotherName ?? "",
                    FatherName = result.Subscriber1.FatherName ?? "",
                    FileName = result.Subscriber1.FileName ?? "",
                    ExcelRowNumber = result.Subscriber1.ExcelRowNumber
                };
            }
            else
            {
                // When no subscriber row is found, only the picker text is kept as the number, not
                // the cleaned digits.
                Subscriber1Info = new Subscriber { PhoneNumber = PhoneNumber1 ?? "" };
            }
            
            // Abone 2 bilgileri
            if (result.Subscriber2 != null)
            {
                Subscriber2Info = new Subscriber
                {
                    PhoneNumber = result.Subscriber2.PhoneNumber ?? "",
                    Name = result.Subscriber2.Name ?? "",
                    Surname = result.Subscriber2.Surname ?? "",
                    Address = result.Subscriber2.Address ?? "",
                    BirthDate = result.Subscriber2.BirthDate ?? "",
                    BirthPlace = result.Subscriber2.BirthPlace ?? "",
                    District = result.Subscriber2.District ?? "",
                    City = result.Subscriber2.City ?? "",
                    IdentityNo = result.Subscriber2.IdentityNo ?? "",
                    MotherName = result.Subscriber2.MotherName ?? "",
                    FatherName = result.Subscriber2.FatherName ?? "",
                    FileName = result.Subscriber2.FileName ?? "",
                    ExcelRowNumber = result.Subscriber2.ExcelRowNumber
                };
            }
            else
            {
                Subscriber2Info = new Subscriber { PhoneNumber = PhoneNumber2 ?? "" };
            }
            
            // Fallback isim: Subscriber tablosunda bulunamazsa UI'dan gelen isimleri kullan
            if (string.IsNullOrWhiteSpace(Subscriber1Info.Name) || Subscriber1Info.Name == "YOK")
            {
                // A missing or "YOK" name is replaced by the picker item's name when an item is
                // selected; typed numbers have no fallback.
                if (SelectedSubscriber != null && !string.IsNullOrWhiteSpace(SelectedSubscriber.Name))
                {
                    Subscriber1Info.Name = SelectedSubscriber.Name;
                }
            }
            if (string.IsNullOrWhiteSpace(Subscriber2Info.Name) || Subscriber2Info.Name == "YOK")
            {
                if (SelectedContact != null && !string.IsNullOrWhiteSpace(SelectedContact.Name))
                {
                    Subscriber2Info.Name = SelectedContact.Name;
                }
            }
            
            // HTS Uygulamasındaki Gelen/Giden Çift Sayımı Mantığı
            AllRecordsSubscriber1 = result.RecordsFromSubscriber1;
            AllRecordsSubscriber2 = result.RecordsFromSubscriber2;
            AllMatchedRecords = result.MatchedRecords;
            
            // TotalDuration is formatted with whole hours, so totals beyond one day do not wrap:
            // 26 hours 5 minutes 3 seconds becomes "26:05:03".
            TotalCallCount = result.TotalCallCount;
            
            // TotalDuration: Sadece görüşme süresi (CDR Duration), TimeSpan
            TotalDuration = $"{(int)result.TotalDuration.TotalHours:D2}:{result.TotalDuration.Minutes:D2}:{result.TotalDuration.Seconds:D2}";
            
            // Arama bazlı hesaplama: hangi abone aramayı başlattı
            int fromSub1 = 0;
            int fromSub2 = 0;
            
            foreach (var matched in result.MatchedRecords)
            {
                bool isFromSubscriber1;
                if (matched.Record1 != null)
                {
                    // Who started a pair is read from subscriber 1's side when it is present: a
                    // non-incoming type on Record1 means subscriber 1 started it. With only
                    // Record2, an incoming type on subscriber 2's side also means subscriber 1
                    // started it. Pairs with neither record are skipped, so the two counts can add
                    // up to less than the matched total.
                    isFromSubscriber1 = !ContactRecordMatcherService.IsIncomingCallType(matched.Record1.Type);
                }
                else if (matched.Record2 != null)
                {
                    isFromSubscriber1 = ContactRecordMatcherService.IsIncomingCallType(matched.Record2.Type);
                }
                else
                {
                    continue;
                }
                
                if (isFromSubscriber1)
                {
                    fromSub1++;
                }
                else
                {
                    fromSub2++;
                }
            }
            
            CallsFromSubscriber1 = fromSub1;
            CallsFromSubscriber2 = fromSub2;

            // TotalRecords is first set to the full count, then LoadPage resets it to the count
            // left after the current search text.
            TotalRecords = AllMatchedRecords.Count;
            CurrentPage = 1;
            LoadPage();
            
            if (AllMatchedRecords.Count == 0)
            {
                NoResultsFound = true;
                StatusMessage = $"⚠️ Belirtilen kriterlerde {phone1} ile {phone2} arasında hiçbir karşılıklı temas kaydı bulunamadı.";
                GartaTro.UI.Helpers.DialogHelper.ShowInfo($"Belirtilen kriterlerde {phone1} ile {phone2} arasında herhangi bir karşılıklı temas/iletişim kaydı bulunamadı.", "Sonuç Bulunamadı");
            }
            else
            {
                NoResultsFound = false;
                // HasBothDirections comes from each matched record, and every other record counts
                // as one-directional.
                var bothDirectionCount = AllMatchedRecords.Count(m => m.HasBothDirections);
                var oneDirectionCount = AllMatchedRecords.Count - bothDirectionCount;
                StatusMessage = $"Analiz tamamlandı - {TotalCallCount} eşleşmiş kayıt ({bothDirectionCount} çift yönlü, {oneDirectionCount} tek yönlü) - Toplam Süre: {TotalDuration}";
            }
        }
        catch (Exception ex)
        {
            // The dialog shows the stack trace to the user as well as the message.
            MessageBox.Show($"Analiz sırasında hata oluştu:\n\n{ex.Message}\n\nDetay:\n{ex.StackTrace}", 
                          "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusMessage = $"Analiz başarısız: {ex.Message}";
        }
        finally
        {
            // The flag and the semaphore are both released whatever happened, including after the
            // early return.
            IsLoading = false;
            _dbContextLock.Release();
        }
    }

    /// <summary>
    /// Exports the matched records that pass the current search, from all pages rather than just
    /// the visible one, passing the user's Documents folder as the target directory, and then
    /// offers to open the file. With no records it returns without a message.
    /// </summary>
    private async Task ExportToExcelAsync(object? parameter = null)
    {
        if (AllMatchedRecords.Count == 0)
            return;

        try
        {
            IsLoading = true;
            ProgressTitle = "EXCEL RAPORU OLUŞTURULUYOR";
            UpdateProgress(30, "Veriler Hazırlanıyor...", "Karşılıklı temas kayıtları Excel tablosuna aktarılıyor...", isIndeterminate: true);
            StatusMessage = "Excel dosyası oluşturuluyor...";

            await Task.Yield();

            var defaultDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            
            // Starts from all matched records filtered by SearchText, not from MatchedRecords, so
            // the export does not depend on the current page.
            var recordsToExport = FilterMatchedRecords(AllMatchedRecords);
            
            List<string>? exportHeaders = null;
            if (parameter is DataGrid grid)
            {
                // Collects the headers of the visible columns in their on-screen order, leaving
                // out any header that is empty or has no text form. exportHeaders stays null when
                // no grid is passed.
                exportHeaders = grid.Columns
                    .Where(c => c.Visibility == Visibility.Visible)
                    .OrderBy(c => c.DisplayIndex)
                    .Select(c => c.Header?.ToString() ?? "")
                    .Where(h => !string.IsNullOrEmpty(h))
                    .ToList();
                    
                // Reproduces the grid's sort. The first SortDescription becomes OrderBy or
                // OrderByDescending and each later one a ThenBy, so multi-column sorts keep their
                // priority. With no sort, the filtered order is kept.
                if (grid.Items.SortDescriptions.Count > 0)
                {
                    IOrderedEnumerable<MatchedContactRecord>? orderedQuery = null;
                    foreach (var sd in grid.Items.SortDescriptions)
                    {
                        // Maps the grid's binding paths to record values, and any unknown path
                        // sorts by CallDateTime. Keys are compared as objects by the default
                        // comparer, and a missing Record1 or Record2 gives null.
                        Func<MatchedContactRecord, object?> propSelector = sd.PropertyName switch
                        {
                            ("CallDateTime") => (r => r.CallDateTime),
                            ("DateTimeDisplay") => (r => r.CallDateTime),
                            ("Record1.Duration") => (r => r.Record1?.Duration),
                            ("Record1.IMEI") => (r => r.Record1?.IMEI),
                            ("Record1.BaseNumber") => (r => r.Record1?.BaseNumber),
                            ("Record1.FileName") => (r => r.Record1?.FileName),
                            ("Record1.ExcelRowNumber") => (r => r.Record1?.ExcelRowNumber),
                            ("Record1.Type") => (r => r.Record1?.Type),
                            ("Record2.Type") => (r => r.Record2?.Type),
                            ("Record2.ExcelRowNumber") => (r => r.Record2?.ExcelRowNumber),
                            ("Record2.FileName") => (r => r.Record2?.FileName),
                            ("Record2.BaseNumber") => (r => r.Record2?.BaseNumber),
                            ("Record2.IMEI") => (r => r.Record2?.IMEI),
                            ("Record2.Duration") => (r => r.Record2?.Duration),
                            _ => (r => r.CallDateTime)
                        };
                        
                        if (orderedQuery == null)
                            orderedQuery = sd.Direction == System.ComponentModel.ListSortDirection.Ascending 
                                ? recordsToExport.OrderBy(propSelector) 
                                : recordsToExport.OrderByDescending(propSelector);
                        else
                            orderedQuery = sd.Direction == System.ComponentModel.ListSortDirection.Ascending 
                                ? orderedQuery.ThenBy(propSelector) 
                                : orderedQuery.ThenByDescending(propSelector);
                    }
                    
                    if (orderedQuery != null)
                    {
                        recordsToExport = orderedQuery.ToList();
                    }
                }
            }
            
            // The picker texts as shown, not the cleaned numbers, are passed to the export.
            string excelPath = await ExcelExportService.ExportMutualContactAnalysisAsync(
                recordsToExport,
                PhoneNumber1,
                PhoneNumber2,
                defaultDir,
                exportHeaders);

            StatusMessage = "Excel aktarımı tamamlandı.";
            
            var result = MessageBox.Show($"Analiz başarıyla Excel'e aktarıldı:\n{excelPath}\n\nDosyayı açmak ister misiniz?",
                "Aktarım Başarılı", MessageBoxButton.YesNo, MessageBoxImage.Information);
                
            if (result == MessageBoxResult.Yes)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = excelPath,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Excel aktarımı sırasında hata oluştu:\n{ex.Message}",
                "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusMessage = "Excel aktarımı başarısız.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Rebuilds the visible page from AllMatchedRecords: it applies the search, sets TotalRecords
    /// to the filtered count, then takes PageSize items starting at (CurrentPage - 1) × PageSize.
    /// Example: page 3 at 50 per page skips 100 items and shows items 101–150.
    /// </summary>
    private void LoadPage()
    {
        RecordsSubscriber1.Clear();
        RecordsSubscriber2.Clear();
        
        // Arama filtresini uygula
        var filteredRecords = FilterMatchedRecords(AllMatchedRecords);
        
        // Toplam sayıyı filtreli kayıtlara göre güncelle
        TotalRecords = filteredRecords.Count;
        
        // Sayfalama: Sadece PageSize kadar kayıt al
        var pageRecords = filteredRecords
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .ToList();
        
        // Eşleşmiş kayıtları doldur
        MatchedRecords.ReplaceAll(pageRecords);
        
        // UI'ı güncelle
        OnPropertyChanged(nameof(PageInfo));
        ((RelayCommand)PreviousPageCommand).NotifyCanExecuteChanged();
        ((RelayCommand)NextPageCommand).NotifyCanExecuteChanged();
        
        // Whether export is allowed depends on AllMatchedRecords, which may just have been
        // replaced, so the command is queried again on every page load.
        if (ExportToExcelCommand is AsyncRelayCommand<object?> exportCmd)
             exportCmd.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Eşleşmiş kayıtlar (karşılıklı temas analizi)
    /// </summary>
    private List<MatchedContactRecord> FilterMatchedRecords(List<MatchedContactRecord> records)
    {
        // Returns the input list itself when the search is blank, so callers must not change the
        // list they get back. Otherwise it returns a new list of the pairs where either side's
        // date, type, IMEI or base number contains the text, ignoring case.
        if (string.IsNullOrWhiteSpace(SearchText))
            return records;
        
        var search = SearchText.ToLower();
        return records.Where(r => 
            (r.Record1 != null && (
                r.Record1.Date.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                (r.Record1.Type?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (r.Record1.IMEI?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (r.Record1.BaseNumber?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
            )) ||
            (r.Record2 != null && (
                r.Record2.Date.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                (r.Record2.Type?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (r.Record2.IMEI?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (r.Record2.BaseNumber?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
            ))
        ).ToList();
    }

    private List<MutualContactRecord> FilterRecords(List<MutualContactRecord> records)
    {
        if (string.IsNullOrWhiteSpace(SearchText))
            return records;
        
        var searchLower = SearchText.ToLower();
        return records.Where(r => 
            r.Date?.ToLower().Contains(searchLower) == true ||
            r.IMEI?.ToLower().Contains(searchLower) == true ||     // Cihaz IMEI
            r.BaseNumber?.ToLower().Contains(searchLower) == true || // Direk HTS Baz İstasyonu Numarası
            r.Type?.ToLower().Contains(searchLower) == true ||
            r.FileName?.ToLower().Contains(searchLower) == true
        ).ToList();
    }
    
    /// <summary>
    /// A new search starts at page 1, because the current page could lie beyond the new filtered
    /// page count.
    /// </summary>
    private void ApplySearch()
    {
        CurrentPage = 1;
        LoadPage();
    }

    /// <summary>
    /// Resets the mutual-contact tab: the pickers, subscriber details, records, search, paging and
    /// statistics. The loaded subscriber and counterpart lists stay, and the network and timeline
    /// tabs are not touched.
    /// </summary>
    private void ClearData()
    {
        // Phone numbers temizleniyor
        PhoneNumber1 = string.Empty;
        PhoneNumber2 = string.Empty;
        // Setting the selections to null after the texts are emptied starts no contact load,
        // because the setter loads only for a non-null item.
        SelectedSubscriber = null;
        SelectedContact = null;
        
        // Subscriber bilgileri temizleniyor
        Subscriber1Info = null;
        Subscriber2Info = null;
        
        // Records temizleniyor
        RecordsSubscriber1.Clear();
        RecordsSubscriber2.Clear();
        AllRecordsSubscriber1.Clear();
        AllRecordsSubscriber2.Clear();
        MatchedRecords.Clear();
        AllMatchedRecords.Clear();
        
        // Search ve sayfalama sıfırlanıyor
        SearchText = string.Empty;
        TotalRecords = 0;
        CurrentPage = 1;
        
        // İstatistikler sıfırlanıyor
        TotalCallCount = 0;
        TotalDuration = "00:00:00";
        CallsFromSubscriber1 = 0;
        CallsFromSubscriber2 = 0;
        
        StatusMessage = "Veriler temizlendi";
    }
    
    /// <summary>
    /// This bound check repeats the command's CanExecute, so a direct call cannot move below page 1
    /// or past the last page.
    /// </summary>
    private void PreviousPage()
    {
        if (CurrentPage > 1)
        {
            CurrentPage--;
            LoadPage();
        }
    }
    
    private void NextPage()
    {
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
            LoadPage();
        }
    }

    #region INotifyPropertyChanged


    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged with the given name. CallerMemberName supplies the calling member's
    /// name when none is passed, although every call in this class passes nameof.
    /// </summary>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Applies a global date filter broadcast by writing the backing fields directly. The values
    /// are therefore not clamped to the project range, and the setters do not send them back to the
    /// settings service. The timeline fields follow only when the filter is enabled and only for
    /// values that are present, and all affected properties are announced afterwards.
    /// </summary>
    public void Receive(DateFilterChangedMessage message)
    {
        _isDateFilterEnabled = message.IsEnabled;
        _startDate = message.StartDate;
        _endDate = message.EndDate;
        _startTimeText = message.StartTimeText;
        _endTimeText = message.EndTimeText;
        
        // Global filtre açıksa zaman tüneli tarihlerini de aynı değerlerle güncelle
        if (message.IsEnabled)
        {
            if (message.StartDate.HasValue) _timelineStartDate = message.StartDate;
            if (message.EndDate.HasValue) _timelineEndDate = message.EndDate;
            if (!string.IsNullOrEmpty(message.StartTimeText)) _timelineStartTimeText = message.StartTimeText;
            if (!string.IsNullOrEmpty(message.EndTimeText)) _timelineEndTimeText = message.EndTimeText;
            
            OnPropertyChanged(nameof(TimelineStartDate));
            OnPropertyChanged(nameof(TimelineEndDate));
            OnPropertyChanged(nameof(TimelineStartTimeText));
            OnPropertyChanged(nameof(TimelineEndTimeText));
        }
        
        OnPropertyChanged(nameof(IsDateFilterEnabled));
        OnPropertyChanged(nameof(StartDate));
        OnPropertyChanged(nameof(EndDate));
        OnPropertyChanged(nameof(StartTimeText));
        OnPropertyChanged(nameof(EndTimeText));
    }
    #endregion
}
