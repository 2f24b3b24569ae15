/*
 * Drives the shared-IMEI analysis screen. The Analyze command runs the injected analysis service
 * on a worker thread and fills Results. It then counts inter-subscriber rows against the rest and
 * picks a default scope. ApplyFilter derives FilteredResults from Results using the scope index
 * and search text, and keeps SelectedImeiResult on a visible row. Each selection change starts
 * LoadSelectedImeiTimelineAsync, which fetches up to 100 timeline entries and uses a version
 * counter so that only the newest load updates state. Service progress flows back through
 * Progress<T> into UpdateProgress, and two export commands write the visible list or the current
 * timeline to .xlsx files with ClosedXML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Serilog;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services.Analysis;
using GartaTro.UI.Views;

namespace GartaTro.UI.ViewModels;

/// <summary>
/// Cihaz ve IMEI İstihbaratı (IMEI Hardware Hub) analiz viewmodel'i.
/// </summary>
public partial class SharedImeiViewModel : ObservableObject
{
    /// <summary>
    /// Analysis service supplied by the constructor. Both the full analysis and the per-IMEI
    /// timeline query go through it, always inside Task.Run.
    /// </summary>
    private readonly ISharedImeiAnalysisService _sharedImeiService;

    /// <summary>
    /// Bumped at the start of every timeline load. After its awaits, a load compares its captured
    /// value with this field and drops its entries, error text and loading-flag reset if a newer
    /// load has started. Example: selecting A gives version 1, then selecting B gives version 2
    /// before A returns, so A's entries are discarded.
    /// </summary>
    private int _timelineLoadVersion;

    /// <summary>
    /// Raised during Analyze and the list export, and cleared in their finally blocks, including on
    /// cancel or error.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Analiz ilerleme yüzdesi (0-100). Her adımda güncellenir.
    /// </summary>
    [ObservableProperty]
    private int _progressPercentage;

    /// <summary>
    /// Analiz ilerleme aşama/adım metni.
    /// </summary>
    [ObservableProperty]
    private string _progressStageText = string.Empty;

    /// <summary>
    /// Detaylı ilerleme metni.
    /// </summary>
    [ObservableProperty]
    private string _progressDetailText = string.Empty;

    /// <summary>
    /// Analizin belli bir yüzde olmadan devam ettiğini gösteren belirsiz ilerleme durumu.
    /// </summary>
    [ObservableProperty]
    private bool _isProgressIndeterminate;

    [ObservableProperty]
    private string _title = "Cihaz & IMEI İstihbarat Merkezi (Hardware Hub)";

    /// <summary>
    /// Besides direct assignments, UpdateProgress overwrites this whenever it receives a non-empty
    /// detail text.
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = "Analiz başlatmaya hazır";

    /// <summary>
    /// Reset at the start of each analysis and set only when an analysis finishes with zero
    /// results.
    /// </summary>
    [ObservableProperty]
    private bool _noResultsFound;

    /// <summary>
    /// Every change re-runs ApplyFilter through OnSearchTextChanged.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Full, unfiltered output of the last analysis. It is the source for ApplyFilter and for both
    /// scope counts.
    /// </summary>
    [ObservableProperty]
    private RangeObservableCollection<SharedImeiResult> _results = new();

    /// <summary>
    /// Rows visible under the current scope and search. They are rebuilt from Results by
    /// ApplyFilter and are also the preferred source for the list export.
    /// </summary>
    [ObservableProperty]
    private RangeObservableCollection<SharedImeiResult> _filteredResults = new();

    /// <summary>
    /// Seçili kapsam filtre indeksi: 0 = Aboneler Arası, 1 = Tüm Kayıtlar, 2 = Tümü.
    /// </summary>
    [ObservableProperty]
    private int _selectedScopeIndex;

    /// <summary>
    /// Rows with IsInterSubscriber set; together with AllRecordsCount this adds up to
    /// Results.Count.
    /// </summary>
    [ObservableProperty]
    private int _interSubscriberCount;

    [ObservableProperty]
    private int _allRecordsCount;

    /// <summary>
    /// Assigning this, from the view or from ApplyFilter, triggers OnSelectedImeiResultChanged,
    /// which loads or clears the timeline.
    /// </summary>
    [ObservableProperty]
    private SharedImeiResult? _selectedImeiResult;

    /// <summary>
    /// Entries for the selected IMEI. Each finished load replaces them in one ReplaceAll call.
    /// </summary>
    [ObservableProperty]
    private RangeObservableCollection<ImeiTimelineEntry> _selectedImeiTimeline = new();

    /// <summary>
    /// Shared by the timeline load and the timeline export, so either one shows the timeline busy
    /// state.
    /// </summary>
    [ObservableProperty]
    private bool _isTimelineLoading;

    [ObservableProperty]
    private string _timelineStatusMessage = "Zaman çizelgesini görüntülemek için soldaki listeden bir IMEI seçin.";

    /// <summary>
    /// Computed views of SelectedScopeIndex for binding. They have no backing fields, so
    /// OnSelectedScopeIndexChanged raises their change notifications by hand.
    /// </summary>
    public bool IsInterSubscriberSelected => SelectedScopeIndex == 0;
    public bool IsAllRecordsSelected => SelectedScopeIndex == 1;
    public bool IsAllSelected => SelectedScopeIndex == 2;

    /// <summary>
    /// Passed unchanged to every service call and to the timeline window; a null value is forwarded
    /// as is.
    /// </summary>
    public string? CurrentProjectName { get; set; }

    public SharedImeiViewModel(ISharedImeiAnalysisService sharedImeiService)
    {
        _sharedImeiService = sharedImeiService;
    }

    /// <summary>
    /// Ana thread'den (UI context) ilerleme güncellemelerini güvenle kabul eder.
    /// </summary>
    public void UpdateProgress(int percentage, string stageText, string? detailText = null, bool isIndeterminate = false)
    {
        // Out-of-range values are pinned, so 120 becomes 100 and -5 becomes 0.
        ProgressPercentage = Math.Clamp(percentage, 0, 100);
        ProgressStageText = stageText;
        // A null detail is stored as an empty string so bindings never receive null.
        ProgressDetailText = detailText ?? string.Empty;
        IsProgressIndeterminate = isIndeterminate;

        // Only a non-empty detail replaces StatusMessage, so stage-only updates leave the previous
        // status line in place.
        if (!string.IsNullOrEmpty(detailText))
        {
            StatusMessage = detailText;
        }
    }

    /// <summary>
    /// The scope commands only set the index; the filtering follows from
    /// OnSelectedScopeIndexChanged.
    /// </summary>
    [RelayCommand]
    public void SelectInterSubscriberScope()
    {
        SelectedScopeIndex = 0;
    }

    [RelayCommand]
    public void SelectAllRecordsScope()
    {
        SelectedScopeIndex = 1;
    }

    [RelayCommand]
    public void SelectAllScope()
    {
        SelectedScopeIndex = 2;
    }

    /// <summary>
    /// Rebuilds FilteredResults from Results using scope and search, then repairs the selection. It
    /// is called after analysis and on every scope or search change.
    /// </summary>
    private void ApplyFilter()
    {
        FilteredResults.Clear();
        
        // Where is deferred, so the scope and search clauses stack and are evaluated together
        // once, in ToList.
        IEnumerable<SharedImeiResult> query = Results;

        // Kapsam filtresi
        if (SelectedScopeIndex == 0) // Aboneler Arası
        {
            // Index 2, and any other value except 0 and 1, adds no scope clause, so every result
            // passes this stage.
            query = query.Where(r => r.IsInterSubscriber);
        }
        else if (SelectedScopeIndex == 1) // Tüm Kayıtlar
        {
            query = query.Where(r => !r.IsInterSubscriber);
        }

        // Arama filtresi
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The term is trimmed, then matched case-insensitively as a substring of IMEI,
            // ConsumingNumbersDisplay or Scope. For example, " 3567 " matches every row whose IMEI
            // contains 3567.
            var term = SearchText.Trim();
            query = query.Where(r => 
                r.IMEI.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                r.ConsumingNumbersDisplay.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                r.Scope.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        // The query is materialized first so that ReplaceAll receives the finished set in a single
        // call.
        var filteredList = query.ToList();
        FilteredResults.ReplaceAll(filteredList);

        // Seçili öğeyi güncelle
        if (SelectedImeiResult == null || !FilteredResults.Contains(SelectedImeiResult))
        {
            // A selection that is still visible is kept. Otherwise the first visible row is
            // chosen, or null when nothing matches. The assignment starts a timeline load, or
            // clears the timeline when the value is null.
            SelectedImeiResult = FilteredResults.FirstOrDefault();
        }
    }

    /// <summary>
    /// Seçilen IMEI için kullanım geçmişi kronolojisini yükler.
    /// Performans için 100 satırla sınırlandırılır; ilerleme bildirimleri
    /// UI thread'e async context üzerinden aktarılır ve UI donması engellenir.
    /// </summary>
    [RelayCommand]
    public async Task LoadSelectedImeiTimelineAsync(string imei)
    {
        // Returns before the version counter or any state is touched.
        if (string.IsNullOrEmpty(imei))
        {
            return;
        }

        // Pre-increment, so this load owns the new counter value.
        var loadVersion = ++_timelineLoadVersion;

        try
        {
            IsTimelineLoading = true;
            // The detail text is non-empty, so StatusMessage is updated as well as the progress
            // fields.
            UpdateProgress(15, "IMEI Kullanım Geçmişi Taranıyor...", $"{imei} kullanım geçmişi taranıyor...");
            TimelineStatusMessage = $"{imei} kullanım geçmişi taranıyor...";
            
            // Returns control to the caller so that the loading state is rendered before the
            // collection is cleared and the query starts.
            await Task.Yield();

            SelectedImeiTimeline.Clear();

            // UI güncellemeleri için IProgress<T> ile thread-safe örnek tutuyoruz
            var progress = new Progress<(int Percentage, string StageText, string DetailText)>(p =>
            {
                // The Progress instance is created on the UI thread and posts callbacks to that
                // captured context. UpdateProgress therefore runs on the UI thread even though the
                // service runs inside Task.Run.
                UpdateProgress(p.Percentage, p.StageText, p.DetailText);
            });

            // Sorgu 100 satırla sınırlıdır, Task.Run ile arka planda yüklenir
            var entries = await Task.Run(() => _sharedImeiService.GetImeiTimelineAsync(imei, CurrentProjectName, progress, 100));

            // A newer load started while this one was awaiting. Leaving here keeps its entries off
            // the screen, and the finally block leaves the loading flag to the newer load.
            if (loadVersion != _timelineLoadVersion)
            {
                return;
            }
            
            SelectedImeiTimeline.ReplaceAll(entries);
            
            // An empty result gets its own warning message instead of a count.
            if (SelectedImeiTimeline.Count == 0)
            {
                TimelineStatusMessage = $"⚠️ {imei}: Bu IMEI numarasına ait kullanım geçmişi kaydı bulunamadı.";
            }
            else
            {
                // The total comes from the selected result's TotalUsageCount and falls back to the
                // displayed count when nothing is selected. Example: 350 total with 100 shown
                // gives the truncated message, while 80 total with 80 shown gives the plain one.
                var overallCount = SelectedImeiResult?.TotalUsageCount ?? SelectedImeiTimeline.Count;
                if (overallCount > SelectedImeiTimeline.Count)
                {
                    TimelineStatusMessage = $"{imei}: Toplam {overallCount:N0} işlem arasından her kullanıcıya ait ilk 100 kayıt listelendi ({SelectedImeiTimeline.Count} kayıt gösteriliyor).";
                }
                else
                {
                    TimelineStatusMessage = $"{imei}: {SelectedImeiTimeline.Count} kronolojik kullanım kaydı listelendi.";
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Seçilen IMEI timeline yüklenirken hata oluştu");
            // Every failure is logged, but only the current load may show its error text.
            if (loadVersion == _timelineLoadVersion)
            {
                TimelineStatusMessage = $"Hata: {ex.Message}";
            }
        }
        finally
        {
            // Only the latest load clears the flag, so an older load finishing late does not hide
            // a newer load's busy state.
            if (loadVersion == _timelineLoadVersion)
            {
                IsTimelineLoading = false;
            }
        }
    }

    [RelayCommand]
    private async Task Analyze()
    {
        try
        {
            // Busy state and the stage-one progress are set before the first await, so they appear
            // at once.
            IsLoading = true;
            NoResultsFound = false;
            UpdateProgress(5, "Aşama 1/4: Hedef numaralar ve parametreler hazırlanıyor...", "Ortak IMEI analizi başlatılıyor...");
            StatusMessage = "Ortak IMEI'ler analiz ediliyor, lütfen bekleyin...";

            // Lets the busy state render before the collections are cleared and the service call
            // begins.
            await Task.Yield();

            // Previous output is cleared up front, so a failed analysis leaves empty lists rather
            // than stale ones.
            Results.Clear();
            FilteredResults.Clear();
            SelectedImeiTimeline.Clear();

            var progress = new Progress<(int Percentage, string StageText, string DetailText)>(p =>
            {
                UpdateProgress(p.Percentage, p.StageText, p.DetailText);
            });

            // The service runs on the thread pool; its progress reaches UpdateProgress through the
            // UI context captured by the Progress instance.
            var resultsList = await Task.Run(() => _sharedImeiService.AnalyzeSharedImeisAsync(CurrentProjectName, progress));
            
            // The counts and the default scope below are computed from the full results, not the
            // filtered ones.
            Results.ReplaceAll(resultsList);
            
            // Each row falls into exactly one of these two counts.
            InterSubscriberCount = Results.Count(r => r.IsInterSubscriber);
            AllRecordsCount = Results.Count(r => !r.IsInterSubscriber);
            
            // Varsayılan olarak aboneler arası sekmesini seçiyoruz (eğer varsa)
            SelectedScopeIndex = InterSubscriberCount > 0 ? 0 : 1;
            
            // Setting SelectedScopeIndex only fires its change callback when the value differs.
            // This explicit call filters the new results even when the default scope equals the
            // previous one.
            ApplyFilter();

            // An empty analysis sets the flag and status text and also shows a modal information
            // dialog.
            if (Results.Count == 0)
            {
                NoResultsFound = true;
                StatusMessage = "⚠️ Seçili projede hiçbir ortak IMEI kaydı bulunamadı.";
                DialogHelper.ShowInfo(
                    "Seçili projede birden fazla abone veya hat tarafından kullanılan herhangi bir ortak IMEI kaydı bulunamadı.",
                    "Sonuç Bulunamadı");
            }
            else
            {
                StatusMessage = $"Analiz tamamlandı. {InterSubscriberCount} adet aboneler arası, {AllRecordsCount} adet tüm kayıtlar nezdinde ortak IMEI bulundu.";
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and shown in the status line; the finally block still clears
            // IsLoading.
            Log.Error(ex, "Ortak IMEI Analizi sırasında hata oluştu");
            StatusMessage = $"Hata oluştu: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ExportToExcelAsync()
    {
        // Nothing is exported before an analysis has produced results. An empty filtered view is
        // handled by the snapshot below.
        if (Results.Count == 0)
        {
            return;
        }

        try
        {
            // The default file name carries a minute-precision timestamp, so repeated exports
            // suggest distinct names.
            var dialog = new SaveFileDialog
            {
                Title = "Ortak IMEI Analiz Listesini Excel'e Aktar",
                FileName = $"Ortak_IMEI_Analizi_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                Filter = "Excel Dosyası (*.xlsx)|*.xlsx"
            };

            // Cancelling returns inside the try, so the finally block still runs and sets
            // IsLoading to false.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            IsLoading = true;
            // Indeterminate mode, because the export reports no intermediate percentages.
            UpdateProgress(30, "Excel Dosyası Hazırlanıyor...", "Ortak IMEI listesi Excel tablosuna aktarılıyor...", true);

            await Task.Yield();

            var targetPath = dialog.FileName;
            // The visible rows are exported, unless none are visible, in which case all results
            // are. For example, a search matching nothing exports the whole list. The copy is
            // taken on the UI thread before Task.Run.
            var dataSnapshot = FilteredResults.Any() 
                ? FilteredResults.ToList() 
                : Results.ToList();

            // Workbook building and saving run on the thread pool and read only the captured path
            // and snapshot.
            await Task.Run(() =>
            {
                using var workbook = new XLWorkbook();
                var ws = workbook.Worksheets.Add("Ortak IMEI Cihazları");

                // Header yazdır
                ws.Cell(1, 1).Value = "IMEI Numarası";
                ws.Cell(1, 2).Value = "Aşama / Kapsam";
                ws.Cell(1, 3).Value = "Farklı Numara Sayısı";
                ws.Cell(1, 4).Value = "Toplam Kullanım";
                ws.Cell(1, 5).Value = "İlk Görülme";
                ws.Cell(1, 6).Value = "Son Görülme";
                ws.Cell(1, 7).Value = "Kullanan Numaralar ve Şahıslar";

                // Styles only the seven header cells in row 1.
                var headerRange = ws.Range(1, 1, 1, 7);
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#0284C7");
                headerRange.Style.Font.FontColor = XLColor.White;

                // Data starts directly under the header and gets one row per result.
                int row = 2;
                foreach (var item in dataSnapshot)
                {
                    ws.Cell(row, 1).SetValue(item.IMEI);
                    ws.Cell(row, 2).SetValue(item.Scope);
                    ws.Cell(row, 3).SetValue(item.DistinctNumberCount);
                    ws.Cell(row, 4).SetValue(item.TotalUsageCount);
                    // Missing first or last seen dates are written as "-" rather than left blank.
                    ws.Cell(row, 5).SetValue(item.FirstSeenDate ?? "-");
                    ws.Cell(row, 6).SetValue(item.LastSeenDate ?? "-");
                    ws.Cell(row, 7).SetSafeValue(item.ConsumingNumbersDisplay, 32000);
                    row++;
                }

                // Widths are adjusted after all rows are written so they fit the longest value.
                ws.Columns().AdjustToContents();
                workbook.SaveAs(targetPath);
            });

            // Only the file name, not the full path, is shown in the status line.
            StatusMessage = $"Excel başarıyla kaydedildi: {Path.GetFileName(targetPath)}";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Ortak IMEI Excel export hatası");
            StatusMessage = $"Excel aktarımı başarısız: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ExportTimelineToExcelAsync()
    {
        // Both checks are needed because the summary block reads the selected result while the
        // table reads the timeline.
        if (SelectedImeiTimeline.Count == 0 || SelectedImeiResult == null)
        {
            return;
        }

        try
        {
            var dialog = new SaveFileDialog
            {
                Title = "IMEI Zaman Akışını Excel'e Aktar",
                FileName = $"IMEI_{SelectedImeiResult.IMEI}_Zaman_Akisi_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                Filter = "Excel Dosyası (*.xlsx)|*.xlsx"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // Uses the timeline busy flag, so the list view's IsLoading is not affected.
            IsTimelineLoading = true;
            UpdateProgress(30, "Excel Dosyası Hazırlanıyor...", "IMEI zaman akışı Excel tablosuna aktarılıyor...", true);

            await Task.Yield();

            // The path, selected result and entries are captured on the UI thread, so the worker
            // does not depend on later selection changes.
            var targetPath = dialog.FileName;
            var selectedImei = SelectedImeiResult;
            var dataSnapshot = SelectedImeiTimeline.ToList();

            await Task.Run(() =>
            {
                using var workbook = new XLWorkbook();
                var ws = workbook.Worksheets.Add("Zaman Akışı");

                // Bilgi Satırı (Summary)
                ws.Cell(1, 1).Value = "ORTAK IMEI CİHAZ VE KULLANIM BİLGİLERİ";
                // The title is merged across columns 1–5, matching the five-column table below.
                ws.Range(1, 1, 1, 5).Merge();
                ws.Range(1, 1, 1, 5).Style.Font.Bold = true;
                ws.Range(1, 1, 1, 5).Style.Font.FontSize = 12;
                ws.Range(1, 1, 1, 5).Style.Fill.BackgroundColor = XLColor.FromHtml("#0F172A");
                ws.Range(1, 1, 1, 5).Style.Font.FontColor = XLColor.White;
                ws.Range(1, 1, 1, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // The summary rows 2–4 hold label and value pairs in columns 1–2 and 4–5.
                ws.Cell(2, 1).Value = "IMEI Numarası:";
                ws.Cell(2, 1).Style.Font.Bold = true;
                ws.Cell(2, 2).SetValue(selectedImei.IMEI);
                ws.Cell(2, 2).Style.Font.Bold = true;

                ws.Cell(2, 4).Value = "Farklı Numara Sayısı:";
                ws.Cell(2, 4).Style.Font.Bold = true;
                ws.Cell(2, 5).SetValue(selectedImei.DistinctNumberCount);

                ws.Cell(3, 1).Value = "Toplam Kullanım:";
                ws.Cell(3, 1).Style.Font.Bold = true;
                ws.Cell(3, 2).SetValue(selectedImei.TotalUsageCount);

                ws.Cell(3, 4).Value = "Tarih Aralığı:";
                ws.Cell(3, 4).Style.Font.Bold = true;
                ws.Cell(3, 5).SetValue($"{selectedImei.FirstSeenDate ?? "-"} / {selectedImei.LastSeenDate ?? "-"}");

                ws.Cell(4, 1).Value = "Kullanan Hatlar ve Şahıslar:";
                ws.Cell(4, 1).Style.Font.Bold = true;
                ws.Cell(4, 2).SetSafeValue(selectedImei.ConsumingNumbersDisplay, 32000);
                // The user list gets the full width of columns 2–5 with wrapping, since it can be
                // long.
                ws.Range(4, 2, 4, 5).Merge();
                ws.Cell(4, 2).Style.Alignment.WrapText = true;

                // Çerçeve ve dolgular
                var summaryRange = ws.Range(2, 1, 4, 5);
                // The border and fill cover the whole summary block, rows 2–4 and columns 1–5.
                summaryRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                summaryRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                summaryRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#CBD5E1");
                summaryRange.Style.Border.InsideBorderColor = XLColor.FromHtml("#E2E8F0");
                summaryRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#F8FAFC");

                // Boşluk
                ws.Row(5).Height = 10;

                // Timeline Tablo Başlıkları
                ws.Cell(6, 1).Value = "KRONOLOJİK KULLANIM ZAMAN AKIŞI";
                // A section heading over the table, merged across the same five columns.
                ws.Range(6, 1, 6, 5).Merge();
                ws.Range(6, 1, 6, 5).Style.Font.Bold = true;
                ws.Range(6, 1, 6, 5).Style.Fill.BackgroundColor = XLColor.FromHtml("#E2E8F0");
                ws.Range(6, 1, 6, 5).Style.Font.FontColor = XLColor.FromHtml("#1E293B");
                ws.Range(6, 1, 6, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                // Column headers in row 7; timeline data follows from row 8.
                ws.Cell(7, 1).Value = "Tarih / Saat";
                ws.Cell(7, 2).Value = "Kullanan Numara";
                ws.Cell(7, 3).Value = "Kullanan Kişi";
                ws.Cell(7, 4).Value = "İşlem Türü";
                ws.Cell(7, 5).Value = "Görüşülen / Hedef";

                var headerRange = ws.Range(7, 1, 7, 5);
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#0284C7");
                headerRange.Style.Font.FontColor = XLColor.White;

                // Rows are written in snapshot order, which is the order the service returned.
                int row = 8;
                foreach (var entry in dataSnapshot)
                {
                    ws.Cell(row, 1).SetValue(entry.UsageDate);
                    ws.Cell(row, 2).SetValue(entry.PhoneNumber);
                    ws.Cell(row, 3).SetValue(entry.UserFullName);
                    // A missing event type or other party is written as "-".
                    ws.Cell(row, 4).SetValue(entry.EventType ?? "-");
                    ws.Cell(row, 5).SetValue(entry.OtherParty ?? "-");

                    // Alternatif satır arkaplanı
                    if (row % 2 == 1)
                    {
                        // Odd rows are shaded, so the first shaded data row is 9, then 11, and so
                        // on.
                        ws.Range(row, 1, row, 5).Style.Fill.BackgroundColor = XLColor.FromHtml("#F8FAFC");
                    }
                    row++;
                }

                // row - 1 is the last data row. The timeline is known to be non-empty here, so the
                // range spans at least rows 7–8.
                var tableRange = ws.Range(7, 1, row - 1, 5);
                tableRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                tableRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                tableRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#CBD5E1");
                tableRange.Style.Border.InsideBorderColor = XLColor.FromHtml("#E2E8F0");

                ws.Columns().AdjustToContents();
                workbook.SaveAs(targetPath);
            });

            // The outcome is reported in the timeline status line, not the main status line.
            TimelineStatusMessage = $"Zaman akışı Excel olarak kaydedildi: {Path.GetFileName(targetPath)}";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Timeline Excel export hatası");
            TimelineStatusMessage = $"Excel aktarımı başarısız: {ex.Message}";
        }
        finally
        {
            IsTimelineLoading = false;
        }
    }

    [RelayCommand]
    private async Task OpenTimeline(SharedImeiResult result)
    {
        // A null row or a row without an IMEI opens nothing.
        if (result == null || string.IsNullOrEmpty(result.IMEI))
        {
            return;
        }

        try
        {
            // Önceki açılmış timeline varsa onu etkinleştirip yeni IMEI ile yükler
            var activated = MainViewModel.TryActivateExistingWindow<ImeiTimelineWindow>(async window =>
            {
                // Runs when an existing timeline window is activated and reloads it with the
                // chosen IMEI.
                if (window.DataContext is ImeiTimelineViewModel vm)
                {
                    await vm.InitializeAsync(result.IMEI, CurrentProjectName);
                }
            });

            // If no window was activated, a new one is resolved from the service container. It is
            // shown and initialized only when its DataContext is the expected view model.
            if (!activated)
            {
                // Pencere DI üzerinden oluşturulur
                var timelineWindow = App.GetService<ImeiTimelineWindow>();
                if (timelineWindow != null && timelineWindow.DataContext is ImeiTimelineViewModel vm)
                {
                    timelineWindow.Show();
                    await vm.InitializeAsync(result.IMEI, CurrentProjectName);
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged; no status text is changed.
            Log.Error(ex, "IMEI Timeline açılırken hata oluştu");
        }
    }

    partial void OnSearchTextChanged(string value)
    {
        // Every keystroke re-filters immediately.
        ApplyFilter();
    }

    partial void OnSelectedScopeIndexChanged(int value)
    {
        // Notifies the three computed flags, which have no setters of their own.
        OnPropertyChanged(nameof(IsInterSubscriberSelected));
        OnPropertyChanged(nameof(IsAllRecordsSelected));
        OnPropertyChanged(nameof(IsAllSelected));
        ApplyFilter();
    }

    partial void OnSelectedImeiResultChanged(SharedImeiResult? value)
    {
        if (value != null && !string.IsNullOrEmpty(value.IMEI))
        {
            // The load is fire-and-forget; it catches its own exceptions and uses the version
            // counter to discard superseded runs.
            _ = LoadSelectedImeiTimelineAsync(value.IMEI);
        }
        else
        {
            // A null selection, or one without an IMEI, clears the timeline and shows the
            // selection prompt.
            SelectedImeiTimeline.Clear();
            TimelineStatusMessage = "Soldaki listeden bir IMEI seçin.";
        }
    }
}
