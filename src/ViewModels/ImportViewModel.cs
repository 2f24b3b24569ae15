/*
 * Gathers Excel files from drag-and-drop, a file dialog or a folder scan, flags ones already
 * recorded for the chosen project, and imports the selected new ones one by one through
 * ExcelImportService. AddFilesToQueue fills the shared FileItems collection, then starts a
 * database duplicate check and a background header read that groups files by queried number for a
 * summary dialog. StartImportAsync re-checks duplicates, imports sequentially with live timing,
 * then enriches the project and notifies listeners. Whether starting is allowed depends on
 * IsImporting, _isBatchCompleted, the project name and each item's flags, so code changing them
 * re-raises the command state and tooltip.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using GartaTro.UI.Models;
using GartaTro.UI.Services;
using GartaTro.UI.Services.Excel;
using GartaTro.UI.Services.FileOrganization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using GartaTro.UI.Messages;
using Serilog;

namespace GartaTro.UI.ViewModels;

/// <summary>
/// İçeri alma ekranının ViewModel'i.
/// </summary>
public partial class ImportViewModel : ObservableObject
{
    /// <summary>
    /// Performs each per-file import; its static CleanAndEnrichProjectAsync is also called once
    /// after a batch that had at least one success.
    /// </summary>
    private readonly ExcelImportService _importService;
    private readonly IDbContextFactory<HtsDbContext> _contextFactory;
    /// <summary>
    /// Optional; when null, folder scans fall back to a plain recursive search for .xlsx and .xls
    /// files.
    /// </summary>
    private readonly IFileOrganizationService? _fileOrgService;
    /// <summary>
    /// Reads only the header metadata used for the overlap check; a new instance is created when
    /// none is injected.
    /// </summary>
    private readonly ExcelReaderService _readerService;
    /// <summary>
    /// Set by a folder scan that yields ready files, then read once and cleared by
    /// CheckAndNotifyDateOverlaps, so the folder summary appears in the same dialog as the overlap
    /// warnings.
    /// </summary>
    private FolderOrganizationResult? _lastFolderOrgResult;

    /// <summary>
    /// Created per batch in StartImportAsync and disposed and nulled in its finally block;
    /// CancelImport acts only while it is set.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// Each duplicate check cancels the previous one through this source, so an earlier query still
    /// waiting on the database is abandoned when a new check starts.
    /// </summary>
    private CancellationTokenSource? _duplicateCheckCts;

    /// <summary>
    /// İçe aktarma işlemi başarıyla tamamlandığında tetiklenen event.
    /// Oluşturulan projenin adını parametre olarak geçirir.
    /// </summary>
    public event EventHandler<string>? ImportCompleted;

    /// <summary>
    /// Başlat butonunun neden aktif/pasif olduğunu tooltip ile kullanıcıya bildirir.
    /// </summary>
    public string StartButtonToolTip
    {
        // Checks run in a fixed order and the first match wins; for example, with files queued but
        // no project name, the project message is shown even if every file is a duplicate. Being
        // computed, it raises no change notice by itself, hence the explicit OnPropertyChanged
        // calls wherever its inputs change.
        get
        {
            if (IsImporting)
                return "İçe aktarma işlemi devam ediyor...";

            if (FileItems.Count == 0)
                return "Lütfen içe aktarılacak Excel dosyalarını seçin.";

            if (string.IsNullOrWhiteSpace(CurrentProjectName))
                return "Lütfen bir proje adı girin veya seçin.";

            if (_isBatchCompleted)
                return "İçe aktarma tamamlandı. Aynı dosyalar bu projeye tekrar aktarılamaz. Farklı bir klasör/dosya seçin.";

            // The duplicate check also marks duplicates IsCompleted, so this catches a queue where
            // nothing is left to import.
            if (FileItems.Count > 0 && FileItems.All(f => f.IsCompleted || f.IsDuplicate))
                return "Seçilen tüm dosyalar bu projeye daha önce aktarılmıştır. Mükerrer aktarım engellendi.";

            // Selection is cleared per item through its check box or for all pending items through
            // IsAllFilesSelected.
            if (FileItems.Count > 0 && !FileItems.Any(f => f.IsSelected))
                return "Lütfen içe aktarmak için en az bir dosya seçin (Onay kutusunu işaretleyin).";

            return "Excel dosyalarını veritabanına aktarmak için tıklayın.";
        }
    }

    /// <summary>
    /// Edits run OnCurrentProjectNameChanged, which clears _isBatchCompleted and re-runs the
    /// duplicate check against the new project name.
    /// </summary>
    [ObservableProperty]
    private string _currentProjectName;

    [ObservableProperty]
    private string _selectedFolderPath = string.Empty;

    [ObservableProperty]
    private ObservableCollection<string> _availableProjects = new();

    /// <summary>
    /// Each item added through AddFilesToQueue carries a handler that refreshes the start command
    /// when its IsSelected changes.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ImportFileItem> _fileItems = new();

    /// <summary>
    /// Computed from FileItems, so callers raise its change notice by hand after adding or clearing
    /// files.
    /// </summary>
    public bool HasFiles => FileItems.Count > 0;

    /// <summary>
    /// Toggling it runs OnIsAllFilesSelectedChanged, which applies the value only to items still
    /// pending.
    /// </summary>
    [ObservableProperty]
    private bool _isAllFilesSelected = true;

    /// <summary>
    /// Import işlemi devam ediyor mu?
    /// </summary>
    [ObservableProperty]
    private bool _isImporting;

    /// <summary>
    /// Genel ilerleme yüzdesi (0-100).
    /// </summary>
    [ObservableProperty]
    private int _progressPercentage;

    /// <summary>
    /// Genel durum mesajı.
    /// </summary>
    [ObservableProperty]
    private string _currentStatus = "Hazır - Excel dosyalarınızı ekleyin.";

    /// <summary>
    /// İşlenmekte olan dosya adı.
    /// </summary>
    [ObservableProperty]
    private string _currentFile = string.Empty;

    /// <summary>
    /// İşlenmekte olan tablo adı.
    /// </summary>
    [ObservableProperty]
    private string _currentTable = string.Empty;

    /// <summary>
    /// Uygulama sürümü.
    /// </summary>
    [ObservableProperty]
    private string _appVersion = $"GartaTro v{ApiConfiguration.CurrentVersion}";

    /// <summary>
    /// Toplam dosya sayısı.
    /// </summary>
    [ObservableProperty]
    private int _totalFiles;

    /// <summary>
    /// İşlenen dosya sayısı.
    /// </summary>
    [ObservableProperty]
    private int _processedFiles;

    /// <summary>
    /// Toplam aktarılan kayıt sayısı.
    /// </summary>
    [ObservableProperty]
    private int _totalRecords;

    /// <summary>
    /// İçe aktarma tamamlandı mı?
    /// </summary>
    [ObservableProperty]
    private bool _hasResult;

    /// <summary>
    /// Aktarılan GSM çağrı sayısı (özet için).
    /// </summary>
    [ObservableProperty]
    private int _summaryGsmCount;

    /// <summary>
    /// Aktarılan abone sayısı (özet için).
    /// </summary>
    [ObservableProperty]
    private int _summarySubscriberCount;

    /// <summary>
    /// Aktarılan mesaj sayısı (özet için).
    /// </summary>
    [ObservableProperty]
    private int _summaryMessageCount;

    /// <summary>
    /// Diğer tabloların toplam satır sayısı (özet için).
    /// </summary>
    [ObservableProperty]
    private int _summaryOtherCount;

    /// <summary>
    /// Hatalı dosya sayısı (özet için).
    /// </summary>
    [ObservableProperty]
    private int _failedFilesCount;

    /// <summary>
    /// Batch elapsed-time text, refreshed by the timer in StartImportAsync while a batch runs and
    /// set to a two-decimal final value when it ends.
    /// </summary>
    [ObservableProperty]
    private string _totalDurationDisplay = string.Empty;

    [ObservableProperty]
    private bool _hasDurationDisplay;

    /// <summary>
    /// Set after a batch finishes, or when every selected file turns out to be a duplicate; while
    /// set, the start command is disabled and CheckDuplicateFilesAsync leaves status text and
    /// finished items alone. Adding new files, changing the project name or clearing the list
    /// resets it.
    /// </summary>
    private bool _isBatchCompleted;

    /// <summary>
    /// The project list load starts here without being awaited, so AvailableProjects may fill in
    /// after the view appears; failures are only logged.
    /// </summary>
    public ImportViewModel(
        ExcelImportService importService,
        IDbContextFactory<HtsDbContext> contextFactory,
        IFileOrganizationService? fileOrgService = null,
        ExcelReaderService? readerService = null)
    {
        _importService = importService;
        _contextFactory = contextFactory;
        _fileOrgService = fileOrgService;
        _readerService = readerService ?? new ExcelReaderService();

        _ = LoadAvailableProjectsAsync();
        Log.Debug("ImportViewModel oluşturuldu");
    }

    /// <summary>
    /// Replaces AvailableProjects with the distinct, non-empty project names from the database,
    /// sorted; the collection is cleared only after the query succeeds, so on an error it keeps its
    /// previous contents.
    /// </summary>
    private async Task LoadAvailableProjectsAsync()
    {
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync();
            var projects = await db.Projects.AsNoTracking()
                .Where(p => !string.IsNullOrEmpty(p.ProjectName))
                .Select(p => p.ProjectName)
                .Distinct()
                .OrderBy(p => p)
                .ToListAsync();

            // Cleared and refilled in place rather than replaced, so bindings to the existing
            // collection keep working.
            AvailableProjects.Clear();
            foreach (var p in projects)
                AvailableProjects.Add(p);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Projeler yüklenirken hata oluştu (Import)");
        }
    }

    /// <summary>
    /// Sürükle-Bırak işlemiyle seçilen dosya veya klasörleri işler.
    /// </summary>
    public async void HandleDrop(string[] paths)
    {
        // Ignored while importing so the queue cannot change under a running batch.
        if (IsImporting || paths == null || paths.Length == 0) return;

        // If any dropped path is a folder, only the first folder is processed and the other paths
        // are ignored; a folder replaces the queue, while dropped files are appended to it.
        var folder = paths.FirstOrDefault(Directory.Exists);
        if (folder != null)
        {
            await ProcessAndOrganizeFolderAsync(folder);
        }
        else
        {
            var excelFiles = new List<string>();
            foreach (var path in paths)
            {
                if (File.Exists(path) && (path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".xls", StringComparison.OrdinalIgnoreCase)))
                {
                    // Temporary files whose names start with ~ are skipped.
                    if (!Path.GetFileName(path).StartsWith("~"))
                        excelFiles.Add(path);
                }
            }

            if (excelFiles.Count > 0)
            {
                // A new drop re-enables starting even after a finished batch; AddFilesToQueue then
                // re-checks duplicates, so files already imported stay blocked.
                _isBatchCompleted = false;
                AddFilesToQueue(excelFiles);
            }
        }
    }

    /// <summary>
    /// Klasör seçer ve ağaçtaki tüm Excel dosyalarını entegre motorla ayrıştırıp kuyruğa yükler.
    /// </summary>
    [RelayCommand]
    private async Task SelectFolderAsync()
    {
        if (IsImporting) return;

        // OpenFileDialog doubles as a folder picker: with CheckFileExists off, name validation off
        // and a placeholder file name, the user can open a folder and confirm, and the folder is
        // derived from the returned path.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Klasör Seçin (Klasör içerisindeki dosyalar taranacak ve ayrıştırılacaktır)",
            Filter = "Excel Dosyaları (*.xlsx;*.xls)|*.xlsx;*.xls|Tüm Dosyalar (*.*)|*.*",
            CheckFileExists = false,
            CheckPathExists = true,
            ValidateNames = false,
            FileName = "Klasörü Seç"
        };

        if (!string.IsNullOrEmpty(SelectedFolderPath) && Directory.Exists(SelectedFolderPath))
            dialog.InitialDirectory = SelectedFolderPath;

        if (dialog.ShowDialog() == true)
        {
            var selectedPath = dialog.FileName;
            string folderPath;
            // Usually the returned path is the placeholder name inside the opened folder, so its
            // parent directory is taken; if the returned path is itself a folder, it is used as
            // is.
            if (!Directory.Exists(selectedPath))
            {
                folderPath = Path.GetDirectoryName(selectedPath) ?? string.Empty;
            }
            else
            {
                folderPath = selectedPath;
            }

            if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
            {
                await ProcessAndOrganizeFolderAsync(folderPath);
            }
        }
    }

    /// <summary>
    /// Verilen bir klasör yolunu tarar, dosyaları organize eder ve kuyruğa yükler.
    /// </summary>
    public async Task ProcessAndOrganizeFolderAsync(string folderPath)
    {
        // Returns silently for a blank or missing path, so callers need not check first.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return;

        // Stored so later file and folder dialogs open in this folder.
        SelectedFolderPath = folderPath;
        CurrentStatus = "📁 Klasör içeriği taranıyor ve dosyalar ayrıştırılıyor...";

        try
        {
            // Two routes: with the organization service, it decides which files are ready and
            // reports progress text; without it, every .xlsx or .xls below the folder is taken.
            if (_fileOrgService != null)
            {
                // Progress<T> captures the current synchronization context, so when this runs on
                // the UI thread the status text is set there.
                var progress = new Progress<string>(msg => CurrentStatus = msg);
                var orgResult = await _fileOrgService.OrganizeFolderAsync(folderPath, progress);

                // Only a non-empty result replaces the queue; FileItems is cleared first so the
                // new folder's files are not mixed with earlier ones. In both routes an empty
                // result leaves the current queue untouched.
                if (orgResult.ReadyToImportFiles.Count > 0)
                {
                    // Kept for CheckAndNotifyDateOverlaps, which runs at the end of the metadata
                    // read started by AddFilesToQueue and shows this summary together with overlap
                    // warnings.
                    _lastFolderOrgResult = orgResult;
                    FileItems.Clear();
                    _isBatchCompleted = false;
                    AddFilesToQueue(orgResult.ReadyToImportFiles);
                }
                else
                {
                    // Hiç geçerli dosya yoksa bile kullanıcıyı özet ile bilgilendir
                    var emptyModel = new ImportAnalysisSummaryModel
                    {
                        HasFolderOrganization = true,
                        FolderOrganizationMessage = orgResult.GenerateSummaryMessage(),
                        ReadyFileCount = 0,
                        MultiSubscriberFileCount = orgResult.CokluAboneCount,
                        OtherFileCount = orgResult.OtherFilesCount + orgResult.PdfCount
                    };

                    // With no files queued, no metadata pass runs to show the folder summary, so
                    // the dialog opens here directly; the active window, or else the main window,
                    // becomes its owner, and Invoke blocks until the modal dialog closes.
                    Application.Current?.Dispatcher?.Invoke(() =>
                    {
                        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
                        new Views.ImportAnalysisSummaryDialog(emptyModel, owner).ShowDialog();
                    });
                }
            }
            else
            {
                // Fallback scan through all subfolders; temporary files whose names start with ~
                // are left out.
                var excelFiles = Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories)
                    .Where(f => (f.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".xls", StringComparison.OrdinalIgnoreCase)) && !Path.GetFileName(f).StartsWith("~"))
                    .ToList();

                if (excelFiles.Count > 0)
                {
                    FileItems.Clear();
                    _isBatchCompleted = false;
                    AddFilesToQueue(excelFiles);
                }
                else
                {
                    MessageBox.Show($"Seçilen '{Path.GetFileName(folderPath)}' klasöründe geçerli Excel dosyası (.xlsx / .xls) bulunamadı.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
        catch (Exception ex)
        {
            // Any scan or organization failure is logged and shown to the user; the queue keeps
            // its previous contents.
            Log.Error(ex, "Klasör taranırken ve ayrıştırılırken hata oluştu: {FolderPath}", folderPath);
            MessageBox.Show($"Klasör taranırken hata oluştu:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Excel dosyaları seçer.
    /// </summary>
    [RelayCommand]
    private void SelectFiles()
    {
        // Multi-select dialog; chosen files are appended to the queue rather than replacing it,
        // and paths already queued are skipped by AddFilesToQueue.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Excel Dosyalarını Seçin",
            Filter = "Excel Dosyaları (*.xlsx;*.xls)|*.xlsx;*.xls|Tüm Dosyalar (*.*)|*.*",
            Multiselect = true,
            CheckFileExists = true
        };

        if (!string.IsNullOrEmpty(SelectedFolderPath) && Directory.Exists(SelectedFolderPath))
            dialog.InitialDirectory = SelectedFolderPath;

        if (dialog.ShowDialog() == true)
        {
            _isBatchCompleted = false;
            AddFilesToQueue(dialog.FileNames.ToList());
        }
    }

    /// <summary>
    /// Appends files whose path is not already queued, compared case-insensitively, then refreshes
    /// counts and starts two unawaited tasks: the duplicate check over the whole queue and the
    /// metadata read for only the newly added items.
    /// </summary>
    private void AddFilesToQueue(IEnumerable<string> filePaths)
    {
        bool hasNewUnimported = false;
        var newItems = new List<ImportFileItem>();

        foreach (var path in filePaths)
        {
            // Paths already in FileItems are skipped, so adding the same folder or file twice does
            // not duplicate entries.
            if (!FileItems.Any(f => f.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase)))
            {
                var fileInfo = new FileInfo(path);
                // Sizes of 1 MB and above show in MB with one decimal, smaller ones in whole KB;
                // 1,572,864 bytes gives 1.5 MB and 524,288 bytes gives 512 KB, with the decimal
                // separator following the current culture.
                var sizeMb = fileInfo.Length / 1048576.0;
                var sizeDisplay = sizeMb >= 1 ? $"{sizeMb:F1} MB" : $"{fileInfo.Length / 1024.0:F0} KB";

                // New items start selected and in the queued state with the neutral badge color.
                var item = new ImportFileItem
                {
                    FileName = Path.GetFileName(path),
                    FilePath = path,
                    FileSize = sizeDisplay,
                    Status = "Kuyrukta",
                    StatusBadgeColor = "#64748B",
                    IsSelected = true
                };

                // Selection changes on any item must re-evaluate CanStartImport and the tooltip,
                // since both depend on whether a pending item is selected.
                item.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(ImportFileItem.IsSelected))
                    {
                        StartImportCommand.NotifyCanExecuteChanged();
                        OnPropertyChanged(nameof(StartButtonToolTip));
                    }
                };

                FileItems.Add(item);
                newItems.Add(item);
                hasNewUnimported = true;
            }
        }

        if (hasNewUnimported)
        {
            _isBatchCompleted = false;
        }

        // TotalFiles counts every queued item, selected or not, and is the denominator for batch
        // progress.
        TotalFiles = FileItems.Count;
        OnPropertyChanged(nameof(HasFiles));
        // Not awaited; it re-marks every item against the current project, so duplicates found
        // earlier stay flagged.
        _ = CheckDuplicateFilesAsync();
        StartImportCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(StartButtonToolTip));

        // Arka planda dosyaların başlık dipnotlarını okuyup abone isim ve tarih aralıklarını çakıştır
        if (newItems.Count > 0)
        {
            // Only new items are read, but the overlap check that follows covers the whole queue.
            _ = PopulateMetadataAndCheckOverlapsAsync(newItems);
        }

        // After a completed batch, adding only already-queued paths leaves the finished status
        // message in place.
        if (TotalFiles > 0 && !_isBatchCompleted)
        {
            CurrentStatus = $"📋 Toplam {TotalFiles} dosya içe aktarılmaya hazır.";
        }
        else if (TotalFiles == 0)
        {
            CurrentStatus = "Klasör seçin veya dosyaları sürükleyip bırakın.";
        }
    }

    /// <summary>
    /// Reads header metadata of each file in turn, filling queried number, subscriber name and
    /// query date range; missing keys or unparsable dates leave the field as it was. A failure on
    /// one file is logged at debug level and the rest continue, and the overlap check then runs
    /// once for the whole queue.
    /// </summary>
    private async Task PopulateMetadataAndCheckOverlapsAsync(System.Collections.Generic.List<ImportFileItem> items)
    {
        try
        {
            foreach (var item in items)
            {
                if (!string.IsNullOrWhiteSpace(item.FilePath) && File.Exists(item.FilePath))
                {
                    try
                    {
                        // Awaited on the caller's context, so when started from the UI thread the
                        // item properties below are set there.
                        var headerInfo = await _readerService.ExtractFileMetadataAsync(item.FilePath);
                        
                        if (headerInfo.TryGetValue("sorgulanan_no", out var noStr) && !string.IsNullOrWhiteSpace(noStr))
                        {
                            // Normalizing lets files that show the same line in different formats
                            // group together; when normalization returns blank, the trimmed raw
                            // text is kept.
                            var norm = Helpers.PhoneNumberHelper.NormalizePhoneNumber(noStr);
                            item.QueriedNumber = !string.IsNullOrWhiteSpace(norm) ? norm : noStr.Trim();
                        }
                        
                        if (headerInfo.TryGetValue("abone_ad_soyad", out var name) && !string.IsNullOrWhiteSpace(name))
                        {
                            item.SubscriberName = name.Trim();
                        }
                        
                        // Dates go through ProjectDateHelper; a value that fails to parse leaves
                        // StartDate or EndDate unchanged rather than clearing it.
                        if (headerInfo.TryGetValue("sorgu_baslangic_tarihi", out var startDtStr) && Helpers.ProjectDateHelper.TryParseDateTime(startDtStr, out var parsedStart))
                        {
                            item.StartDate = parsedStart;
                        }
                        
                        if (headerInfo.TryGetValue("sorgu_bitis_tarihi", out var endDtStr) && Helpers.ProjectDateHelper.TryParseDateTime(endDtStr, out var parsedEnd))
                        {
                            item.EndDate = parsedEnd;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Debug(ex, "Dosya üst bilgisi ön okumasında hata: {File}", item.FileName);
                    }
                }
            }

            // Grupla ve çakıştır
            CheckAndNotifyDateOverlaps();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Üst bilgi okuma ve tarih kesişim kontrolü hatası");
        }
    }

    /// <summary>
    /// Recomputes overlap flags from scratch across the queue: files with the same queried number
    /// form a group, each group's blank or placeholder subscriber names are filled from the first
    /// real name, and every member gets a warning listing its siblings. The summary dialog opens
    /// only when the summary reports folder organization or overlaps.
    /// </summary>
    private void CheckAndNotifyDateOverlaps()
    {
        // Tüm dosyaların çakışma uyarılarını temizle
        foreach (var item in FileItems)
        {
            // Reset first so files that no longer share a number with any other queued file lose
            // stale warnings.
            item.HasDateOverlap = false;
            item.OverlapWarning = null;
        }

        var summaryModel = new ImportAnalysisSummaryModel();

        // A pending folder result is added only once; it is cleared right after, so later metadata
        // reads do not show it again.
        if (_lastFolderOrgResult != null)
        {
            summaryModel.HasFolderOrganization = true;
            summaryModel.FolderOrganizationMessage = _lastFolderOrgResult.GenerateSummaryMessage();
            summaryModel.ReadyFileCount = _lastFolderOrgResult.ReadyToImportFiles.Count;
            summaryModel.MultiSubscriberFileCount = _lastFolderOrgResult.CokluAboneCount;
            summaryModel.OtherFileCount = _lastFolderOrgResult.OtherFilesCount + _lastFolderOrgResult.PdfCount;
            _lastFolderOrgResult = null; // Penceren bir kez açıldıktan sonra temizle
        }

        // Sadece aynı sorgulanan numarayı (abone numarasını) paylaşan dosyaları grupla
        var groups = FileItems
            .Where(f => !string.IsNullOrWhiteSpace(f.QueriedNumber) && f.QueriedNumber.Length >= 7)
            .GroupBy(f => Helpers.PhoneNumberHelper.NormalizePhoneNumber(f.QueriedNumber) is { Length: > 0 } normalized ? normalized : f.QueriedNumber)
            .Where(g => g.Count() > 1)
            .ToList();

        // Numbers shorter than 7 characters are ignored, and a number that normalizes to empty
        // groups under its raw text; only groups of two or more files count. For example, two
        // files whose numbers normalize to the same value form one group, while a third with a
        // 5-character number is left out.
        foreach (var group in groups)
        {
            // Files in a group are ordered by query start date with undated files last, then by
            // file name; for A starting in January, B undated and C starting in March the order is
            // A, C, B. This order decides which name wins and the listing order.
            var orderedItems = group
                .OrderBy(i => i.StartDate ?? DateTime.MaxValue)
                .ThenBy(i => i.FileName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Grupta boş olanları doldurmak için en uygun ismi bul ve toptan ata
            var resolvedName = orderedItems
                .Select(i => i.SubscriberName)
                .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n) && !Services.ContactAnalysis.SubscriberLookupService.IsPlaceholderName(n));

            // Blank or placeholder names in the group are overwritten with the first real name in
            // that order; real names already present are kept even if they differ.
            if (!string.IsNullOrWhiteSpace(resolvedName))
            {
                foreach (var item in orderedItems.Where(i => string.IsNullOrWhiteSpace(i.SubscriberName) || Services.ContactAnalysis.SubscriberLookupService.IsPlaceholderName(i.SubscriberName)))
                {
                    item.SubscriberName = resolvedName;
                }
            }

            // Grup başlığı olarak çözülmüş abone adı veya group.Key'i kullan
            var resolvedSubscriberName = orderedItems
                .FirstOrDefault(i => !string.IsNullOrEmpty(i.SubscriberDisplay))?.SubscriberDisplay ?? (group.Key ?? "Bilinmeyen Abone");

            // The title falls back to the group key, the normalized number, when no member has a
            // non-empty SubscriberDisplay.
            var groupModel = new SubscriberOverlapGroupItem
            {
                SubscriberTitle = resolvedSubscriberName
            };

            for (int i = 0; i < orderedItems.Count; i++)
            {
                var item = orderedItems[i];
                item.HasDateOverlap = true;
                
                // Every member lists all other members with their date ranges, so in a group of
                // three each file's warning names two files.
                var otherItems = orderedItems.Where((_, idx) => idx != i).Select(o => $"{o.FileName} ({o.DateRangeDisplay})");
                item.OverlapWarning = $"Aynı aboneye ait diğer dosyalar: {string.Join(", ", otherItems)}";

                groupModel.Files.Add(new OverlapFileItem
                {
                    FileName = item.FileName,
                    DateRangeDisplay = item.DateRangeDisplay ?? "-"
                });
            }

            summaryModel.OverlapSubscribers.Add(groupModel);
        }

        // Pencere açılacaksa ekranda göster
        if (summaryModel.HasFolderOrganization || summaryModel.HasOverlaps)
        {
            // Invoke runs the modal dialog synchronously on the UI thread, so this method and the
            // metadata task that calls it wait until the user closes it.
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
                new Views.ImportAnalysisSummaryDialog(summaryModel, owner).ShowDialog();
            });
        }
    }

    /// <summary>
    /// Dosya listesini temizler.
    /// </summary>
    [RelayCommand]
    private void ClearFiles()
    {
        // Blocked during an import; resets the queue, counters and batch flag, but leaves the
        // project name, TotalRecords and summary counts as they were.
        if (IsImporting) return;

        FileItems.Clear();
        SelectedFolderPath = string.Empty;
        TotalFiles = 0;
        ProcessedFiles = 0;
        ProgressPercentage = 0;
        HasResult = false;
        TotalDurationDisplay = string.Empty;
        HasDurationDisplay = false;
        _isBatchCompleted = false;
        CurrentStatus = "Hazır - Excel dosyalarınızı ekleyin.";
        OnPropertyChanged(nameof(HasFiles));
        StartImportCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(StartButtonToolTip));
    }

    /// <summary>
    /// Aynı proje kapsamında aynı dosya adı ile daha önce içe aktarma yapılıp yapılmadığını kontrol eder.
    /// </summary>
    public async Task CheckDuplicateFilesAsync()
    {
        // Marks each queued item as duplicate or not by comparing its file name, then its full
        // path, case-insensitively with rows stored under the trimmed project name. Duplicates are
        // also set IsCompleted so CanStartImport and StartImportAsync pass over them; other items
        // are reset to queued. It does nothing during an import, so item states set by the running
        // batch are not overwritten.
        if (IsImporting)
            return;

        // Cancels a check still awaiting the database; that check's OperationCanceledException is
        // swallowed below.
        _duplicateCheckCts?.Cancel();
        _duplicateCheckCts = new CancellationTokenSource();
        var ct = _duplicateCheckCts.Token;

        try
        {
            // Without a project or files nothing can be a duplicate, so flags are cleared; after a
            // finished batch the items keep showing their results.
            if (string.IsNullOrWhiteSpace(CurrentProjectName) || FileItems.Count == 0)
            {
                if (!_isBatchCompleted)
                {
                    foreach (var item in FileItems)
                    {
                        if (!item.IsCompleted)
                        {
                            item.IsDuplicate = false;
                            item.Status = "Kuyrukta";
                            item.StatusBadgeColor = "#64748B";
                        }
                    }
                }
                StartImportCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(StartButtonToolTip));
                return;
            }

            // Trimmed to match the project name that StartImportAsync passes to the import
            // service.
            var trimmedProject = CurrentProjectName.Trim();

            await using var db = await _contextFactory.CreateDbContextAsync(ct);

            // Veritabanındaki mevcut proje dosyalarını topla (Asenkron)
            var allProjects = await db.Projects.AsNoTracking()
                .Where(p => p.ProjectName == trimmedProject)
                .Select(p => new { p.FileName, p.FilePath })
                .ToListAsync(ct);

            // A file counts as duplicate if either its name or its full path was recorded, so the
            // same file name coming from another folder also matches.
            var dbFileNames = new HashSet<string>(
                allProjects.Where(p => !string.IsNullOrEmpty(p.FileName)).Select(p => p.FileName!),
                StringComparer.OrdinalIgnoreCase);

            var dbFilePaths = new HashSet<string>(
                allProjects.Where(p => !string.IsNullOrEmpty(p.FilePath)).Select(p => p.FilePath!),
                StringComparer.OrdinalIgnoreCase);

            int duplicateCount = 0;

            // After a finished batch, items imported in it are kept as completed rather than
            // re-tested, since they would now match their own new rows and turn into duplicates.
            foreach (var item in FileItems)
            {
                // Önceden import edilmiş başarılı dosyaları koru
                if (_isBatchCompleted && item.IsCompleted && !item.IsDuplicate)
                {
                    continue;
                }

                bool isDup = dbFileNames.Contains(item.FileName);
                if (!isDup && !string.IsNullOrEmpty(item.FilePath))
                {
                    isDup = dbFilePaths.Contains(item.FilePath);
                }

                if (isDup)
                {
                    item.IsDuplicate = true;
                    item.IsCompleted = true; // İşaretlenir ki StartImportAsync işlemden atlasın
                    item.Status = "Zaten Aktarılmış (Mükerrer)";
                    item.StatusBadgeColor = "#F59E0B";
                    duplicateCount++;
                }
                else
                {
                    item.IsDuplicate = false;
                    item.IsCompleted = false; // Mevcut durumda kalmadığı için tekrar içe aktarabilir
                    item.Status = "Kuyrukta";
                    item.StatusBadgeColor = "#64748B";
                }
            }

            // Status text is left alone after a finished batch so the completion message stays
            // visible. With 10 files and 3 duplicates the message reports 3 of 10 already imported
            // and 7 new.
            if (!_isBatchCompleted)
            {
                if (duplicateCount > 0)
                {
                    if (duplicateCount == FileItems.Count)
                    {
                        CurrentStatus = $"⚠️ Seçilen {duplicateCount} dosyanın tamamı '{trimmedProject}' projesine daha önce aktarılmış!";
                    }
                    else
                    {
                        var newCount = FileItems.Count - duplicateCount;
                        CurrentStatus = $"ℹ️ {FileItems.Count} dosyadan {duplicateCount} tanesi daha önce aktarılmış, {newCount} yeni dosya aktarılabilir.";
                    }
                }
                else
                {
                    CurrentStatus = TotalFiles > 0 ? $"📋 Toplam {TotalFiles} dosya içe aktarılmaya hazır." : "Klasör seçin veya dosyaları sürükleyip bırakın.";
                }
            }

            StartImportCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(StartButtonToolTip));
        }
        catch (OperationCanceledException)
        {
            // Yeni bir arama başlatıldı, iptal edildi.
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Mükerrer dosya kontrolünde hata oluştu");
        }
    }

    /// <summary>
    /// Import işlemini seçili proje ve dosyalarla başlatır.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartImport))]
    private async Task StartImportAsync()
    {
        if (string.IsNullOrWhiteSpace(CurrentProjectName))
        {
            MessageBox.Show(
                "Lütfen geçerli bir proje adı girin veya mevcut projelerden birini seçin.",
                "Proje Adı Gerekli",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (FileItems.Count == 0)
        {
            MessageBox.Show(
                "Lütfen içe aktarılacak en az bir Excel dosyası seçin.",
                "Dosya Gerekli",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Rows for this project are read again rather than relying on the earlier background
        // check, which may be stale or cancelled. If this read fails, the error is logged and the
        // sets stay empty, so every selected file is treated as new.
        var trimmedProject = CurrentProjectName.Trim();

        // Mükerrer Dosya Engelleme: Önceden aktarılmış dosyaları atla
        var existingFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var existingFilePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync();

            var allProjects = await db.Projects.AsNoTracking()
                .Where(p => p.ProjectName == trimmedProject)
                .Select(p => new { p.FileName, p.FilePath })
                .ToListAsync();

            foreach (var p in allProjects)
            {
                if (!string.IsNullOrEmpty(p.FileName))
                    existingFileNames.Add(p.FileName);
                if (!string.IsNullOrEmpty(p.FilePath))
                    existingFilePaths.Add(p.FilePath);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Mevcut proje dosyaları kontrol edilirken hata oluştu");
        }

        var duplicates = new List<ImportFileItem>();
        var newItems = new List<ImportFileItem>();

        // Classifies items: unselected ones are marked skipped, selected ones already recorded
        // become duplicates, and the rest are reset, including counts and errors from an earlier
        // attempt, and queued for import.
        foreach (var item in FileItems)
        {
            if (!item.IsSelected)
            {
                item.Status = "Seçilmedi (Atlandı)";
                item.StatusBadgeColor = "#94A3B8";
                item.DurationDisplay = "-";
                continue;
            }

            if (existingFileNames.Contains(item.FileName) || (!string.IsNullOrEmpty(item.FilePath) && existingFilePaths.Contains(item.FilePath)))
            {
                item.IsDuplicate = true;
                item.IsCompleted = true;
                item.Status = "Zaten Aktarılmış (Mükerrer)";
                item.StatusBadgeColor = "#F59E0B";
                item.DurationDisplay = "-";
                duplicates.Add(item);
            }
            else
            {
                item.IsDuplicate = false;
                item.IsCompleted = false;
                item.Status = "Kuyrukta";
                item.StatusBadgeColor = "#64748B";
                item.ImportedRecordCount = 0;
                item.ErrorMessage = null;
                item.HasError = false;
                item.DurationDisplay = "-";
                newItems.Add(item);
            }
        }

        // With nothing new to import, the batch is marked completed when duplicates caused it,
        // disabling start until the files, folder or project change; with no selection only a
        // message is shown.
        if (newItems.Count == 0)
        {
            if (duplicates.Count > 0)
            {
                _isBatchCompleted = true;
                StartImportCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(StartButtonToolTip));
                CurrentStatus = $"⚠️ Seçilen {duplicates.Count} dosyanın tamamı '{trimmedProject}' projesine daha önce aktarılmıştır.";
                MessageBox.Show(
                    $"Seçilen {duplicates.Count} dosyanın tamamı '{trimmedProject}' projesinde zaten kayıtlıdır.\n\n" +
                    "Mükerrer kayıt yapılmaması için içe aktarma işlemi durduruldu.",
                    "Mükerrer Dosya Uyarısı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            else
            {
                MessageBox.Show(
                    "İçe aktarılacak seçili dosya bulunamadı. Lütfen aktarmak istediğiniz dosyaların onay kutusunu işaretleyin.",
                    "Dosya Seçilmedi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            return;
        }

        // A mixed selection asks for confirmation; declining leaves the items as classified and
        // does not start the batch.
        if (duplicates.Count > 0)
        {
            var duplicateConfirmMessage = $"Seçilen {FileItems.Count} dosyadan {duplicates.Count} tanesi '{trimmedProject}' projesine daha önce aktarılmıştır.\n\n" +
                             $"Mükerrer kayıt oluşmaması için bu {duplicates.Count} dosya atlanacak ve yalnızca {newItems.Count} YENİ dosya aktarılacaktır.\n\n" +
                             "Devam etmek istiyor musunuz?";
            var dupResult = MessageBox.Show(
                duplicateConfirmMessage,
                "Mükerrer Dosya Tespiti",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (dupResult != MessageBoxResult.Yes)
            {
                CurrentStatus = "İçe aktarma işlemi iptal edildi.";
                return;
            }

            // Atlanan dosyaları mükerrer olarak işaretle
            foreach (var dup in duplicates)
            {
                dup.Status = "Zaten Aktarılmış (Atlandı)";
            }
        }

        // ProcessedFiles starts at the duplicate count so progress includes skipped duplicates:
        // with 10 queued files of which 2 are duplicates the bar starts at 20%, and after the
        // third new file it reads (2 + 3) / 10 = 50%.
        IsImporting = true;
        HasResult = false;
        ProcessedFiles = duplicates.Count;
        TotalRecords = 0;
        ProgressPercentage = TotalFiles > 0 ? (int)((double)ProcessedFiles / TotalFiles * 100) : 0;
        // Summary totals are reset only here, so they describe the latest batch.
        SummaryGsmCount = 0;
        SummarySubscriberCount = 0;
        SummaryMessageCount = 0;
        SummaryOtherCount = 0;
        FailedFilesCount = 0;
        TotalDurationDisplay = "0.0 sn";
        HasDurationDisplay = true;

        _cancellationTokenSource = new CancellationTokenSource();
        var projectName = CurrentProjectName.Trim();

        var batchStopwatch = System.Diagnostics.Stopwatch.StartNew();
        System.Diagnostics.Stopwatch? currentFileStopwatch = null;

        // A DispatcherTimer ticks on the UI thread every 100 ms, refreshing batch and current-file
        // elapsed text; activeItem and currentFileStopwatch are captured by the handler and
        // reassigned for each file.
        var updateTimer = new System.Windows.Threading.DispatcherTimer();
        updateTimer.Interval = TimeSpan.FromMilliseconds(100);
        ImportFileItem? activeItem = null;

        updateTimer.Tick += (s, e) =>
        {
            TotalDurationDisplay = $"{batchStopwatch.Elapsed.TotalSeconds:F1} sn";
            // The IsRunning check keeps a tick from overwriting the final two-decimal duration
            // written once a file finishes.
            if (activeItem != null && currentFileStopwatch != null && currentFileStopwatch.IsRunning)
            {
                activeItem.DurationDisplay = $"{currentFileStopwatch.Elapsed.TotalSeconds:F1} sn";
            }
        };
        updateTimer.Start();

        try
        {
            // Progress<T> posts reports asynchronously, so one may arrive after its file has
            // completed or failed; the state check below keeps the final status. Each property is
            // set only when it differs, avoiding redundant change notices.
            var progress = new Progress<ImportProgressReport>(report =>
            {
                if (CurrentFile != report.CurrentFile) CurrentFile = report.CurrentFile;
                if (CurrentTable != report.CurrentTable) CurrentTable = report.CurrentTable;
                if (CurrentStatus != report.Status) CurrentStatus = report.Status;

                if (activeItem != null && !activeItem.IsCompleted && !activeItem.HasError && !activeItem.IsDuplicate)
                {
                    var infoText = string.IsNullOrEmpty(report.CurrentTable) ? "Okunuyor..." : $"Yazılıyor: {report.CurrentTable}";
                    if (activeItem.Status != infoText)
                        activeItem.Status = infoText;

                    const string activeColor = "#3B82F6";
                    if (activeItem.StatusBadgeColor != activeColor)
                        activeItem.StatusBadgeColor = activeColor;
                }
            });

            // Files are imported one at a time; a failure is recorded on that file and the loop
            // moves on to the next.
            for (var fileIdx = 0; fileIdx < newItems.Count; fileIdx++)
            {
                // Cancellation is checked before each file; a cancel raised inside ImportFileAsync
                // lands in the per-file handler below, so that file shows as failed and the loop
                // stops here on the next pass.
                _cancellationTokenSource.Token.ThrowIfCancellationRequested();

                var currentItem = newItems[fileIdx];
                activeItem = currentItem;

                currentItem.Status = "İşleniyor...";
                currentItem.StatusBadgeColor = "#3B82F6";
                currentItem.DurationDisplay = "0.0 sn";

                currentFileStopwatch = System.Diagnostics.Stopwatch.StartNew();

                try
                {
                    var result = await _importService.ImportFileAsync(
                        currentItem.FilePath,
                        projectName,
                        progress,
                        _cancellationTokenSource.Token,
                        isProjectPreCleaned: false);

                    currentFileStopwatch.Stop();
                    var seconds = currentFileStopwatch.Elapsed.TotalSeconds;

                    currentItem.DurationDisplay = $"{seconds:F2} sn";
                    currentItem.ImportedRecordCount = result.TotalRecordsImported;
                    currentItem.Status = $"Tamamlandı ({result.TotalRecordsImported:N0} kayıt • {seconds:F2} sn)";
                    currentItem.StatusBadgeColor = "#10B981";
                    currentItem.IsCompleted = true;

                    TotalRecords += result.TotalRecordsImported;

                    // Per-table counts feed the summary; for GSM_GORUSME 100, MESAJ 20 and two
                    // other tables of 5 each, the GSM count gains 100, messages 20 and others 10.
                    if (result.TableStatistics.TryGetValue("GSM_GORUSME", out var gsmCnt)) SummaryGsmCount += gsmCnt;
                    if (result.TableStatistics.TryGetValue("ABONE_BILGILERI", out var subCnt)) SummarySubscriberCount += subCnt;
                    if (result.TableStatistics.TryGetValue("MESAJ", out var msgCnt)) SummaryMessageCount += msgCnt;
                    SummaryOtherCount += result.TableStatistics.Where(t => t.Key is not ("GSM_GORUSME" or "ABONE_BILGILERI" or "MESAJ")).Sum(t => t.Value);
                }
                catch (Exception ex)
                {
                    currentFileStopwatch.Stop();
                    var seconds = currentFileStopwatch.Elapsed.TotalSeconds;

                    currentItem.DurationDisplay = $"{seconds:F2} sn";
                    currentItem.Status = $"Hata! ({seconds:F2} sn)";
                    currentItem.StatusBadgeColor = "#EF4444";
                    currentItem.HasError = true;
                    currentItem.ErrorMessage = ex.Message;
                    FailedFilesCount++;
                    Log.Error(ex, "Dosya import hatası: {File}", currentItem.FileName);
                }

                // Counted after success and failure alike, so the bar advances for every attempted
                // file.
                ProcessedFiles = duplicates.Count + fileIdx + 1;
                ProgressPercentage = TotalFiles > 0 ? (int)((double)ProcessedFiles / TotalFiles * 100) : 100;
            }

            // Enrichment runs once for the whole project and only if at least one file succeeded,
            // on a pool thread with its own DbContext and the batch cancellation token.
            var successfulCount = newItems.Count - FailedFilesCount;
            if (successfulCount > 0)
            {
                CurrentStatus = "Abone bilgileri çapraz eşleştiriliyor...";
                var ct = _cancellationTokenSource.Token;
                await Task.Run(async () =>
                {
                    await using var enrichDb = await _contextFactory.CreateDbContextAsync(ct);
                    await ExcelImportService.CleanAndEnrichProjectAsync(enrichDb, projectName, ct);
                }, ct);
            }

            batchStopwatch.Stop();
            var totalSeconds = batchStopwatch.Elapsed.TotalSeconds;
            TotalDurationDisplay = $"{totalSeconds:F2} sn";

            // Marking the batch completed disables the start command until the queue or project
            // changes.
            HasResult = true;
            _isBatchCompleted = true;
            
            if (duplicates.Count > 0)
            {
                CurrentStatus = $"✅ İçe aktarma {totalSeconds:F2} saniyede tamamlandı! {successfulCount} yeni dosya işlendi, {duplicates.Count} mükerrer dosya atlandı.";
            }
            else
            {
                CurrentStatus = $"✅ İçe aktarma {totalSeconds:F2} saniyede tamamlandı! {successfulCount}/{TotalFiles} dosya başarıyla işlendi.";
            }

            // Listeners hear of the import through both the ImportCompleted event and a
            // ProjectListChangedMessage, and the local project list gains the name if it is new.
            if (!string.IsNullOrEmpty(projectName))
            {
                ImportCompleted?.Invoke(this, projectName);

                if (!AvailableProjects.Contains(projectName))
                    AvailableProjects.Add(projectName);

                WeakReferenceMessenger.Default.Send(new ProjectListChangedMessage(projectName));
            }
        }
        catch (OperationCanceledException)
        {
            // After cancellation, per-file results already shown stay and _isBatchCompleted
            // remains unset, so remaining files can be started again.
            batchStopwatch.Stop();
            TotalDurationDisplay = $"{batchStopwatch.Elapsed.TotalSeconds:F2} sn";
            CurrentStatus = $"⚠️ İçe aktarma işlemi {batchStopwatch.Elapsed.TotalSeconds:F2} saniye sonunda kullanıcı tarafından durduruldu.";
            Log.Warning("Import işlemi kullanıcı tarafından iptal edildi");
        }
        catch (Exception ex)
        {
            batchStopwatch.Stop();
            TotalDurationDisplay = $"{batchStopwatch.Elapsed.TotalSeconds:F2} sn";
            CurrentStatus = $"❌ Genel Hata: {ex.Message}";
            Log.Error(ex, "Import işlemi genel hatası");
        }
        finally
        {
            // Runs on every exit path: stops the timer, ends the importing state and disposes the
            // token source; nulling it makes CancelImport do nothing afterwards.
            updateTimer.Stop();
            IsImporting = false;
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
            StartImportCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(StartButtonToolTip));
        }
    }

    /// <summary>
    /// Başlat butonu aktif mi? (En az 1 dosya + proje adı gerekli)
    /// </summary>
    private bool CanStartImport() =>
        !IsImporting && FileItems.Count > 0 && !string.IsNullOrWhiteSpace(CurrentProjectName) && !_isBatchCompleted && FileItems.Any(f => f.IsSelected && !f.IsCompleted && !f.IsDuplicate);

    /// <summary>
    /// Import işlemini iptal et.
    /// </summary>
    [RelayCommand]
    private void CancelImport()
    {
        // Acts only during an import and only once; the loop notices at its next check or through
        // the token passed to the import service.
        if (_cancellationTokenSource is { IsCancellationRequested: false })
        {
            _cancellationTokenSource.Cancel();
            CurrentStatus = "İşlem iptal ediliyor, lütfen bekleyin...";
        }
    }

    /// <summary>
    /// Generated hook for CurrentProjectName; files finished under one project may be importable
    /// into another, so the batch flag is cleared and duplicates are re-checked against the new
    /// name.
    /// </summary>
    partial void OnCurrentProjectNameChanged(string value)
    {
        _isBatchCompleted = false;
        _ = CheckDuplicateFilesAsync();
        StartImportCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(StartButtonToolTip));
    }

    /// <summary>
    /// Applies select-all only to pending items, so completed and duplicate items keep their own
    /// selection; each change also fires the per-item handler.
    /// </summary>
    partial void OnIsAllFilesSelectedChanged(bool value)
    {
        foreach (var item in FileItems)
        {
            if (!item.IsCompleted && !item.IsDuplicate)
            {
                item.IsSelected = value;
            }
        }
        StartImportCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(StartButtonToolTip));
    }
}
