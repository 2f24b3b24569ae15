/*
 * Exports subscriber detail and analysis results to Excel, and holds the observable query,
 * progress and selection state of the subscriber view model. The bulk export takes the selected
 * subscribers, or the filtered list if none are selected, and asks for a folder and a
 * confirmation. For each subscriber it fills a throwaway SubscriberTabItem through the same tab
 * loaders used for open tabs, then writes one workbook through ExcelExportService. The two
 * analysis exports write a tab's common contacts or common base stations to a single chosen file.
 * All three set the shared progress properties and clear them in finally. The property-change
 * hooks refresh FilteredSubscribers, persist the incomplete-record setting and reload contacts,
 * open a tab on single selection, and refresh the analysis commands.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using GartaTro.UI.Helpers;
using GartaTro.UI.Messages;
using GartaTro.UI.Models;
using GartaTro.UI.Services;
using GartaTro.UI.Services.Export;
using Microsoft.Win32;
using Serilog;
using ProjectModel = GartaTro.UI.Models.Project;

namespace GartaTro.UI.ViewModels;

public partial class SubscriberQueryViewModel : ObservableObject, IRecipient<DateFilterChangedMessage>
{
    #region Export Methods - Abone Detayları

        /// <summary>
        /// Seçili veya filtrelenmiş tüm abonelerin detay tablolarını ayrı ayrı Excel dosyalarına aktarır.
        /// </summary>
        [RelayCommand]
        public async Task ExportAllSubscribersDetailToExcelAsync()
        {
            // A selection of even one subscriber wins over the filter; only when nothing is
            // selected is the whole filtered list exported. ToList copies the items into a new
            // list, so the loop below works on a fixed snapshot while the awaits run.
            var targetSubscribers = SelectedSubscribers.Count > 0
                ? SelectedSubscribers.ToList()
                : FilteredSubscribers.ToList();

            // Returning here, before the try, leaves the progress state untouched, so there is
            // nothing for finally to reset.
            if (targetSubscribers.Count == 0)
            {
                DialogHelper.ShowWarning("Dışa aktarılacak abone bulunamadı.", "Abone Yok");
                return;
            }

            // Klasör seçimi
            var folderDialog = new OpenFolderDialog
            {
                Title = "Toplu Excel Dosyalarının Kaydedileceği Klasörü Seçin"
            };

            // ShowDialog returns a nullable bool; both false (cancel) and null are treated as an
            // abort.
            if (folderDialog.ShowDialog() != true)
            {
                return;
            }

            string selectedFolder = folderDialog.FolderName;

            // The prompt shows the subscriber count and target folder; any answer other than Yes
            // aborts before any data is loaded.
            var result = MessageBox.Show(
                $"{targetSubscribers.Count} adet abonenin tüm detay tabloları ayrı Excel dosyaları olarak seçilen klasöre kaydedilecek:\n\n{selectedFolder}\n\nİşlemi başlatmak istiyor musunuz?",
                "Toplu Dışa Aktarma Onayı",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // One try covers the whole loop, so an exception for one subscriber stops the
            // remaining ones; workbooks written before the failure stay in the folder.
            try
            {
                IsLoading = true;
                // Progress is determinate here because the total number of subscribers is known in
                // advance.
                IsProgressIndeterminate = false;
                ProgressStageText = "Toplu Excel Dışa Aktarma";

                int total = targetSubscribers.Count;
                int current = 0;

                foreach (var subItem in targetSubscribers)
                {
                    current++;
                    // Multiplying by 100.0 first keeps the math in double; with total 4 the third
                    // subscriber gives 300.0 / 4 = 75.0. Total is at least 1 because the empty
                    // case returned earlier.
                    ProgressPercentage = (current * 100.0) / total;
                    ProgressDetailText = $"[{current}/{total}] {subItem.FullName} ({subItem.PhoneNumber}) hazırlanıyor...";

                    // Geçici TabItem oluştur
                    var tempTab = new SubscriberTabItem
                    {
                        PhoneNumber = subItem.PhoneNumber
                    };

                    // Veriyi yükle
                    var details = await LoadSubscriberDetailsAsync(subItem.PhoneNumber);
                    // When no details are found, Subscriber and SubscriberInfo keep their initial
                    // values, but the four loaders below still run and the workbook is still
                    // written.
                    if (details != null)
                    {
                        tempTab.Subscriber = details;
                        tempTab.SubscriberInfo.Add(details);
                    }

                    // Each loader fills one collection on the temporary tab; they run one after
                    // another, and their results are the collections passed to the export call
                    // below.
                    await LoadTabContactsAsync(tempTab);
                    await LoadTabBaseStationsAsync(tempTab);
                    await LoadTabImeiNumbersAsync(tempTab);
                    await LoadTabSameNameSubscribersAsync(tempTab);

                    // Dosya adı temizle
                    string safeName = string.Join("_", subItem.FullName.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
                    // The line above splits FullName on characters invalid in file names, drops
                    // empty pieces and joins the rest with underscores, so "A/B:C" becomes
                    // "A_B_C". A name made only of such characters leaves an empty part, giving
                    // "Abone_<phone>_.xlsx".
                    string fileName = $"Abone_{subItem.PhoneNumber}_{safeName}.xlsx";
                    // The file goes directly into the folder chosen in the dialog; no subfolders
                    // are created.
                    string filePath = Path.Combine(selectedFolder, fileName);

                    // Aktar
                    await ExcelExportService.ExportSubscriberFullDetailAsync(
                        tempTab.Subscriber,
                        tempTab.Contacts,
                        tempTab.BaseStations,
                        tempTab.ImeiNumbers,
                        tempTab.SameNameSubscribers,
                        filePath
                    );
                }

                // Reached only when every subscriber in the snapshot has been exported without an
                // exception.
                StatusMessage = $"✅ {total} abonenin detay tabloları başarıyla kaydedildi: {selectedFolder}";

                if (MessageBox.Show(
                    $"Toplam {total} abonenin detay tabloları başarıyla dışa aktarıldı.\n\nKlasörü açmak ister misiniz?",
                    "Toplu Aktarım Tamamlandı",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // UseShellExecute must be true so the folder opens in the shell; with it
                    // false, Process.Start would try to run the folder path as a program.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = selectedFolder,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while the dialog shows only its message.
                Log.Error(ex, "Toplu abone detay tabloları aktarılırken hata oluştu");
                DialogHelper.ShowError("Toplu aktarım sırasında hata oluştu:\n" + ex.Message, "Hata");
            }
            finally
            {
                // Runs on success, failure and after the open-folder prompt; ProgressPercentage is
                // reset here because this is the only export in the file that sets it.
                IsLoading = false;
                IsProgressIndeterminate = false;
                ProgressPercentage = 0;
                ProgressDetailText = string.Empty;
                ProgressStageText = string.Empty;
            }
        }

#endregion

    #region Export Methods - Analiz

        /// <summary>
        /// Ortak rehber analiz sonuçlarını Excel dosyasına aktarır.
        /// </summary>
        [RelayCommand]
        public async Task ExportCommonContactsToExcelAsync(SubscriberTabItem? tabItem = null)
        {
            // An explicit tab from the command parameter takes precedence, otherwise the selected
            // tab is used; a missing tab and an empty result list both end in the same warning.
            var targetTab = tabItem ?? SelectedTab;
            if (targetTab == null || targetTab.CommonContacts.Count == 0)
            {
                DialogHelper.ShowWarning("Dışa aktarılacak ortak rehber kaydı bulunamadı.", "Veri Yok");
                return;
            }

            // The default name carries a timestamp down to the second (yyyyMMdd_HHmmss), so
            // exports made in different seconds do not suggest the same name.
            var saveDialog = new SaveFileDialog
            {
                Filter = "Excel Dosyası (*.xlsx)|*.xlsx",
                FileName = $"Ortak_Rehber_Analizi_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                Title = "Ortak Rehber Analizini Excel'e Aktar"
            };

            if (saveDialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                IsLoading = true;
                ProgressStageText = "Excel Dışa Aktarılıyor";
                ProgressDetailText = "Ortak rehber analizi Excel dosyasına yazılıyor...";
                // Indeterminate because the export is a single awaited call that reports no
                // intermediate progress.
                IsProgressIndeterminate = true;

                // AnalyzedSubscriberNames is passed along with the rows so the workbook can name
                // the subscribers the analysis compared.
                await ExcelExportService.ExportCommonContactsAsync(targetTab.CommonContacts, saveDialog.FileName, targetTab.AnalyzedSubscriberNames);

                StatusMessage = "✅ Ortak rehber Excel'e aktarıldı: " + Path.GetFileName(saveDialog.FileName);
                if (MessageBox.Show("Ortak rehber analizi başarıyla kaydedildi:\n" + saveDialog.FileName + "\n\nDosyayı şimdi açmak ister misiniz?", "Dışa Aktarma Başarılı", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = saveDialog.FileName,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ortak rehber Excel'e aktarılırken hata oluştu");
                DialogHelper.ShowError("Dışa aktarma sırasında hata oluştu:\n" + ex.Message, "Hata");
            }
            finally
            {
                // ProgressPercentage is not reset because this method never changes it.
                IsLoading = false;
                IsProgressIndeterminate = false;
                ProgressStageText = string.Empty;
                ProgressDetailText = string.Empty;
            }
        }

        /// <summary>
        /// Ortak baz analiz sonuçlarını Excel dosyasına aktarır.
        /// </summary>
        [RelayCommand]
        public async Task ExportCommonBaseStationsToExcelAsync(SubscriberTabItem? tabItem = null)
        {
            // Mirrors the common-contacts export, but checks and writes the tab's
            // CommonBaseStations collection.
            var targetTab = tabItem ?? SelectedTab;
            if (targetTab == null || targetTab.CommonBaseStations.Count == 0)
            {
                DialogHelper.ShowWarning("Dışa aktarılacak ortak baz kaydı bulunamadı.", "Veri Yok");
                return;
            }

            var saveDialog = new SaveFileDialog
            {
                Filter = "Excel Dosyası (*.xlsx)|*.xlsx",
                FileName = $"Ortak_Baz_Analizi_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                Title = "Ortak Baz Analizini Excel'e Aktar"
            };

            if (saveDialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                IsLoading = true;
                ProgressStageText = "Excel Dışa Aktarılıyor";
                ProgressDetailText = "Ortak baz analizi Excel dosyasına yazılıyor...";
                IsProgressIndeterminate = true;

                // The tab's analyzed subscriber names go to the export service along with the
                // base-station rows, just as in the contacts export.
                await ExcelExportService.ExportCommonBaseStationsAsync(targetTab.CommonBaseStations, saveDialog.FileName, targetTab.AnalyzedSubscriberNames);

                StatusMessage = "✅ Ortak bazlar Excel'e aktarıldı: " + Path.GetFileName(saveDialog.FileName);
                if (MessageBox.Show("Ortak baz analizi başarıyla kaydedildi:\n" + saveDialog.FileName + "\n\nDosyayı şimdi açmak ister misiniz?", "Dışa Aktarma Başarılı", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = saveDialog.FileName,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ortak bazlar Excel'e aktarılırken hata oluştu");
                DialogHelper.ShowError("Dışa aktarma sırasında hata oluştu:\n" + ex.Message, "Hata");
            }
            finally
            {
                // Clears the loading and progress state whether the export succeeded, failed or
                // the user declined to open the file.
                IsLoading = false;
                IsProgressIndeterminate = false;
                ProgressStageText = string.Empty;
                ProgressDetailText = string.Empty;
            }
        }

#endregion

#region Query Properties

    /// <summary>
    /// Telefon numarasına göre arama metni.
    /// </summary>
    [ObservableProperty]
    private string _searchPhoneNumber = string.Empty;

    /// <summary>
    /// İsime göre arama metni.
    /// </summary>
    [ObservableProperty]
    private string _searchName = string.Empty;

    /// <summary>
    /// Yükleniyor durumu.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Durum mesajı.
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = "Abone seçerek veya numara girerek arama yapın";

    /// <summary>
    /// Mevcut işlem adımı (örn. Veritabanı Yazımı, Analiz Motoru).
    /// </summary>
    [ObservableProperty]
    private string _progressStageText = string.Empty;

    /// <summary>
    /// 0-100 arası ilerleme yüzdesi.
    /// </summary>
    [ObservableProperty]
    private double _progressPercentage = 0;

    /// <summary>
    /// İlerlemenin belirsiz (animasyonlu) olup olmadığını gösteren bayrak.
    /// </summary>
    [ObservableProperty]
    private bool _isProgressIndeterminate = false;

    /// <summary>
    /// Anlık satır okuma/hesaplama detayı (örn. 12.450 / 50.000 satır).
    /// </summary>
    [ObservableProperty]
    private string _progressDetailText = string.Empty;

    /// <summary>
    /// Tarih filtrelemesi etkin mi?
    /// </summary>
    [ObservableProperty]
    private bool _isDateFilterEnabled = true;

    /// <summary>
    /// Başlangıç tarihi.
    /// </summary>
    [ObservableProperty]
    private DateTime? _startDate;

    /// <summary>
    /// Bitiş tarihi.
    /// </summary>
    [ObservableProperty]
    private DateTime? _endDate;

    /// <summary>
    /// Projedeki minimum tarih (maksimum takvim tarihi kısıtlamak için).
    /// </summary>
    [ObservableProperty]
    private DateTime? _projectMinDate;

    /// <summary>
    /// Projedeki maksimum tarih (minimum takvim tarihi kısıtlamak için).
    /// </summary>
    [ObservableProperty]
    private DateTime? _projectMaxDate;

    /// <summary>
    /// Başlangıç saati (SS:DD).
    /// </summary>
    [ObservableProperty]
    private string _startTimeText = "00:00";

    /// <summary>
    /// Bitiş saati (SS:DD).
    /// </summary>
    [ObservableProperty]
    private string _endTimeText = "23:59";

    /// <summary>
    /// Rehberi olmayan aboneleri göster/gizle.
    /// </summary>
    [ObservableProperty]
    private bool _showSubscribersWithoutContacts = false;

    /// <summary>
    /// Raising a change for FilteredSubscribers makes bindings read it again so the list reflects
    /// the new setting; no collection is modified here.
    /// </summary>
    partial void OnShowSubscribersWithoutContactsChanged(bool value)
    {
        OnPropertyChanged(nameof(FilteredSubscribers));
        Log.Debug("Rehbersiz abone göster ayarı değişti: {Value}", value);
    }

    /// <summary>
    /// Eksik kayıtları (isim veya adres boş olanları) gizle/göster.
    /// </summary>
    [ObservableProperty]
    private bool _hideIncompleteRecords = false;

    /// <summary>
    /// The new value is saved to settings first, so it is persisted even if no tab is open to
    /// refresh.
    /// </summary>
    partial void OnHideIncompleteRecordsChanged(bool value)
    {
        Log.Information("⚙️ OnHideIncompleteRecordsChanged çağrıldı - Yeni değer: {Value}", value);

        // Ayarı kaydet
        var settings = _settingsService.GetSettings();
        // The settings object is read, changed and written back as a whole through the settings
        // service.
        settings.HideIncompleteRecords = value;
        _settingsService.SaveSettings(settings);
        Log.Debug("Ayar kaydedildi - HideIncompleteRecords: {Value}", value);

        // Seçili tab varsa rehberi yeniden yükle (filtreleme için)
        if (SelectedTab != null)
        {
            // A common-contacts tab is not reloaded like a subscriber tab; it is rebuilt by
            // rerunning the analysis, and only if CanAnalyzeCommonContacts allows it, otherwise it
            // stays as built.
            if (SelectedTab.IsCommonContactsTab)
            {
                Log.Information("Ortak Rehber tab'ı filtreleniyor...");
                // The shared-contacts tab applies the filter when it is built, so the analysis is
                // run again to rebuild it; the tab is replaced by the new one.
                if (CanAnalyzeCommonContacts)
                {
                    // Started without awaiting, so this change handler returns at once and any
                    // exception from the analysis is not observed here.
                    _ = AnalyzeCommonContactsAsync();
                }
            }
            else
            {
                Log.Information("Seçili tab mevcut, rehber yenileniyor - Tab: {Phone}", SelectedTab.PhoneNumber);
                // The reload runs on a thread-pool task without being awaited; errors are only
                // logged. SelectedTab is read when the lambda runs, not captured at this point.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await LoadTabContactsAsync(SelectedTab);
                        Log.Information("Rehber yeniden yüklendi - Tab: {Phone}, Toplam: {Total}",
                            SelectedTab.PhoneNumber, SelectedTab.Contacts.Count);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Rehber yeniden yükleme hatası");
                    }
                });
            }
        }
        else
        {
            // With no tab selected only the setting is saved; the new value takes effect when
            // contacts are next loaded.
            Log.Debug("Seçili tab yok, rehber yenilenmeyecek");
        }
    }

#endregion

#region Collections

    /// <summary>
    /// Tüm aboneler (filtreleme için).
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<SubscriberListItem> _allSubscribers = new();

    /// <summary>
    /// Seçili abone (TEK SEÇİM - listeden seçim için).
    /// </summary>
    [ObservableProperty]
    private SubscriberListItem? _selectedSubscriberItem;

    /// <summary>
    /// A single click opens the subscriber's tab; a null value, as when the selection is cleared,
    /// does nothing. The open call is not awaited.
    /// </summary>
    partial void OnSelectedSubscriberItemChanged(SubscriberListItem? value)
    {
        if (value != null)
        {
            // Tek tıklama ile tab aç
            _ = OpenSubscriberTabAsync(value.PhoneNumber);
        }
    }

    /// <summary>
    /// Seçili aboneler (ÇOKLU SEÇİM - ortak rehber analizi için Ctrl+Tıklama).
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<SubscriberListItem> _selectedSubscribers = new();

    /// <summary>
    /// Seçili aboneler koleksiyonu değiştiğinde komutun canExecute durumunu yeniler.
    /// </summary>
    partial void OnSelectedSubscribersChanged(ObservableCollection<SubscriberListItem>? value)
    {
        // This hook runs only when the collection instance itself is replaced, not when items are
        // added or removed within it; it re-evaluates CanAnalyzeCommonContacts and both analysis
        // commands' CanExecute.
        OnPropertyChanged(nameof(CanAnalyzeCommonContacts));
        AnalyzeCommonContactsCommand.NotifyCanExecuteChanged();
        AnalyzeCommonBaseStationsCommand.NotifyCanExecuteChanged();
        // A null collection is logged as a count of 0.
        Log.Debug("Seçili abone sayısı: {Count}", value?.Count ?? 0);
    }

    /// <summary>
    /// Açık tab'lar (abone detayları).
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<SubscriberTabItem> _openTabs = new();

    /// <summary>
    /// Seçili tab.
    /// </summary>
    [ObservableProperty]
    private SubscriberTabItem? _selectedTab;

    /// <summary>
    /// Abone listesi arama metni.
    /// </summary>
    [ObservableProperty]
    private string _subscriberSearchText = string.Empty;

    partial void OnSubscriberSearchTextChanged(string value)
    {
        // Each change to the search text raises a change for FilteredSubscribers, so bindings
        // re-read the list as the user types.
        OnPropertyChanged(nameof(FilteredSubscribers));
    }

    #endregion

    #region Commands

    #endregion
}
