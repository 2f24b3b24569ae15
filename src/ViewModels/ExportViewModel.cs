/*
 * Backs a five-step report wizard and a set of one-click exports built from call-record data of
 * one project. Loading reads the project's CDR date range, its subscribers and its file names from
 * the database, merges subscribers whose numbers match after normalization, and seeds every date
 * field from that range. Change handlers on the date, tolerance and template properties clamp
 * values to the project range and clear one cached analysis result. The preview, Word and PDF
 * paths share that result through GetOrComputeAnalysisDataAsync. The selected template's court
 * fields are copied onto each result before rendering, and the summary texts are computed
 * properties refreshed by explicit notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Models.Reporting;
using GartaTro.UI.Services;
using GartaTro.UI.Services.Analysis;
using GartaTro.UI.Services.ContactAnalysis;
using GartaTro.UI.Services.Export;
using GartaTro.UI.Services.Graph;
using GartaTro.UI.Views;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace GartaTro.UI.ViewModels
{
    public partial class ExportViewModel : ObservableObject
    {
        /// <summary>
        /// Services are injected once and kept for the view model's lifetime. The Excel service is
        /// used both as an instance (subscriber and CDR export, base-station lookup) and through
        /// static methods for the contact and base-station sheets.
        /// </summary>
        private readonly ExcelExportService _excelExportService;
        private readonly WordExportService _wordExportService;
        private readonly ContactAnalysisService _contactAnalysisService;
        private readonly CollectiveAnalysisService _collectiveAnalysisService;
        private readonly ReportTemplateService _reportTemplateService;
        /// <summary>
        /// Used directly for the project and subscriber queries in LoadAvailableDataAsync and
        /// handed to ProjectDateHelper and to a new SubscriberLookupService. Both queries written
        /// here use AsNoTracking, so the rows they read are not change-tracked.
        /// </summary>
        private readonly HtsDbContext _dbContext;

        /// <summary>
        /// Selecting a subscriber re-queries CanExecute of the five per-number commands through
        /// these attributes, and OnSelectedSubscriberChanged also clears the analysis cache. It is
        /// also the single-target fallback for reports when no subscriber is ticked in the list.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ExportSubscribersCommand))]
        [NotifyCanExecuteChangedFor(nameof(ExportCdrRecordsCommand))]
        [NotifyCanExecuteChangedFor(nameof(ExportContactAnalysisCommand))]
        [NotifyCanExecuteChangedFor(nameof(ExportBaseStationsCommand))]
        [NotifyCanExecuteChangedFor(nameof(CreateComprehensiveReportCommand))]
        private SubscriberDisplayItem? _selectedSubscriber;

        /// <summary>
        /// Passed unchanged to every export and analysis service call next to the phone number; it
        /// stays null until the view picks one of AvailableFileNames.
        /// </summary>
        [ObservableProperty]
        private string? _selectedFileName;

        /// <summary>
        /// Folder that every export and report writes into. It starts as the user's Documents
        /// folder and changes only through BrowseOutputDirectory or a binding.
        /// </summary>
        [ObservableProperty]
        private string _outputDirectory;

        /// <summary>
        /// True while one of the single exports runs. CanExportForNumber reads it, and each
        /// export's finally block resets it even when the export throws.
        /// </summary>
        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string _statusMessage;

        /// <summary>
        /// Replaced by a new collection on each load. Select-all, the summaries, target selection
        /// and the search filter all work on whichever instance is current.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<SubscriberDisplayItem> _availableSubscribers;

        [ObservableProperty]
        private ObservableCollection<string> _availableFileNames;

        [ObservableProperty]
        private ObservableCollection<ReportTemplate> _availableTemplates;

        /// <summary>
        /// Report commands, wizard steps 3 and 4, the court-record import and the template editing
        /// commands all act on this template. Every change goes through OnSelectedTemplateChanged.
        /// </summary>
        [ObservableProperty]
        private ReportTemplate? _selectedTemplate;

        [ObservableProperty]
        private ObservableCollection<string> _exportHistory;

        /// <summary>
        /// Set from the project's CDR date range. The date handlers clamp against these two values,
        /// and when one of them is null no clamping happens on that side.
        /// </summary>
        [ObservableProperty]
        private DateTime? _projectMinDate;

        [ObservableProperty]
        private DateTime? _projectMaxDate;

        [ObservableProperty]
        private bool _isCollectiveReportEnabled;

        /// <summary>
        /// Mirrors the event start: OnEventDateStartChanged copies every accepted start into it,
        /// and both the data load and the crime-date import set it along with the range.
        /// </summary>
        [ObservableProperty]
        private DateTime _eventDate;

        /// <summary>
        /// A false value written through the property is turned back to true at once by
        /// OnIsEventDateFilterActiveChanged, so reports run with the event-date filter on. The
        /// value still goes into the cache key and into the analysis call.
        /// </summary>
        [ObservableProperty]
        private bool _isEventDateFilterActive;

        [ObservableProperty]
        private DateTime _eventDateStart;

        [ObservableProperty]
        private DateTime _eventDateEnd;

        /// <summary>
        /// Times are kept as HH:mm strings and handed to the analysis service and the cache key as
        /// strings; the defaults 00:00 and 23:59 cover the whole day.
        /// </summary>
        [ObservableProperty]
        private string _eventTimeStart;

        [ObservableProperty]
        private string _eventTimeEnd;

        /// <summary>
        /// Thresholds for the common-base analysis, chosen from AvailableMinSubscriberCounts and
        /// AvailableMinSignalCounts. Both are part of the cache key, and changing either clears the
        /// cached analysis.
        /// </summary>
        [ObservableProperty]
        private int _commonBaseMinSubscribers;

        [ObservableProperty]
        private int _commonBaseMinSignals;

        [ObservableProperty]
        private bool _commonBaseOnlyEventDate;

        /// <summary>
        /// Fixed choice lists filled in the constructor. They are get-only, so bindings see the
        /// same instances for the view model's whole lifetime.
        /// </summary>
        public ObservableCollection<int> AvailableMinSubscriberCounts { get; }
        public ObservableCollection<int> AvailableMinSignalCounts { get; }

        /// <summary>
        /// Separate time window for the co-location analysis. It is seeded from the project range
        /// on load and can be copied from the event range with SyncCoLocationDateWithEventDate.
        /// </summary>
        [ObservableProperty]
        private DateTime _coLocationStartDate;

        [ObservableProperty]
        private DateTime _coLocationEndDate;

        /// <summary>
        /// Time windows for co-location matching. GetOrComputeAnalysisDataAsync sends the selected
        /// Minutes and Text to the analysis and falls back to 60 and the one-hour label when
        /// nothing is selected.
        /// </summary>
        public ObservableCollection<CoLocationToleranceItem> AvailableCoLocationTolerances { get; }

        [ObservableProperty]
        private CoLocationToleranceItem? _selectedCoLocationTolerance;

        [ObservableProperty]
        private string _coLocationStartTime;

        [ObservableProperty]
        private string _coLocationEndTime;

        /// <summary>
        /// Distance choices in metres, from 0 to 5000. A null selection falls back to 500 and its
        /// label when the analysis runs.
        /// </summary>
        public ObservableCollection<CoLocationDistanceToleranceItem> AvailableCoLocationDistanceTolerances { get; }

        [ObservableProperty]
        private CoLocationDistanceToleranceItem? _selectedCoLocationDistanceTolerance;

        /// <summary>
        /// Drives the report progress overlay. Each report method sets it true before the analysis
        /// and resets it in its finally block, so an exception never leaves the overlay showing.
        /// </summary>
        [ObservableProperty]
        private bool _isReportGenerating;

        [ObservableProperty]
        private string _reportProgressStageText;

        /// <summary>
        /// Percent from 0 to 100. The report methods set 10, 95 and 100 themselves, and the
        /// Progress callback overwrites it with whatever value the analysis or rendering service
        /// reports, keeping the text field in step as %N.
        /// </summary>
        [ObservableProperty]
        private int _reportProgressValue;

        [ObservableProperty]
        private string _reportProgressPercentText;

        /// <summary>
        /// When true, the Word and PDF commands open the preview window instead of writing a file
        /// directly; it starts as true.
        /// </summary>
        [ObservableProperty]
        private bool _isPreviewBeforeExportEnabled;

        /// <summary>
        /// Single-entry cache holding the last analysis result and the key it was computed for.
        /// InvalidateAnalysisCache nulls both together, and a fresh computation sets both together,
        /// so a cache hit needs a non-null result and an identical key.
        /// </summary>
        private CollectiveReportData? _cachedAnalysisData;
        private string? _cachedAnalysisKey;

        /// <summary>
        /// Project filter for every query and export; null or empty means all projects in the
        /// database. It is a plain property, so changing it raises no notification and does not
        /// reload data by itself.
        /// </summary>
        public string? CurrentProjectName { get; set; }

        /// <summary>
        /// Computed from the two project dates. Neither date carries a NotifyPropertyChangedFor for
        /// this property, so LoadAvailableDataAsync raises its change notice by hand. If either
        /// date is missing, the whole-file label is shown.
        /// </summary>
        public string ProjectDateRangeText
        {
            get
            {
                if (ProjectMinDate.HasValue && ProjectMaxDate.HasValue)
                {
                    return $"{ProjectMinDate:dd.MM.yyyy} - {ProjectMaxDate:dd.MM.yyyy}";
                }
                return "Tüm Dosya";
            }
        }

        /// <summary>
        /// Writes backing fields directly instead of the generated properties, so none of the
        /// On...Changed handlers (date clamping, cache invalidation, the filter revert) run during
        /// construction. No data is loaded here; InitializeAsync must be awaited afterwards to fill
        /// subscribers, dates and templates.
        /// </summary>
        public ExportViewModel(
            ExcelExportService excelExportService,
            WordExportService wordExportService,
            ContactAnalysisService contactAnalysisService,
            CollectiveAnalysisService collectiveAnalysisService,
            ReportTemplateService reportTemplateService,
            HtsDbContext dbContext)
        {
            _excelExportService = excelExportService;
            _wordExportService = wordExportService;
            _contactAnalysisService = contactAnalysisService;
            _collectiveAnalysisService = collectiveAnalysisService;
            _reportTemplateService = reportTemplateService;
            _dbContext = dbContext;

            _outputDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            _statusMessage = "Hazır";
            _availableSubscribers = new ObservableCollection<SubscriberDisplayItem>();
            _availableFileNames = new ObservableCollection<string>();
            _exportHistory = new ObservableCollection<string>();

            // Event and co-location ranges start as today until LoadAvailableDataAsync replaces
            // them with the project's CDR range. If the project has no dates, today stays and no
            // clamping applies.
            _eventDate = DateTime.Today;
            _isEventDateFilterActive = true;
            _eventDateStart = DateTime.Today;
            _eventDateEnd = DateTime.Today;
            _eventTimeStart = "00:00";
            _eventTimeEnd = "23:59";

            // The defaults of 2 subscribers and 1 signal are both members of the choice lists
            // below, so the combo boxes show a matching item.
            _commonBaseMinSubscribers = 2;
            _commonBaseMinSignals = 1;
            AvailableMinSubscriberCounts = new ObservableCollection<int> { 1, 2, 3, 4, 5 };
            AvailableMinSignalCounts = new ObservableCollection<int> { 1, 2, 3, 5, 10, 20, 50 };

            _coLocationStartDate = DateTime.Today;
            _coLocationEndDate = DateTime.Today;
            // Each item pairs a label with a number of minutes, and the two must be kept
            // consistent by hand. For example, the one-hour entry carries 60, which
            // LoadAvailableDataAsync looks up as the default.
            AvailableCoLocationTolerances = new ObservableCollection<CoLocationToleranceItem>
            {
                new CoLocationToleranceItem("15 Dakika", 15),
                new CoLocationToleranceItem("30 Dakika", 30),
                new CoLocationToleranceItem("45 Dakika", 45),
                new CoLocationToleranceItem("1 Saat", 60),
                new CoLocationToleranceItem("2 Saat", 120),
                new CoLocationToleranceItem("3 Saat", 180),
                new CoLocationToleranceItem("6 Saat", 360),
                new CoLocationToleranceItem("12 Saat", 720),
                new CoLocationToleranceItem("24 Saat", 1440)
            };

            // LoadAvailableDataAsync looks up the 500 m entry by value and falls back to index 2,
            // which is that same entry in this order; reordering the list changes what the
            // fallback picks.
            AvailableCoLocationDistanceTolerances = new ObservableCollection<CoLocationDistanceToleranceItem>
            {
                new CoLocationDistanceToleranceItem("Sadece Aynı Baz (0 m)", 0),
                new CoLocationDistanceToleranceItem("250 Metre", 250),
                new CoLocationDistanceToleranceItem("500 Metre (Önerilen)", 500),
                new CoLocationDistanceToleranceItem("1.000 Metre (1 km)", 1000),
                new CoLocationDistanceToleranceItem("2.000 Metre (2 km)", 2000),
                new CoLocationDistanceToleranceItem("5.000 Metre (5 km)", 5000)
            };

            _coLocationStartTime = "00:00";
            _coLocationEndTime = "23:59";
            _reportProgressStageText = "Rapor hazırlanıyor...";
            _reportProgressPercentText = "%0";
            _isPreviewBeforeExportEnabled = true;
            _availableTemplates = new ObservableCollection<ReportTemplate>();

            // The wizard starts at step 1. The search text starts empty, so ApplySubscriberFilter
            // leaves the list unfiltered.
            _currentWizardStep = 1;
            _subscriberSearchText = string.Empty;
        }

        /// <summary>
        /// Replaces the template list in place with the stored templates and runs
        /// EnsureDefaultSections on each before it is shown. It then selects the first template,
        /// which fires OnSelectedTemplateChanged and attaches the section listeners. Errors are
        /// only logged; the status message is not changed.
        /// </summary>
        public async Task LoadTemplatesAsync()
        {
            try
            {
                var templates = await _reportTemplateService.LoadTemplatesAsync();
                AvailableTemplates.Clear();
                foreach (var t in templates)
                {
                    t.EnsureDefaultSections();
                    AvailableTemplates.Add(t);
                }

                // An empty store leaves SelectedTemplate null, which makes every report command
                // stop with the template warning.
                SelectedTemplate = AvailableTemplates.FirstOrDefault();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Şablonlar yüklenirken hata");
            }
        }

        [RelayCommand]
        private void CreateNewTemplate()
        {
            // The Id is the first 8 hex digits of a new GUID in N format (32 hex digits, no
            // hyphens). The name counts the existing templates, so with 3 loaded the new one is
            // Özel Şablon 4. The template exists only in memory until SaveCurrentTemplateAsync
            // stores it.
            var newTpl = new ReportTemplate
            {
                Id = Guid.NewGuid().ToString("N")[..8],
                Name = $"Özel Şablon {AvailableTemplates.Count + 1}",
                Description = "Kullanıcı tanımlı bilirkişi analiz şablonu",
                IsBuiltIn = false
            };
            newTpl.EnsureDefaultSections();
            AvailableTemplates.Add(newTpl);
            SelectedTemplate = newTpl;
            StatusMessage = "Yeni şablon oluşturuldu. Ayarları yapıp 'Şablonu Kaydet' butonuna basabilirsiniz.";
        }

        [RelayCommand]
        private void DuplicateCurrentTemplate()
        {
            if (SelectedTemplate == null) return;
            // The copy is marked as not built-in, so DeleteCurrentTemplateAsync allows removing
            // it. Like a new template, it is not persisted until it is saved.
            var clone = SelectedTemplate.Clone(false);
            clone.Name = SelectedTemplate.Name + " (Kopya)";
            clone.IsBuiltIn = false;
            AvailableTemplates.Add(clone);
            SelectedTemplate = clone;
            StatusMessage = $"'{clone.Name}' şablon kopyası oluşturuldu.";
        }

        [RelayCommand]
        private async Task SaveCurrentTemplateAsync()
        {
            if (SelectedTemplate == null) return;
            try
            {
                // Both calls run on the template right before it is handed to SaveTemplateAsync,
                // so whatever they recompute is what gets stored. The status text and dialog
                // appear only after the save returns without throwing.
                SelectedTemplate.SyncLegacyBooleans();
                SelectedTemplate.NormalizeOrderIndices();
                await _reportTemplateService.SaveTemplateAsync(SelectedTemplate);
                StatusMessage = $"✅ '{SelectedTemplate.Name}' şablonu başarıyla kaydedildi.";
                MessageBox.Show($"'{SelectedTemplate.Name}' şablonu başarıyla kaydedildi.", "Şablon Kaydedildi", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Şablon kaydedilemedi");
                MessageBox.Show("Şablon kaydedilirken hata oluştu:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private async Task DeleteCurrentTemplateAsync()
        {
            if (SelectedTemplate == null) return;
            // Built-in templates are refused before any confirmation is asked. A user template is
            // removed from storage first and from the list only if that succeeds.
            if (SelectedTemplate.IsBuiltIn)
            {
                MessageBox.Show("Sistem tarafından sağlanan hazır şablonlar silinemez.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show($"'{SelectedTemplate.Name}' şablonunu silmek istediğinize emin misiniz?", "Şablon Sil", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                await _reportTemplateService.DeleteTemplateAsync(SelectedTemplate.Id);
                // Removing the selected item and then selecting the first remaining one fires
                // OnSelectedTemplateChanged, which detaches the listeners from the deleted
                // template. With no templates left, the selection becomes null.
                AvailableTemplates.Remove(SelectedTemplate);
                SelectedTemplate = AvailableTemplates.FirstOrDefault();
                StatusMessage = "Şablon silindi.";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Şablon silinemedi");
            }
        }

        /// <summary>
        /// Reordering is delegated to the template. A null section from the command parameter, or
        /// no selected template, makes both move commands do nothing.
        /// </summary>
        [RelayCommand]
        private void MoveSectionUp(ReportSectionItem? section)
        {
            if (section == null || SelectedTemplate == null) return;
            SelectedTemplate.MoveSectionUp(section);
        }

        [RelayCommand]
        private void MoveSectionDown(ReportSectionItem? section)
        {
            if (section == null || SelectedTemplate == null) return;
            SelectedTemplate.MoveSectionDown(section);
        }

        [RelayCommand]
        private void ResetSectionsToDefault()
        {
            if (SelectedTemplate == null) return;
            var result = MessageBox.Show("Seçili şablonun bölüm sıralaması ve formatları fabrika ayarlarına döndürülecektir. Onaylıyor musunuz?", "Sıfırlama Onayı", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Only an explicit Yes goes on; any other answer leaves the sections untouched.
            if (result != MessageBoxResult.Yes) return;

            SelectedTemplate.ResetSectionsToDefault();
            StatusMessage = "Bölüm sıralaması ve formatlar varsayılana döndürüldü.";
        }

        [RelayCommand]
        private void PreviewSectionVariant(ReportSectionItem? section)
        {
            if (section == null) return;
            // Opens a modal window owned by the main window; the call returns only after the
            // window closes.
            var previewWin = new SectionVariantPreviewWindow(section)
            {
                Owner = Application.Current.MainWindow
            };
            previewWin.ShowDialog();
        }

        /// <summary>
        /// Attached to the selected template's Sections collection. Each added section gets the
        /// same property listener that existing sections received in OnSelectedTemplateChanged, so
        /// editing a section added later also triggers SyncLegacyBooleans.
        /// </summary>
        private void OnSectionsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (ReportSectionItem newItem in e.NewItems)
                {
                    newItem.PropertyChanged += OnSectionPropertyChanged;
                }
            }
        }

        private void OnSectionPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any property change on any listened section resyncs the currently selected template;
            // the sender is not inspected.
            SelectedTemplate?.SyncLegacyBooleans();
        }

        [RelayCommand]
        private void OpenCourtRecordImportDialog()
        {
            try
            {
                // A template is required first because every imported field is written onto
                // SelectedTemplate, not onto the view model.
                if (SelectedTemplate == null)
                {
                    MessageBox.Show("Lütfen önce bir rapor şablonu seçin.", "Şablon Seçiniz", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var dialog = new CourtRecordImportDialog();
                // The owner is the window that has focus, falling back to the main window, so the
                // dialog is tied to the window the user is working in. If neither exists, the
                // dialog opens without an owner.
                var activeOwner = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current.MainWindow;
                if (activeOwner != null)
                {
                    dialog.Owner = activeOwner;
                }

                // Only a confirmed dialog with result data is applied. Each field overwrites the
                // template only when the import found non-blank text, so an empty field in the
                // record keeps what the user already typed.
                if (dialog.ShowDialog() == true && dialog.ResultData != null)
                {
                    var data = dialog.ResultData;
                    
                    if (!string.IsNullOrWhiteSpace(data.CourtName))
                        SelectedTemplate.CourtName = data.CourtName;
                    
                    if (!string.IsNullOrWhiteSpace(data.CourtCity))
                        SelectedTemplate.CourtCity = data.CourtCity;

                    if (!string.IsNullOrWhiteSpace(data.CaseNo))
                        SelectedTemplate.CaseNo = data.CaseNo;
                    
                    if (!string.IsNullOrWhiteSpace(data.Complainant))
                        SelectedTemplate.Complainant = data.Complainant;
                    
                    if (!string.IsNullOrWhiteSpace(data.DefendantsText))
                        SelectedTemplate.DefendantsText = data.DefendantsText;
                    
                    if (!string.IsNullOrWhiteSpace(data.CrimeType))
                        SelectedTemplate.CrimeType = data.CrimeType;

                    if (!string.IsNullOrWhiteSpace(data.CrimeDateText))
                        SelectedTemplate.CrimeDateText = data.CrimeDateText;

                    if (!string.IsNullOrWhiteSpace(data.AssignmentDateText))
                        SelectedTemplate.AssignmentDateText = data.AssignmentDateText;

                    if (!string.IsNullOrWhiteSpace(data.AllowedDaysText))
                        SelectedTemplate.AllowedDaysText = data.AllowedDaysText;

                    if (!string.IsNullOrWhiteSpace(data.CourtDecreeText))
                        SelectedTemplate.CourtDecreeText = data.CourtDecreeText;

                    if (!string.IsNullOrWhiteSpace(data.IncidentDetailsText))
                        SelectedTemplate.IncidentDetailsText = data.IncidentDetailsText;

                    // suç tarihini rapor aralığı / event date alanlarına da uygula
                    if (!string.IsNullOrWhiteSpace(data.CrimeDateText) &&
                        DateTime.TryParseExact(data.CrimeDateText.Trim(), new[] { "dd.MM.yyyy", "dd/MM/yyyy", "d.M.yyyy", "d/M/yyyy" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedDate))
                    {
                        // Accepted forms are day-first with a dot or slash separator and optional
                        // leading zeros, such as d.M.yyyy; anything else, including trailing time
                        // text, fails the parse and leaves the dates alone. Setting the start and
                        // end goes through their clamp handlers, so a crime date outside the
                        // project range is moved to the nearest project boundary.
                        EventDateStart = parsedDate;
                        EventDateEnd = parsedDate;
                        EventDate = parsedDate;
                    }

                    StatusMessage = "✓ Mahkeme, esas ve sanık değişkenleri duruşma zaptından başarıyla dolduruldu.";
                    MessageBox.Show("Duruşma zaptından tespit edilen mahkeme, dosya, sanık ve suç değişkenleri form alanlarına başarıyla aktarıldı.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Duruşma zaptı içe aktarılırken hata oluştu");
                MessageBox.Show($"Zapt bilgileri aktarılırken hata oluştu:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Runs the data load and then the template load in sequence. Both catch and log their own
        /// exceptions, so the status message set here applies only to something that escapes them.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                await LoadAvailableDataAsync();
                await LoadTemplatesAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ExportViewModel başlatılırken hata oluştu");
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        /// <summary>
        /// Rebuilds everything the wizard picks from for the current project: the date range with
        /// every date field seeded from it, the merged subscriber list with resolved names, and the
        /// project's file names. It can be re-run as a command. Each run replaces
        /// AvailableSubscribers and AvailableFileNames with new collections, and any exception is
        /// logged without touching the status message.
        /// </summary>
        [RelayCommand]
        private async Task LoadAvailableDataAsync()
        {
            try
            {
                // Event date range auto-find logic
                var dateRange = await ProjectDateHelper.GetProjectDateRangeAsync(_dbContext, CurrentProjectName);
                // Both ends must exist; otherwise the dates from the constructor or from a
                // previous load stay as they were. ProjectMinDate and ProjectMaxDate are assigned
                // before the event and co-location dates because those dates' change handlers
                // clamp against the project range, so the new range must be in place first.
                if (dateRange.CdrStart.HasValue && dateRange.CdrEnd.HasValue)
                {
                    ProjectMinDate = dateRange.CdrStart.Value;
                    ProjectMaxDate = dateRange.CdrEnd.Value;

                    // Start is set before end. If the old end is earlier than the new start,
                    // OnEventDateStartChanged pushes the end up to it, and the next assignment
                    // then sets the real end.
                    EventDateStart = dateRange.CdrStart.Value;
                    EventDateEnd = dateRange.CdrEnd.Value;
                    EventDate = dateRange.CdrStart.Value;

                    CoLocationStartDate = dateRange.CdrStart.Value;
                    CoLocationEndDate = dateRange.CdrEnd.Value;

                    CoLocationStartTime = "00:00";
                    CoLocationEndTime = "23:59";

                    // Tolerances get a default only when unset, so a user's choice survives a
                    // reload. 60 minutes is the preferred default, with the first item as
                    // fallback.
                    if (SelectedCoLocationTolerance == null)
                    {
                        SelectedCoLocationTolerance = AvailableCoLocationTolerances.FirstOrDefault(t => t.Minutes == 60) ?? AvailableCoLocationTolerances.First();
                    }

                    if (SelectedCoLocationDistanceTolerance == null)
                    {
                        SelectedCoLocationDistanceTolerance = AvailableCoLocationDistanceTolerances.FirstOrDefault(t => t.Meters == 500) ?? AvailableCoLocationDistanceTolerances[2];
                    }

                    IsEventDateFilterActive = true;

                    OnPropertyChanged(nameof(ProjectDateRangeText));
                }

                // Hangi projeye bakıldığını belirle
                var projectsQuery = _dbContext.Projects.AsNoTracking();
                // With no project name every project is included, so subscribers and file names
                // span the whole database.
                if (!string.IsNullOrEmpty(CurrentProjectName))
                {
                    projectsQuery = projectsQuery.Where(p => p.ProjectName == CurrentProjectName);
                    Log.Information("Export - Proje filtresi: {ProjectName}", CurrentProjectName);
                }

                var projects = await projectsQuery.ToListAsync();
                var projectIds = projects.Select(p => p.Id).ToList();

                // No matching project: both lists are cleared and the method returns before any
                // subscriber query. The date fields from the branch above keep whatever it set.
                if (projectIds.Count == 0)
                {
                    AvailableSubscribers.Clear();
                    AvailableFileNames.Clear();
                    StatusMessage = string.IsNullOrEmpty(CurrentProjectName)
                        ? "Veritabanında veri yok"
                        : $"'{CurrentProjectName}' projesinde veri yok";
                    Log.Warning("Export - Proje ID'leri bulunamadı");
                    return;
                }

                // SADECE seçili projenin abonelerini getir
                var subscribers = await _dbContext.Subscribers
                    .AsNoTracking()
                    .Where(s => s.ProjectId != null && projectIds.Contains(s.ProjectId.Value))
                    .Select(s => new SubscriberDisplayItem
                    {
                        PhoneNumber = s.PhoneNumber,
                        FullName = ((s.Name ?? "") + " " + (s.Surname ?? "")).Trim(),
                        IdentityNo = s.IdentityNo,
                        DisplayText = string.IsNullOrWhiteSpace(s.Name) && string.IsNullOrWhiteSpace(s.Surname)
                            ? s.PhoneNumber
                            : $"{s.Name} {s.Surname} - {s.PhoneNumber}"
                    })
                    .Distinct()
                    .ToListAsync();

                // Normalize ederek tekilleştir (telefon numarası başında sıfır olup olmama durumlarını birleştirir)
                var groupedByNormalized = subscribers.GroupBy(s => 
                {
                    // The grouping key is the normalized national number. For example, 05001112233
                    // and +90 500 111 22 33 both become 5001112233 and land in one group. Only a
                    // blank phone number gives an empty key, and then the raw value is used, so
                    // such rows still group among themselves.
                    var norm = NormalizePhoneNumber(s.PhoneNumber);
                    return !string.IsNullOrEmpty(norm) ? norm : s.PhoneNumber;
                });

                // One entry survives from each group, chosen by three descending boolean keys,
                // where true sorts first: a real, non-placeholder name wins, then an entry with an
                // identity number, then any non-blank name. Example: a group holding a
                // placeholder-named row with an identity number and a properly named row without
                // one keeps the properly named row, because the first key decides before identity
                // is considered.
                subscribers = groupedByNormalized
                    .Select(g => g.OrderByDescending(x => !SubscriberLookupService.IsPlaceholderName(x.FullName))
                                  .ThenByDescending(x => !string.IsNullOrWhiteSpace(x.IdentityNo))
                                  .ThenByDescending(x => !string.IsNullOrWhiteSpace(x.FullName))
                                  .First())
                    .ToList();

                // Projelerin QueriedNumber bilgilerini toplu olarak al
                var projectNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Collects the project's target numbers from QueriedNumber and from OtherNumbers,
                // which may hold several entries separated by comma, semicolon, line breaks or
                // slash; a;b/c gives three. The set ignores case and keeps each trimmed string
                // once but does not normalize, so a number with and without a leading 0 counts as
                // two entries here.
                foreach (var p in projects)
                {
                    if (!string.IsNullOrWhiteSpace(p.QueriedNumber))
                    {
                        projectNumbers.Add(p.QueriedNumber.Trim());
                    }
                    if (!string.IsNullOrWhiteSpace(p.OtherNumbers))
                    {
                        var others = p.OtherNumbers.Split(new[] { ',', ';', '\r', '\n', '/' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var o in others)
                        {
                            var trimmedOther = o.Trim();
                            if (!string.IsNullOrWhiteSpace(trimmedOther))
                            {
                                projectNumbers.Add(trimmedOther);
                            }
                        }
                    }
                }

                // Hedef GSM numarası olup da sistemde hiç abonelik kaydı olmayanları ekle
                foreach (var projNumber in projectNumbers)
                {
                    // A project number counts as present when it equals a loaded subscriber's
                    // number ignoring case, or when both normalize to the same value. Numbers
                    // without any subscriber record are added with an empty name and no identity
                    // number, so they can still be chosen as targets.
                    string normProj = NormalizePhoneNumber(projNumber);
                    bool exists = subscribers.Any(s => 
                        s.PhoneNumber.Equals(projNumber, StringComparison.OrdinalIgnoreCase) || 
                        (!string.IsNullOrEmpty(normProj) && NormalizePhoneNumber(s.PhoneNumber) == normProj));

                    if (!exists)
                    {
                        subscribers.Add(new SubscriberDisplayItem
                        {
                            PhoneNumber = projNumber,
                            FullName = "",
                            IdentityNo = null,
                            DisplayText = projNumber,
                            IsSelected = false
                        });
                    }
                }

                // İsmi yer tutucu olan abonelerin ismini çöz
                var placeholders = subscribers.Where(s => SubscriberLookupService.IsPlaceholderName(s.FullName)).Select(s => s.PhoneNumber).ToList();
                // Names that SubscriberLookupService treats as placeholders are sent in one batch
                // to ResolveNamesForNumbersAsync together with the project ids. Results are looked
                // up by normalized number. A hit replaces the name and rebuilds the display text
                // as name - number; a missing entry, or one that is itself a placeholder, leaves
                // the subscriber unchanged.
                if (placeholders.Count > 0)
                {
                    var lookupService = new SubscriberLookupService(_dbContext);
                    var resolved = await lookupService.ResolveNamesForNumbersAsync(placeholders, projectIds);
                    foreach (var s in subscribers)
                    {
                        if (SubscriberLookupService.IsPlaceholderName(s.FullName))
                        {
                            var normalized = NormalizePhoneNumber(s.PhoneNumber);
                            if (!string.IsNullOrEmpty(normalized) && resolved.TryGetValue(normalized, out var human) && !SubscriberLookupService.IsPlaceholderName(human))
                            {
                                s.FullName = human;
                                s.DisplayText = $"{human} - {s.PhoneNumber}";
                            }
                        }
                    }
                }

                // The final order puts real names first (0), then placeholder names (1), then
                // blank names (2), each group sorted by name and then by number. The blank test
                // comes first, so a blank name lands in group 2 whatever IsPlaceholderName says
                // about it.
                subscribers = subscribers.OrderBy(s => string.IsNullOrWhiteSpace(s.FullName) ? 2 : (SubscriberLookupService.IsPlaceholderName(s.FullName) ? 1 : 0)).ThenBy(s => s.FullName).ThenBy(s => s.PhoneNumber).ToList();

                // A new collection is assigned rather than filling the old one, so the generated
                // setter raises a single change notice and bindings switch to the new list.
                AvailableSubscribers = new ObservableCollection<SubscriberDisplayItem>(subscribers);

                foreach (var s in AvailableSubscribers)
                {
                    // Editing an item's selection or actual user refreshes the summary texts,
                    // since those computed properties have no notifications of their own.
                    s.PropertyChanged += (sender, e) =>
                    {
                        if (e.PropertyName == nameof(SubscriberDisplayItem.IsSelected) || e.PropertyName == nameof(SubscriberDisplayItem.ActualUser))
                        {
                            RefreshSummaryNotifications();
                        }
                    };
                }
                // Raised once after loading, so the counts reflect the new list before any item
                // changes.
                RefreshSummaryNotifications();

                // Dosya adlarını seçili projelerden al
                var fileNames = projects
                    .Select(c => c.FileName)
                    .Where(f => f != null)
                    .Distinct()
                    .OrderBy(f => f)
                    .ToList();

                // File names come only from the loaded projects, with nulls dropped and duplicates
                // removed, sorted by the default string comparer.
                AvailableFileNames = new ObservableCollection<string>(fileNames);

                // Abone bulunamazsa uyarı logla
                if (subscribers.Count == 0)
                {
                    Log.Warning("Veritabanında abone kaydı bulunamadı");
                }
                else
                {
                    Log.Information("Export için {Count} abone yüklendi", subscribers.Count);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Veriler yüklenirken hata oluştu");
            }
        }

        /// <summary>
        /// Ticks every subscriber in the collection, including those hidden by the search filter,
        /// because it walks the collection rather than the filtered view. The explicit refresh
        /// after the loop also covers an empty list, where no item listener fires.
        /// </summary>
        [RelayCommand]
        private void SelectAllSubscribers()
        {
            foreach (var subscriber in AvailableSubscribers)
            {
                subscriber.IsSelected = true;
            }

            InvalidateAnalysisCache();
            RefreshSummaryNotifications();
        }

        /// <summary>
        /// Same as SelectAllSubscribers with the flag cleared. Afterwards, report commands fall
        /// back to SelectedSubscriber as their only target.
        /// </summary>
        [RelayCommand]
        private void DeselectAllSubscribers()
        {
            foreach (var subscriber in AvailableSubscribers)
            {
                subscriber.IsSelected = false;
            }

            InvalidateAnalysisCache();
            RefreshSummaryNotifications();
        }

        [RelayCommand]
        private void BrowseOutputDirectory()
        {
            // A save dialog is used only to pick a folder: the typed file name and the chosen
            // filter are discarded, and just the directory part is kept. If GetDirectoryName
            // yields null, the previous folder stays.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Rapor Kayıt Konumu Seçin",
                FileName = "Raporlar",
                DefaultExt = ".xlsx",
                Filter = "Excel Dosyaları (*.xlsx)|*.xlsx|Word Dosyaları (*.docx)|*.docx|Tüm Dosyalar (*.*)|*.*"
            };

            if (dialog.ShowDialog() == true)
            {
                OutputDirectory = Path.GetDirectoryName(dialog.FileName) ?? OutputDirectory;
            }
        }

        /// <summary>
        /// Unlike the other exports, it has no CanExecute gate and needs no selected subscriber.
        /// Only the file name and output folder are passed, and CurrentProjectName is not sent to
        /// this call.
        /// </summary>
        [RelayCommand]
        private async Task ExportSubscribersAsync()
        {
            try
            {
                IsLoading = true;
                StatusMessage = "Abone bilgileri export ediliyor...";

                var filePath = await _excelExportService.ExportSubscribersAsync(
                    SelectedFileName,
                    OutputDirectory);

                // History and status show only the file name, while the success dialog shows the
                // full path and can open it.
                AddToHistory($"Abone bilgileri: {Path.GetFileName(filePath)}");
                StatusMessage = $"Export tamamlandı: {Path.GetFileName(filePath)}";

                ShowSuccessMessage(filePath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Abone bilgileri export edilirken hata oluştu");
                StatusMessage = $"Hata: {ex.Message}";
                MessageBox.Show($"Export sırasında hata oluştu:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Gated by CanExportForNumber, which is re-evaluated whenever SelectedSubscriber changes.
        /// The guard inside repeats that check and also stops on an empty phone number, which
        /// CanExecute does not test.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExportForNumber))]
        private async Task ExportCdrRecordsAsync()
        {
            if (SelectedSubscriber == null || string.IsNullOrEmpty(SelectedSubscriber.PhoneNumber)) return;

            try
            {
                IsLoading = true;
                StatusMessage = "CDR kayıtları export ediliyor...";

                var filePath = await _excelExportService.ExportCdrRecordsAsync(
                    SelectedSubscriber.PhoneNumber,
                    SelectedFileName,
                    OutputDirectory,
                    CurrentProjectName
                );

                AddToHistory($"CDR kayıtları: {Path.GetFileName(filePath)}");
                StatusMessage = $"Export tamamlandı: {Path.GetFileName(filePath)}";

                ShowSuccessMessage(filePath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "CDR kayıtları export edilirken hata oluştu");
                StatusMessage = $"Hata: {ex.Message}";
                MessageBox.Show($"Export sırasında hata oluştu:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand(CanExecute = nameof(CanExportForNumber))]
        private async Task ExportContactAnalysisAsync()
        {
            if (SelectedSubscriber == null || string.IsNullOrEmpty(SelectedSubscriber.PhoneNumber)) return;

            try
            {
                IsLoading = true;
                StatusMessage = "Contact analizi export ediliyor...";

                // Contacts and their statistics come from two separate service calls with the same
                // number, file and project, awaited one after the other. Both results then go to
                // the static sheet writer.
                var contacts = await _contactAnalysisService.GetContactsForNumberAsync(
                    SelectedSubscriber.PhoneNumber,
                    SelectedFileName,
                    CurrentProjectName);

                var statistics = await _contactAnalysisService.GetContactStatisticsAsync(
                    SelectedSubscriber.PhoneNumber,
                    SelectedFileName,
                    CurrentProjectName);

                var filePath = await ExcelExportService.ExportContactAnalysisAsync(
                    contacts,
                    statistics,
                    OutputDirectory);

                AddToHistory($"Contact analizi: {Path.GetFileName(filePath)}");
                StatusMessage = $"Export tamamlandı: {Path.GetFileName(filePath)}";

                ShowSuccessMessage(filePath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Contact analizi export edilirken hata oluştu");
                StatusMessage = $"Hata: {ex.Message}";
                MessageBox.Show($"Export sırasında hata oluştu:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand(CanExecute = nameof(CanExportForNumber))]
        private async Task ExportBaseStationsAsync()
        {
            if (SelectedSubscriber == null || string.IsNullOrEmpty(SelectedSubscriber.PhoneNumber)) return;

            try
            {
                IsLoading = true;
                StatusMessage = "Baz istasyonları export ediliyor...";

                // Rows are fetched through the service instance and written into OutputDirectory
                // by a static method of the same class.
                var baseStations = await _excelExportService.GetBaseStationsForNumberAsync(
                    SelectedSubscriber.PhoneNumber,
                    SelectedFileName,
                    CurrentProjectName);

                var filePath = await ExcelExportService.ExportBaseStationsAsync(
                    baseStations,
                    OutputDirectory);

                AddToHistory($"Baz istasyonları: {Path.GetFileName(filePath)}");
                StatusMessage = $"Export tamamlandı: {Path.GetFileName(filePath)}";

                ShowSuccessMessage(filePath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Baz istasyonları export edilirken hata oluştu");
                StatusMessage = $"Hata: {ex.Message}";
                MessageBox.Show($"Export sırasında hata oluştu:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Gathers three inputs in sequence: statistics, the top 10 contacts and base stations, all
        /// filtered by the same number, file and project. It then passes them to the Word service
        /// together with the number and project name. A failure in any step skips the rest and is
        /// reported once by the catch.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExportForNumber))]
        private async Task CreateComprehensiveReportAsync()
        {
            if (SelectedSubscriber == null || string.IsNullOrEmpty(SelectedSubscriber.PhoneNumber)) return;

            try
            {
                IsLoading = true;
                StatusMessage = "Kapsamlı rapor oluşturuluyor...";

                var contactStats = await _contactAnalysisService.GetContactStatisticsAsync(
                    SelectedSubscriber.PhoneNumber,
                    SelectedFileName,
                    CurrentProjectName);

                var topContacts = await _contactAnalysisService.GetTopContactsAsync(
                    SelectedSubscriber.PhoneNumber,
                    10,
                    SelectedFileName,
                    CurrentProjectName);

                var baseStations = await _excelExportService.GetBaseStationsForNumberAsync(
                    SelectedSubscriber.PhoneNumber,
                    SelectedFileName,
                    CurrentProjectName);

                var filePath = await _wordExportService.CreateComprehensiveReportAsync(
                    SelectedSubscriber.PhoneNumber,
                    SelectedFileName,
                    contactStats,
                    topContacts,
                    baseStations,
                    OutputDirectory,
                    CurrentProjectName);

                AddToHistory($"Kapsamlı rapor: {Path.GetFileName(filePath)}");
                StatusMessage = $"Rapor oluşturuldu: {Path.GetFileName(filePath)}";

                ShowSuccessMessage(filePath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Kapsamlı rapor oluşturulurken hata oluştu");
                StatusMessage = $"Hata: {ex.Message}";
                MessageBox.Show($"Rapor oluşturulurken hata oluştu:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Turns every analysis input into one string, so equal inputs give equal keys regardless
        /// of order. Numbers are sorted and comma-joined, and the actual-user map is sorted by key
        /// and written as key:value pairs joined by semicolons. Example: numbers [B, A], minSubs 2,
        /// minSignals 1, onlyEventDate false and an empty map give project|A,B|event|2|1|False|co|.
        /// Only the minute and metre values of the tolerances enter the key, not their labels.
        /// </summary>
        private string BuildAnalysisCacheKey(List<string> targetNumbers, string? projectName, bool isFilterActive, DateTime start, DateTime end, string timeStart, string timeEnd,
            int minSubs, int minSignals, bool onlyEventDate, DateTime coStart, DateTime coEnd, string coStartTime, string coEndTime,
            int coTolerance, int coDistTolerance, Dictionary<string, string> actualUsersMap)
        {
            var sortedNumbers = string.Join(",", targetNumbers.OrderBy(n => n));
            var sortedUsers = string.Join(";", actualUsersMap.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}:{kv.Value}"));
            
            // Dates are cut to day precision (yyyyMMdd) and combined with the time strings, so two
            // starts on the same day with different clock times give the same key. With the filter
            // off, the range is replaced by ALL.
            string eventDateKey = isFilterActive 
                ? $"{start:yyyyMMdd}_{timeStart}-{end:yyyyMMdd}_{timeEnd}" 
                : "ALL";
            
            string coLocationKey = $"{coStart:yyyyMMdd}_{coStartTime}-{coEnd:yyyyMMdd}_{coEndTime}_{coTolerance}_{coDistTolerance}";

            return $"{projectName ?? ""}|{sortedNumbers}|{eventDateKey}|{minSubs}|{minSignals}|{onlyEventDate}|{coLocationKey}|{sortedUsers}";
        }

        /// <summary>
        /// Called from the change handlers of the analysis inputs and from the select-all commands.
        /// Clearing both fields forces the next GetOrComputeAnalysisDataAsync call to recompute.
        /// </summary>
        private void InvalidateAnalysisCache()
        {
            _cachedAnalysisData = null;
            _cachedAnalysisKey = null;
        }

        /// <summary>
        /// Returns the cached result when a freshly built key equals the stored one, reporting 100
        /// through progress so the overlay completes. Otherwise it runs the collective analysis and
        /// stores the result and key. A Progress instance created on the UI thread posts its
        /// callbacks back to that thread, so reports from the background run can update the bound
        /// overlay properties.
        /// </summary>
        private async Task<CollectiveReportData> GetOrComputeAnalysisDataAsync(List<string> targetNumbers, Dictionary<string, string> actualUsersMap, IProgress<(string Stage, int Progress)>? progress = null)
        {
            // Fallbacks of 60 minutes and 500 metres apply when nothing is selected. The same
            // numbers go into the key, so a null selection and an explicit 60-minute, 500 m
            // selection share a cache entry.
            var coTolerance = SelectedCoLocationTolerance?.Minutes ?? 60;
            var coToleranceText = SelectedCoLocationTolerance?.Text ?? "1 Saat";
            var coDistTolerance = SelectedCoLocationDistanceTolerance?.Meters ?? 500;
            var coDistToleranceText = SelectedCoLocationDistanceTolerance?.Text ?? "500 Metre (Önerilen)";

            string currentKey = BuildAnalysisCacheKey(
                targetNumbers,
                CurrentProjectName,
                IsEventDateFilterActive,
                EventDateStart,
                EventDateEnd,
                EventTimeStart,
                EventTimeEnd,
                CommonBaseMinSubscribers,
                CommonBaseMinSignals,
                CommonBaseOnlyEventDate,
                CoLocationStartDate,
                CoLocationEndDate,
                CoLocationStartTime,
                CoLocationEndTime,
                coTolerance,
                coDistTolerance,
                actualUsersMap);

            if (_cachedAnalysisData != null && _cachedAnalysisKey == currentKey)
            {
                Log.Information("Rapor analizi önbellekten (cache) anında sunuluyor.");
                progress?.Report(("Önbellek verileri hazırlandı...", 100));
                return _cachedAnalysisData;
            }

            // Task.Run keeps any synchronous work inside AnalyzeCollectiveAsync off the UI thread,
            // so the overlay keeps rendering while it runs.
            var data = await Task.Run(async () =>
            {
                return await _collectiveAnalysisService.AnalyzeCollectiveAsync(
                    targetNumbers,
                    CurrentProjectName,
                    EventDateStart,
                    EventDateEnd,
                    IsEventDateFilterActive,
                    CommonBaseMinSubscribers,
                    CommonBaseMinSignals,
                    CommonBaseOnlyEventDate,
                    actualUsersMap,
                    progress,
                    CoLocationStartDate,
                    CoLocationEndDate,
                    coTolerance,
                    coToleranceText,
                    coDistTolerance,
                    coDistToleranceText,
                    EventTimeStart,
                    EventTimeEnd,
                    CoLocationStartTime,
                    CoLocationEndTime);
            });

            // Stored only after a successful run. An exception propagates to the calling report
            // method and leaves the earlier cache fields as they were.
            _cachedAnalysisData = data;
            _cachedAnalysisKey = currentKey;

            return data;
        }

        [RelayCommand]
        private async Task CreateCollectiveReportAsync()
        {
            // Geriye dönük uyumluluğu korumak için artık dinamik Word raporu oluşturuluyor
            await CreateWordReportAsync();
        }

        /// <summary>
        /// Shared check for every report path and for wizard step 2. MinValue means a date was
        /// never set. The start is compared with the first project day at midnight and the end with
        /// the last project day at 23:59:59, so a max date carrying 14:30 still allows an end at
        /// 23:00 that day. On success it also switches the event-date filter on.
        /// </summary>
        private bool ValidateEventDateRequirement()
        {
            if (EventDateStart == DateTime.MinValue || EventDateEnd == DateTime.MinValue)
            {
                MessageBox.Show("Raporlama sırasında olay/inceleme tarihi seçilmesi zorunludur. Lütfen geçerli bir tarih aralığı belirleyin.",
                    "Olay Tarihi Zorunlu", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (ProjectMinDate.HasValue && ProjectMaxDate.HasValue)
            {
                if (EventDateStart < ProjectMinDate.Value.Date || EventDateEnd > ProjectMaxDate.Value.Date.AddDays(1).AddSeconds(-1))
                {
                    MessageBox.Show($"Olay tarihi dosya/proje tarih aralığı ({ProjectMinDate:dd.MM.yyyy} - {ProjectMaxDate:dd.MM.yyyy}) içerisinde olmalıdır.",
                        "Tarih Sınırı Uyarısı", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            IsEventDateFilterActive = true;
            return true;
        }

        [RelayCommand]
        private async Task PreviewReportAsync()
        {
            // The date check runs first, then the template check, then the target list. Each
            // failure shows its own warning and returns before the overlay appears.
            if (!ValidateEventDateRequirement()) return;
            if (SelectedTemplate == null)
            {
                MessageBox.Show("Lütfen bir şablon seçin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Targets are the ticked subscribers' trimmed numbers, with duplicates removed
            // ignoring case. Only when none is ticked does SelectedSubscriber serve as the single
            // target.
            var targetNumbers = AvailableSubscribers
                .Where(s => s.IsSelected && !string.IsNullOrWhiteSpace(s.PhoneNumber))
                .Select(s => s.PhoneNumber.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (targetNumbers.Count == 0 && SelectedSubscriber != null && !string.IsNullOrWhiteSpace(SelectedSubscriber.PhoneNumber))
            {
                targetNumbers.Add(SelectedSubscriber.PhoneNumber.Trim());
            }

            if (targetNumbers.Count == 0)
            {
                MessageBox.Show("Lütfen rapora dahil edilecek en az bir abone seçin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                SelectedTemplate.EnsureDefaultSections();

                IsReportGenerating = true;
                ReportProgressStageText = "Hedef aboneler ve adli parametreler taranıyor...";
                ReportProgressValue = 10;
                ReportProgressPercentText = "%10";
                // Yielding and a short delay give the dispatcher a chance to render the overlay at
                // 10% before the analysis starts.
                await Task.Yield();
                await Task.Delay(50);

                // Created here on the UI thread, so its callback runs there. The same instance is
                // handed to the analysis, which drives the stage text and the percent.
                var progress = new System.Progress<(string Stage, int Progress)>(update =>
                {
                    ReportProgressStageText = update.Stage;
                    ReportProgressValue = update.Progress;
                    ReportProgressPercentText = $"%{update.Progress}";
                });

                // Maps each number to the trimmed actual user typed for it. Grouping by number
                // first avoids a duplicate-key exception from ToDictionary and keeps the first
                // entry's value. The map is part of the cache key, so editing an actual user
                // forces a new analysis on the next report.
                var actualUsersMap = AvailableSubscribers
                    .Where(s => !string.IsNullOrWhiteSpace(s.ActualUser))
                    .GroupBy(s => s.PhoneNumber)
                    .ToDictionary(g => g.Key, g => g.First().ActualUser!.Trim());

                var data = await GetOrComputeAnalysisDataAsync(targetNumbers, actualUsersMap, progress);

                // The template's court fields overwrite the analysis data, and this object may be
                // the shared cached instance, so edits carry over into later reports built from
                // the cache until another template is chosen.
                PopulateReportDataFromTemplate(data);

                // The 95 and 100 steps are set by hand with short pauses, so the overlay visibly
                // advances while the preview window is built.
                ReportProgressStageText = "Rapor önizleme penceresi hazırlanıyor...";
                ReportProgressValue = 95;
                ReportProgressPercentText = "%95";
                await Task.Delay(30);

                var previewWnd = new ReportPreviewWindow(SelectedTemplate, data, _reportTemplateService, OutputDirectory)
                {
                    Owner = Application.Current.MainWindow
                };

                ReportProgressStageText = "Önizleme açılıyor...";
                ReportProgressValue = 100;
                ReportProgressPercentText = "%100";
                await Task.Delay(30);

                // Cleared before ShowDialog because the modal call does not return until the
                // preview closes; otherwise the overlay would stay up behind the preview until
                // then.
                IsReportGenerating = false;
                previewWnd.ShowDialog();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Rapor önizleme hazırlanırken hata oluştu");
                MessageBox.Show($"Önizleme hazırlanırken hata oluştu:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsReportGenerating = false;
            }
        }

        /// <summary>
        /// With preview enabled, it only opens the preview and writes no file itself. Otherwise it
        /// runs the same validation, target selection, cache lookup and template merge as
        /// PreviewReportAsync and passes the result to the Word renderer with the same progress
        /// reporter.
        /// </summary>
        [RelayCommand]
        private async Task CreateWordReportAsync()
        {
            if (IsPreviewBeforeExportEnabled)
            {
                await PreviewReportAsync();
                return;
            }

            if (!ValidateEventDateRequirement()) return;
            if (SelectedTemplate == null)
            {
                MessageBox.Show("Lütfen bir şablon seçin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var targetNumbers = AvailableSubscribers
                .Where(s => s.IsSelected && !string.IsNullOrWhiteSpace(s.PhoneNumber))
                .Select(s => s.PhoneNumber.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (targetNumbers.Count == 0 && SelectedSubscriber != null && !string.IsNullOrWhiteSpace(SelectedSubscriber.PhoneNumber))
            {
                targetNumbers.Add(SelectedSubscriber.PhoneNumber.Trim());
            }

            if (targetNumbers.Count == 0)
            {
                MessageBox.Show("Lütfen rapora dahil edilecek en az bir abone seçin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                SelectedTemplate.EnsureDefaultSections();

                IsReportGenerating = true;
                ReportProgressStageText = $"'{SelectedTemplate.Name}' şablonu ile Word raporu hazırlanıyor...";
                ReportProgressValue = 10;
                ReportProgressPercentText = "%10";
                await Task.Yield();
                await Task.Delay(50);

                var progress = new System.Progress<(string Stage, int Progress)>(update =>
                {
                    ReportProgressStageText = update.Stage;
                    ReportProgressValue = update.Progress;
                    ReportProgressPercentText = $"%{update.Progress}";
                });

                var actualUsersMap = AvailableSubscribers
                    .Where(s => !string.IsNullOrWhiteSpace(s.ActualUser))
                    .GroupBy(s => s.PhoneNumber)
                    .ToDictionary(g => g.Key, g => g.First().ActualUser!.Trim());

                var data = await GetOrComputeAnalysisDataAsync(targetNumbers, actualUsersMap, progress);

                // Runs before rendering, so the document prints the template's court fields.
                PopulateReportDataFromTemplate(data);

                var filePath = await _reportTemplateService.CreateWordReportAsync(
                    SelectedTemplate,
                    data,
                    OutputDirectory,
                    progress);

                // The history line names the template used. The pause before hiding the overlay
                // keeps the last progress update visible before the success dialog appears.
                AddToHistory("Word Raporu (" + SelectedTemplate.Name + "): " + Path.GetFileName(filePath));
                StatusMessage = $"Word raporu oluşturuldu: {Path.GetFileName(filePath)}";

                await Task.Delay(200);
                IsReportGenerating = false;

                ShowSuccessMessage(filePath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Word raporu oluşturulurken hata");
                StatusMessage = $"Hata: {ex.Message}";
                MessageBox.Show($"Rapor oluşturulurken hata oluştu:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsReportGenerating = false;
            }
        }

        /// <summary>
        /// Same flow as CreateWordReportAsync, except that CreatePdfReportAsync renders the file
        /// and the final pause is 250 ms.
        /// </summary>
        [RelayCommand]
        private async Task CreatePdfReportAsync()
        {
            if (IsPreviewBeforeExportEnabled)
            {
                await PreviewReportAsync();
                return;
            }

            if (!ValidateEventDateRequirement()) return;
            if (SelectedTemplate == null)
            {
                MessageBox.Show("Lütfen bir şablon seçin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var targetNumbers = AvailableSubscribers
                .Where(s => s.IsSelected && !string.IsNullOrWhiteSpace(s.PhoneNumber))
                .Select(s => s.PhoneNumber.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (targetNumbers.Count == 0 && SelectedSubscriber != null && !string.IsNullOrWhiteSpace(SelectedSubscriber.PhoneNumber))
            {
                targetNumbers.Add(SelectedSubscriber.PhoneNumber.Trim());
            }

            if (targetNumbers.Count == 0)
            {
                MessageBox.Show("Lütfen rapora dahil edilecek en az bir abone seçin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                SelectedTemplate.EnsureDefaultSections();

                IsReportGenerating = true;
                ReportProgressStageText = $"'{SelectedTemplate.Name}' şablonu ile PDF raporu hazırlanıyor...";
                ReportProgressValue = 10;
                ReportProgressPercentText = "%10";
                await Task.Yield();
                await Task.Delay(50);

                var progress = new System.Progress<(string Stage, int Progress)>(update =>
                {
                    ReportProgressStageText = update.Stage;
                    ReportProgressValue = update.Progress;
                    ReportProgressPercentText = $"%{update.Progress}";
                });

                var actualUsersMap = AvailableSubscribers
                    .Where(s => !string.IsNullOrWhiteSpace(s.ActualUser))
                    .GroupBy(s => s.PhoneNumber)
                    .ToDictionary(g => g.Key, g => g.First().ActualUser!.Trim());

                var data = await GetOrComputeAnalysisDataAsync(targetNumbers, actualUsersMap, progress);

                PopulateReportDataFromTemplate(data);

                var filePath = await _reportTemplateService.CreatePdfReportAsync(
                    SelectedTemplate,
                    data,
                    OutputDirectory,
                    progress);

                AddToHistory("PDF Raporu (" + SelectedTemplate.Name + "): " + Path.GetFileName(filePath));
                StatusMessage = $"PDF raporu oluşturuldu: {Path.GetFileName(filePath)}";

                await Task.Delay(250);
                IsReportGenerating = false;

                ShowSuccessMessage(filePath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "PDF raporu oluşturulurken hata");
                StatusMessage = $"Hata: {ex.Message}";
                MessageBox.Show($"PDF raporu oluşturulurken hata oluştu:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsReportGenerating = false;
            }
        }

        /// <summary>
        /// Copies each non-blank template field over the analysis data, so a blank template field
        /// keeps whatever the analysis supplied. AssignmentDateText is written to
        /// data.AssignmentDate.
        /// </summary>
        private void PopulateReportDataFromTemplate(CollectiveReportData data)
        {
            if (SelectedTemplate == null) return;

            if (!string.IsNullOrWhiteSpace(SelectedTemplate.CourtName))
                data.CourtName = SelectedTemplate.CourtName;
            if (!string.IsNullOrWhiteSpace(SelectedTemplate.CourtCity))
                data.CourtCity = SelectedTemplate.CourtCity;
            if (!string.IsNullOrWhiteSpace(SelectedTemplate.CaseNo))
                data.CaseNo = SelectedTemplate.CaseNo;
            if (!string.IsNullOrWhiteSpace(SelectedTemplate.Complainant))
                data.Complainant = SelectedTemplate.Complainant;
            if (!string.IsNullOrWhiteSpace(SelectedTemplate.DefendantsText))
                data.DefendantsText = SelectedTemplate.DefendantsText;
            if (!string.IsNullOrWhiteSpace(SelectedTemplate.Plaintiff))
                data.Plaintiff = SelectedTemplate.Plaintiff;
            if (!string.IsNullOrWhiteSpace(SelectedTemplate.CrimeType))
                data.CrimeType = SelectedTemplate.CrimeType;

            // The crime date is the one field that flows both ways. A non-blank value already in
            // the data wins and is written back into the template; only when the data has none
            // does the template's value fill it.
            if (!string.IsNullOrWhiteSpace(data.CrimeDateText))
                SelectedTemplate.CrimeDateText = data.CrimeDateText;
            else if (!string.IsNullOrWhiteSpace(SelectedTemplate.CrimeDateText))
                data.CrimeDateText = SelectedTemplate.CrimeDateText;

            if (!string.IsNullOrWhiteSpace(SelectedTemplate.AssignmentDateText))
                data.AssignmentDate = SelectedTemplate.AssignmentDateText;
            if (!string.IsNullOrWhiteSpace(SelectedTemplate.AllowedDaysText))
                data.AllowedDaysText = SelectedTemplate.AllowedDaysText;
            if (!string.IsNullOrWhiteSpace(SelectedTemplate.CourtDecreeText))
                data.CourtDecreeText = SelectedTemplate.CourtDecreeText;
            if (!string.IsNullOrWhiteSpace(SelectedTemplate.IncidentDetailsText))
                data.IncidentDetailsText = SelectedTemplate.IncidentDetailsText;
            if (!string.IsNullOrWhiteSpace(SelectedTemplate.ReportStyleType))
                data.ReportStyleType = SelectedTemplate.ReportStyleType;
        }



        /// <summary>
        /// Needs a selected subscriber and no export in progress. It does not test the phone
        /// number, which the command bodies check themselves.
        /// </summary>
        private bool CanExportForNumber()
        {
            return SelectedSubscriber != null && !IsLoading;
        }

        /// <summary>
        /// Newest entries come first and the list is capped at 20: inserting the 21st entry removes
        /// the last one, which is the oldest. Timestamps show local clock time only.
        /// </summary>
        private void AddToHistory(string message)
        {
            ExportHistory.Insert(0, $"[{DateTime.Now:HH:mm:ss}] {message}");
            if (ExportHistory.Count > 20)
            {
                ExportHistory.RemoveAt(ExportHistory.Count - 1);
            }
        }

        /// <summary>
        /// Offers to open the written file with the shell's default handler for its extension. A
        /// Yes that fails, for instance because no program is associated, is logged and shown; No
        /// does nothing.
        /// </summary>
        private static void ShowSuccessMessage(string filePath)
        {
            var result = MessageBox.Show(
                $"Rapor başarıyla oluşturuldu:\n{filePath}\n\nDosyayı açmak ister misiniz?",
                "Export Başarılı",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Dosya açılırken hata oluştu");
                    MessageBox.Show($"Dosya açılamadı:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Reduces a number to at most its last ten national digits, so differently written numbers
        /// compare equal. Blank input gives an empty string, and input without any digit comes back
        /// trimmed. Otherwise non-digits are stripped, and an 11-digit value with a leading 0 or a
        /// 12-digit value with leading 90 loses that prefix; 0 500 111 22 33 and +90 500 111 22 33
        /// both give 5001112233.
        /// </summary>
        private static string NormalizePhoneNumber(string? phoneNumber)
        {
            if (string.IsNullOrWhiteSpace(phoneNumber))
            {
                return string.Empty;
            }

            var digits = new string(phoneNumber.Where(char.IsDigit).ToArray());

            if (string.IsNullOrEmpty(digits))
            {
                return phoneNumber.Trim();
            }

            if (digits.Length == 11 && digits.StartsWith("0"))
            {
                return digits.Substring(1);
            }

            if (digits.Length == 12 && digits.StartsWith("90"))
            {
                return digits.Substring(2);
            }

            // Reached only when the two rules above did not match; for example, 00905001112233 (14
            // digits) loses 0090. Any other value longer than ten digits keeps its last ten, and
            // ten or fewer digits are returned as they are.
            if (digits.Length > 10 && digits.StartsWith("0090"))
            {
                return digits.Substring(4);
            }

            if (digits.Length > 10)
            {
                return digits.Substring(digits.Length - 10);
            }

            return digits;
        }

        /// <summary>
        /// Current wizard page, from 1 to 5. Each attribute raises a change notice for a property
        /// derived from it, so the step indicators, navigation flags and button text follow every
        /// change.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CurrentWizardStepZeroBased))]
        [NotifyPropertyChangedFor(nameof(CanGoPrevious))]
        [NotifyPropertyChangedFor(nameof(CanGoNext))]
        [NotifyPropertyChangedFor(nameof(NextStepButtonText))]
        [NotifyPropertyChangedFor(nameof(IsStep1Active))]
        [NotifyPropertyChangedFor(nameof(IsStep2Active))]
        [NotifyPropertyChangedFor(nameof(IsStep3Active))]
        [NotifyPropertyChangedFor(nameof(IsStep4Active))]
        [NotifyPropertyChangedFor(nameof(IsStep5Active))]
        private int _currentWizardStep;

        /// <summary>
        /// Zero-based view for an index-based control. The getter clamps to 0..4, so step 3 reads
        /// as 2, and the setter ignores values outside 0..4 instead of throwing. Setting it does
        /// not run ValidateStep.
        /// </summary>
        public int CurrentWizardStepZeroBased
        {
            get => Math.Max(0, Math.Min(4, CurrentWizardStep - 1));
            set
            {
                if (value >= 0 && value < 5)
                {
                    CurrentWizardStep = value + 1;
                }
            }
        }

        public bool CanGoPrevious => CurrentWizardStep > 1;
        public bool CanGoNext => CurrentWizardStep < 5;

        public bool IsStep1Active => CurrentWizardStep == 1;
        public bool IsStep2Active => CurrentWizardStep == 2;
        public bool IsStep3Active => CurrentWizardStep == 3;
        public bool IsStep4Active => CurrentWizardStep == 4;
        public bool IsStep5Active => CurrentWizardStep == 5;

        /// <summary>
        /// Label for the next button at each step; step 5 and any value outside 1..4 show the
        /// finished text.
        /// </summary>
        public string NextStepButtonText
        {
            get
            {
                return CurrentWizardStep switch
                {
                    1 => "Sonraki Adım: Zaman & Kriterler ➔",
                    2 => "Sonraki Adım: Dosya & Bilirkişi ➔",
                    3 => "Sonraki Adım: Rapor Bölümleri ➔",
                    4 => "Sonraki Adım: Önizleme & Çıktı ➔",
                    _ => "Tamamlandı"
                };
            }
        }

        /// <summary>
        /// Accepts an int or a numeric string from the command parameter; anything else, including
        /// null, leaves the target at 1. Targets outside 1..5 are ignored.
        /// </summary>
        [RelayCommand]
        private void GoToStep(object stepParam)
        {
            int targetStep = 1;

            // XAML CommandParameter'dan gelen "1", "2", "3", "4", "5" stringlerini veya doğrudan int değerlerini kabul et
            if (stepParam is int intStep)
            {
                targetStep = intStep;
            }
            else if (stepParam is string strStep && int.TryParse(strStep, out int parsedStep))
            {
                targetStep = parsedStep;
            }

            // Güvenli aralık kontrolü (1..5)
            if (targetStep < 1 || targetStep > 5)
            {
                return;
            }

            // İleri atlama (Örn. 1'den 3'e) durumunda ara adımların doğrulanması
            if (targetStep > CurrentWizardStep)
            {
                // Every step from the current one up to the one before the target must pass. Going
                // from 1 to 4 validates steps 1, 2 and 3 and stops at the first failure, which has
                // already shown its message. Moving backwards or staying put skips validation.
                for (int s = CurrentWizardStep; s < targetStep; s++)
                {
                    if (!ValidateStep(s))
                    {
                        return;
                    }
                }
            }

            CurrentWizardStep = targetStep;
        }

        /// <summary>
        /// Validates only the current step before advancing; at step 5 it does nothing.
        /// </summary>
        [RelayCommand]
        private void GoToNextStep()
        {
            if (CurrentWizardStep >= 5) return;

            if (!ValidateStep(CurrentWizardStep))
            {
                return;
            }

            CurrentWizardStep++;
        }

        [RelayCommand]
        private void GoToPreviousStep()
        {
            if (CurrentWizardStep > 1)
            {
                CurrentWizardStep--;
            }
        }

        /// <summary>
        /// Each step checks what later steps rely on. Step 1 needs at least one ticked subscriber,
        /// step 2 a valid event range and a co-location start no later than its end, step 3 a
        /// selected template, and step 4 at least one enabled section. Step 5 and any other number
        /// pass. Step 1 counts only ticked items, while the report commands also accept
        /// SelectedSubscriber alone.
        /// </summary>
        private bool ValidateStep(int step)
        {
            if (step == 1)
            {
                var selectedCount = AvailableSubscribers.Count(s => s.IsSelected);
                if (selectedCount == 0)
                {
                    MessageBox.Show("Rapor oluşturabilmek için lütfen listeden en az bir hedef abone/sanık hattı seçiniz.",
                        "Abone Seçimi Zorunlu", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }
            else if (step == 2)
            {
                if (!ValidateEventDateRequirement()) return false;
                if (CoLocationStartDate > CoLocationEndDate)
                {
                    MessageBox.Show("Baz Birliktelik (Co-Location) başlangıç tarihi bitiş tarihinden sonra olamaz.",
                        "Geçersiz Tarih", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }
            else if (step == 3)
            {
                if (SelectedTemplate == null)
                {
                    MessageBox.Show("Lütfen aktif bir rapor şablonu seçiniz.", "Şablon Gerekli", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }
            else if (step == 4)
            {
                if (SelectedTemplate == null || !SelectedTemplate.Sections.Any(s => s.IsEnabled))
                {
                    MessageBox.Show("Lütfen raporda yer alması için en az bir adli bölümü aktif yapınız.",
                        "Bölüm Seçimi Gerekli", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Copies the event range and times into the co-location fields through their properties,
        /// so the co-location clamp handlers run and the cache is cleared.
        /// </summary>
        [RelayCommand]
        private void SyncCoLocationDateWithEventDate()
        {
            CoLocationStartDate = EventDateStart;
            CoLocationEndDate = EventDateEnd;
            CoLocationStartTime = EventTimeStart;
            CoLocationEndTime = EventTimeEnd;
            StatusMessage = "✓ Birliktelik analizi tarih ve saatleri olay aralığı ile eşitlendi.";
        }

        /// <summary>
        /// Does nothing unless both project dates exist. Start is set before end, and both pass
        /// through the clamp handlers, which leave these in-range values unchanged.
        /// </summary>
        [RelayCommand]
        private void SetAllProjectDateRange()
        {
            if (ProjectMinDate.HasValue && ProjectMaxDate.HasValue)
            {
                EventDateStart = ProjectMinDate.Value;
                EventDateEnd = ProjectMaxDate.Value;

                EventTimeStart = "00:00";
                EventTimeEnd = "23:59";

                StatusMessage = "✓ İnceleme aralığı tüm proje veri aralığına ayarlandı.";
            }
        }

        /// <summary>
        /// Opens the folder in the shell only if it exists; otherwise it shows where the folder was
        /// expected. Launch failures are logged without a message.
        /// </summary>
        [RelayCommand]
        private void OpenOutputFolder()
        {
            try
            {
                if (Directory.Exists(OutputDirectory))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = OutputDirectory,
                        UseShellExecute = true,
                        Verb = "open"
                    });
                }
                else
                {
                    MessageBox.Show($"Çıktı klasörü henüz oluşturulmamış:\n{OutputDirectory}", "Klasör Bulunamadı", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Çıktı klasörü açılamadı: {Dir}", OutputDirectory);
            }
        }

        /// <summary>
        /// Every change reapplies the list filter through OnSubscriberSearchTextChanged.
        /// </summary>
        [ObservableProperty]
        private string _subscriberSearchText;

        /// <summary>
        /// Filters the default collection view of AvailableSubscribers rather than the collection,
        /// so hidden items stay selected and still count. A blank search removes the filter.
        /// Otherwise an item is shown when its number, name, identity number or actual user
        /// contains the trimmed text ignoring case; searching 500 matches every number containing
        /// that run of digits.
        /// </summary>
        private void ApplySubscriberFilter()
        {
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(AvailableSubscribers);
            if (view == null) return;

            if (string.IsNullOrWhiteSpace(SubscriberSearchText))
            {
                view.Filter = null;
            }
            else
            {
                var query = SubscriberSearchText.Trim().ToLowerInvariant();
                view.Filter = obj =>
                {
                    if (obj is SubscriberDisplayItem item)
                    {
                        return (item.PhoneNumber?.Contains(query, StringComparison.OrdinalIgnoreCase) == true) ||
                               (item.FullName?.Contains(query, StringComparison.OrdinalIgnoreCase) == true) ||
                               (item.IdentityNo?.Contains(query, StringComparison.OrdinalIgnoreCase) == true) ||
                               (item.ActualUser?.Contains(query, StringComparison.OrdinalIgnoreCase) == true);
                    }
                    return false;
                };
            }
        }

        // Computed properties for summary
        public int SelectedSubscribersCount => AvailableSubscribers.Count(s => s.IsSelected);
        /// <summary>
        /// These summary properties are recomputed from the collection and the selected template on
        /// every read. The UI sees a new value only when RefreshSummaryNotifications raises their
        /// names.
        /// </summary>
        public string SelectedSubscribersSummaryText => $"{SelectedSubscribersCount} / {AvailableSubscribers.Count} Abone Seçili";

        /// <summary>
        /// Zero when no template is selected, so the summary reads 0 / 0.
        /// </summary>
        public int EnabledSectionsCount => SelectedTemplate?.Sections.Count(s => s.IsEnabled) ?? 0;
        public int TotalSectionsCount => SelectedTemplate?.Sections.Count ?? 0;
        public string EnabledSectionsSummaryText => $"{EnabledSectionsCount} / {TotalSectionsCount} Bölüm Aktif";

        /// <summary>
        /// One bullet line per ticked subscriber; when an actual user is set, it is shown next to
        /// the registered name.
        /// </summary>
        public string SelectedSubscribersListText
        {
            get
            {
                var selected = AvailableSubscribers.Where(s => s.IsSelected).ToList();
                if (selected.Count == 0) return "Hiçbir abone seçilmedi";
                
                return string.Join("\n", selected.Select(s => 
                    string.IsNullOrWhiteSpace(s.ActualUser) 
                        ? $"• {s.PhoneNumber} ({s.FullName})" 
                        : $"• {s.PhoneNumber} (Fiili Kullanıcı: {s.ActualUser} - Kayıtlı: {s.FullName})"));
            }
        }

        public string DateRangeSummaryText => $"{EventDateStart:dd.MM.yyyy} {EventTimeStart} - {EventDateEnd:dd.MM.yyyy} {EventTimeEnd}";

        /// <summary>
        /// These fallback labels are for display only; the analysis itself falls back to 60 minutes
        /// and 500 metres.
        /// </summary>
        public string CoLocationSummaryText => $"{CoLocationStartDate:dd.MM.yyyy} {CoLocationStartTime} - {CoLocationEndDate:dd.MM.yyyy} {CoLocationEndTime} | Tol: {SelectedCoLocationTolerance?.Text ?? "1 Saat"} / {SelectedCoLocationDistanceTolerance?.Text ?? "500m"}";

        public string CourtSummaryText
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(SelectedTemplate?.CourtName))
                {
                    return $"{SelectedTemplate.CourtName} | Esas: {(SelectedTemplate.CaseNo ?? "-")}";
                }
                return "Mahkeme bilgisi girilmedi";
            }
        }

        public string ExpertSummaryText
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(SelectedTemplate?.ExpertName))
                {
                    return $"{SelectedTemplate.ExpertName} ({SelectedTemplate.ExpertTitle ?? "Bilirkişi"}) | Sicil: {SelectedTemplate.ExpertRegistrationNo ?? "-"}";
                }
                return "Bilirkişi bilgisi girilmedi";
            }
        }

        /// <summary>
        /// Raises change notices for all the computed summary properties at once, because none of
        /// them notify on their own when selection, dates, template fields or sections change.
        /// </summary>
        public void RefreshSummaryNotifications()
        {
            OnPropertyChanged(nameof(SelectedSubscribersCount));
            OnPropertyChanged(nameof(SelectedSubscribersSummaryText));
            OnPropertyChanged(nameof(SelectedSubscribersListText));
            OnPropertyChanged(nameof(DateRangeSummaryText));
            OnPropertyChanged(nameof(CoLocationSummaryText));
            OnPropertyChanged(nameof(CourtSummaryText));
            OnPropertyChanged(nameof(ExpertSummaryText));
            OnPropertyChanged(nameof(EnabledSectionsCount));
            OnPropertyChanged(nameof(TotalSectionsCount));
            OnPropertyChanged(nameof(EnabledSectionsSummaryText));
        }

        /// <summary>
        /// Each analysis input clears the cache when it changes, so the next report recomputes.
        /// </summary>
        partial void OnSelectedSubscriberChanged(SubscriberDisplayItem? value) => InvalidateAnalysisCache();
        partial void OnEventDateChanged(DateTime value) => InvalidateAnalysisCache();
        /// <summary>
        /// Writing false is undone at once: the handler sets the property back to true, which
        /// re-enters this method with true and clears the cache there.
        /// </summary>
        partial void OnIsEventDateFilterActiveChanged(bool value)
        {
            if (!value)
            {
                IsEventDateFilterActive = true;
                return;
            }
            InvalidateAnalysisCache();
        }

        /// <summary>
        /// Clamps a new start to the project range by assigning the boundary and returning. That
        /// assignment re-enters this handler with the in-range value, which then raises
        /// EventDateEnd if needed, mirrors the start into EventDate and clears the cache. Example:
        /// a start one day after ProjectMaxDate becomes ProjectMaxDate, and an earlier end is
        /// raised to match. Comparisons use the full DateTime, not only the date part.
        /// </summary>
        partial void OnEventDateStartChanged(DateTime value)
        {
            if (ProjectMinDate.HasValue && value < ProjectMinDate.Value)
            {
                EventDateStart = ProjectMinDate.Value;
                return;
            }
            if (ProjectMaxDate.HasValue && value > ProjectMaxDate.Value)
            {
                EventDateStart = ProjectMaxDate.Value;
                return;
            }
            if (EventDateEnd < value)
            {
                EventDateEnd = value;
            }

            EventDate = value;
            InvalidateAnalysisCache();
        }
        /// <summary>
        /// Same clamping for the end. An end before the start pulls the start down to it, and the
        /// start's own handler then finds the pair ordered. Unlike the start handler, it does not
        /// change EventDate.
        /// </summary>
        partial void OnEventDateEndChanged(DateTime value)
        {
            if (ProjectMinDate.HasValue && value < ProjectMinDate.Value)
            {
                EventDateEnd = ProjectMinDate.Value;
                return;
            }
            if (ProjectMaxDate.HasValue && value > ProjectMaxDate.Value)
            {
                EventDateEnd = ProjectMaxDate.Value;
                return;
            }
            if (value < EventDateStart)
            {
                EventDateStart = value;
            }
            InvalidateAnalysisCache();
        }

        partial void OnEventTimeStartChanged(string value) => InvalidateAnalysisCache();
        partial void OnEventTimeEndChanged(string value) => InvalidateAnalysisCache();
        partial void OnCommonBaseMinSubscribersChanged(int value) => InvalidateAnalysisCache();
        partial void OnCommonBaseMinSignalsChanged(int value) => InvalidateAnalysisCache();
        partial void OnCommonBaseOnlyEventDateChanged(bool value) => InvalidateAnalysisCache();

        /// <summary>
        /// Co-location dates follow the same clamp-and-reorder rules as the event dates,
        /// independently of them.
        /// </summary>
        partial void OnCoLocationStartDateChanged(DateTime value)
        {
            if (ProjectMinDate.HasValue && value < ProjectMinDate.Value)
            {
                CoLocationStartDate = ProjectMinDate.Value;
                return;
            }
            if (ProjectMaxDate.HasValue && value > ProjectMaxDate.Value)
            {
                CoLocationStartDate = ProjectMaxDate.Value;
                return;
            }
            if (CoLocationEndDate < value)
            {
                CoLocationEndDate = value;
            }
            InvalidateAnalysisCache();
        }

        partial void OnCoLocationEndDateChanged(DateTime value)
        {
            if (ProjectMinDate.HasValue && value < ProjectMinDate.Value)
            {
                CoLocationEndDate = ProjectMinDate.Value;
                return;
            }
            if (ProjectMaxDate.HasValue && value > ProjectMaxDate.Value)
            {
                CoLocationEndDate = ProjectMaxDate.Value;
                return;
            }
            if (value < CoLocationStartDate)
            {
                CoLocationStartDate = value;
            }
            InvalidateAnalysisCache();
        }
        partial void OnSelectedCoLocationToleranceChanged(CoLocationToleranceItem? value) => InvalidateAnalysisCache();
        partial void OnSelectedCoLocationDistanceToleranceChanged(CoLocationDistanceToleranceItem? value) => InvalidateAnalysisCache();
        partial void OnCoLocationStartTimeChanged(string value) => InvalidateAnalysisCache();
        partial void OnCoLocationEndTimeChanged(string value) => InvalidateAnalysisCache();
        /// <summary>
        /// Detaches the listeners from the outgoing template so its sections no longer resync
        /// whichever template is now selected, then prepares the new one. EnsureDefaultSections
        /// runs before the handlers are attached, so the loop that follows covers every section
        /// present at that point, including any it added.
        /// </summary>
        partial void OnSelectedTemplateChanged(ReportTemplate? oldValue, ReportTemplate? newValue)
        {
            InvalidateAnalysisCache();
            if (oldValue != null)
            {
                oldValue.Sections.CollectionChanged -= OnSectionsCollectionChanged;
                foreach (var section in oldValue.Sections)
                {
                    section.PropertyChanged -= OnSectionPropertyChanged;
                }
            }

            if (newValue != null)
            {
                newValue.EnsureDefaultSections();
                newValue.Sections.CollectionChanged += OnSectionsCollectionChanged;
                foreach (var section in newValue.Sections)
                {
                    section.PropertyChanged += OnSectionPropertyChanged;
                }
            }
        }

        partial void OnSubscriberSearchTextChanged(string value)
        {
            ApplySubscriberFilter();
        }

        /// <summary>
        /// Choice items for the tolerance lists. Text is the label shown and passed to the
        /// analysis; Minutes and Meters are the values that go into the analysis and the cache key.
        /// </summary>
        public record CoLocationToleranceItem(string Text, int Minutes);
        public record CoLocationDistanceToleranceItem(string Text, int Meters);
    }
}
