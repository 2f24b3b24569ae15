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
using GartaTro.UI.Services.Parsing;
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
            // An explicit multi-selection takes priority. The filtered list is used only when
            // nothing is selected. ToList takes a snapshot so that later selection changes do not
            // affect the loop.
            var targetSubscribers = SelectedSubscribers.Count > 0
                ? SelectedSubscribers.ToList()
                : FilteredSubscribers.ToList();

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

            if (folderDialog.ShowDialog() != true)
            {
                return;
            }

            string selectedFolder = folderDialog.FolderName;

            var result = MessageBox.Show(
                $"{targetSubscribers.Count} adet abonenin tüm detay tabloları ayrı Excel dosyaları olarak seçilen klasöre kaydedilecek:\n\n{selectedFolder}\n\nİşlemi başlatmak istiyor musunuz?",
                "Toplu Dışa Aktarma Onayı",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                IsLoading = true;
                IsProgressIndeterminate = false;
                ProgressStageText = "Toplu Excel Dışa Aktarma";

                int total = targetSubscribers.Count;
                int current = 0;

                foreach (var subItem in targetSubscribers)
                {
                    current++;
                    // Progress rises by 100/total per subscriber. For example, with 4 subscribers
                    // it reads 25, 50, 75, 100.
                    ProgressPercentage = (current * 100.0) / total;
                    ProgressDetailText = $"[{current}/{total}] {subItem.FullName} ({subItem.PhoneNumber}) hazırlanıyor...";

                    // Geçici TabItem oluştur
                    var tempTab = new SubscriberTabItem
                    {
                        PhoneNumber = subItem.PhoneNumber
                    };

                    // Veriyi yükle
                    var details = await LoadSubscriberDetailsAsync(subItem.PhoneNumber);
                    // When no details are found, Subscriber stays unset on the temp tab, and
                    // whatever value it holds is still passed to the export.
                    if (details != null)
                    {
                        tempTab.Subscriber = details;
                        tempTab.SubscriberInfo.Add(details);
                    }

                    // Each loader fills the temporary tab's collections, which are then passed to
                    // the export call. Loads and exports run one subscriber at a time.
                    await LoadTabContactsAsync(tempTab);
                    await LoadTabBaseStationsAsync(tempTab);
                    await LoadTabImeiNumbersAsync(tempTab);
                    await LoadTabSameNameSubscribersAsync(tempTab);

                    // Dosya adı temizle
                    string safeName = string.Join("_", subItem.FullName.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
                    string fileName = $"Abone_{subItem.PhoneNumber}_{safeName}.xlsx";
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

                StatusMessage = $"✅ {total} abonenin detay tabloları başarıyla kaydedildi: {selectedFolder}";

                if (MessageBox.Show(
                    $"Toplam {total} abonenin detay tabloları başarıyla dışa aktarıldı.\n\nKlasörü açmak ister misiniz?",
                    "Toplu Aktarım Tamamlandı",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // UseShellExecute is needed so the shell opens the folder path in the default
                    // file browser.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = selectedFolder,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the loop. Files already written are kept, and nothing after
                // the failing subscriber is exported.
                Log.Error(ex, "Toplu abone detay tabloları aktarılırken hata oluştu");
                DialogHelper.ShowError("Toplu aktarım sırasında hata oluştu:\n" + ex.Message, "Hata");
            }
            finally
            {
                // Resets every progress field so the next operation starts from a clean indicator,
                // whether this one succeeded or failed.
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
            // The command parameter lets a specific tab be exported. When it is absent, the
            // selected tab is used.
            var targetTab = tabItem ?? SelectedTab;
            if (targetTab == null || targetTab.CommonContacts.Count == 0)
            {
                DialogHelper.ShowWarning("Dışa aktarılacak ortak rehber kaydı bulunamadı.", "Veri Yok");
                return;
            }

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
                IsProgressIndeterminate = true;

                // AnalyzedSubscriberNames is passed so the workbook can name the subscribers the
                // analysis covered.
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
            // Same fallback as the common-contacts export: the given tab, otherwise SelectedTab.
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
    private string _statusMessage = string.Empty;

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

    partial void OnShowSubscribersWithoutContactsChanged(bool value)
    {
        // FilteredSubscribers is a computed property, so the UI is told to read it again whenever
        // one of its inputs changes.
        OnPropertyChanged(nameof(FilteredSubscribers));
        Log.Debug("Rehbersiz abone göster ayarı değişti: {Value}", value);
    }

    /// <summary>
    /// Eksik kayıtları (isim veya adres boş olanları) gizle/göster.
    /// </summary>
    [ObservableProperty]
    private bool _hideIncompleteRecords = false;

    partial void OnHideIncompleteRecordsChanged(bool value)
    {
        Log.Information("⚙️ OnHideIncompleteRecordsChanged çağrıldı - Yeni değer: {Value}", value);

        // Ayarı kaydet
        var settings = _settingsService.GetSettings();
        settings.HideIncompleteRecords = value;
        _settingsService.SaveSettings(settings);
        Log.Debug("Ayar kaydedildi - HideIncompleteRecords: {Value}", value);

        // Seçili tab varsa rehberi yeniden yükle (filtreleme için)
        if (SelectedTab != null)
        {
            if (SelectedTab.IsCommonContactsTab)
            {
                Log.Information("Ortak Rehber tab'ı filtreleniyor...");
                // Runs on a thread-pool thread and captures SelectedTab by property, not by value,
                // so a tab switch while this runs makes later reads see a different tab.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Snapshot of the collection as it was before reloading. The junk-name and
                        // junk-tower checks below look at these earlier rows, while the rows added
                        // come from _allTimelineContacts.
                        var currentCommon = SelectedTab.CommonContacts.ToList();
                        await LoadTimelineContactsAsync();
                        
                        // Both collections are rebuilt from scratch. CommonContacts keeps every
                        // row that passes the incomplete-record check, and CommonContactsFiltered
                        // keeps only those rows that match none of the analyzed subscribers.
                        SelectedTab.CommonContacts.Clear();
                        SelectedTab.CommonContactsFiltered.Clear();

                        // Reads the setting again from the settings service instead of using the
                        // handler's value. This works because SaveSettings has already been called
                        // above.
                        bool hideIncomplete = _settingsService.GetSettings().HideIncompleteRecords;

                        foreach (var common in _allTimelineContacts)
                        {
                            // İlgili thread-safe timeline listesi üzerinden isim/numara temizliği yap
                            string cleanCommonName = StatisticsService.CleanName(common.Name ?? common.OtherPartyName);
                            string cleanCommonPhone = StatisticsService.CleanPhone(common.PhoneNumber ?? common.OtherPartyNumber);

                            // A contact whose cleaned name equals one of the analyzed subscriber
                            // names, or that IsSavedContactName accepts, is exempt from the
                            // incomplete-record check.
                            bool isSavedContactCommon = SelectedTab.AnalyzedSubscriberNames.Any(subName => 
                            {
                                var cleanSubName = StatisticsService.CleanName(subName);
                                return cleanCommonName.Equals(cleanSubName, StringComparison.OrdinalIgnoreCase);
                            }) || IsSavedContactName(common.Name);

                            if (hideIncomplete && !isSavedContactCommon)
                            {
                                // Matches on Id, or else on other-party number plus timestamp.
                                // When nothing matches, origCommon is null: isJunkName is then
                                // decided by CleanName/IsAllZeros of null, and isJunkTower is
                                // false.
                                var origCommon = currentCommon.FirstOrDefault(x => x.Id == common.Id || (x.OtherPartyNumber == common.OtherPartyNumber && x.DateTime == common.DateTime));
                                bool isJunkName = string.IsNullOrEmpty(StatisticsService.CleanName(origCommon?.Name ?? origCommon?.OtherPartyName)) ||
                                                 StatisticsService.IsAllZeros(origCommon?.Name ?? origCommon?.OtherPartyName);
                                bool isJunkTower = origCommon != null && (string.IsNullOrWhiteSpace(origCommon.BaseStationAddress) ||
                                                  StatisticsService.IsAllZeros(origCommon.BaseStationAddress));

                                // A row is dropped when both name and tower are junk, or when one
                                // is junk and the matching field on the new row is also blank.
                                bool hasIncompleteData = (isJunkName && isJunkTower) ||
                                                         (isJunkName && string.IsNullOrWhiteSpace(common.Name)) ||
                                                         (isJunkTower && string.IsNullOrWhiteSpace(common.BaseStationAddress));

                                if (hasIncompleteData) continue;
                            }

                            SelectedTab.CommonContacts.Add(common);
                            // Same name test as isSavedContactCommon, but without
                            // IsSavedContactName. Rows matched here go only into CommonContacts
                            // and never into CommonContactsFiltered.
                            bool isFiltered = SelectedTab.AnalyzedSubscriberNames.Any(subName => 
                            {
                                var cleanSubName = StatisticsService.CleanName(subName);
                                return cleanCommonName.Equals(cleanSubName, StringComparison.OrdinalIgnoreCase);
                            });

                            // Second self-match test: the row's cleaned phone equals the tab's
                            // cleaned phone number. An empty cleaned phone never counts as a
                            // match.
                            if (!isFiltered && !string.IsNullOrWhiteSpace(SelectedTab.PhoneNumber))
                            {
                                string cleanSelected = StatisticsService.CleanPhone(SelectedTab.PhoneNumber);
                                if (!string.IsNullOrWhiteSpace(cleanCommonPhone) && cleanSelected == cleanCommonPhone)
                                    isFiltered = true;
                            }

                            // Last self-match test: any MSISDN on the row that equals the tab's
                            // phone or any MSISDN in CombinedSubscriberInfo after cleaning. Empty
                            // values on either side are ignored.
                            if (!isFiltered)
                            {
                                var commonMsisdns = new List<string>();
                                if (!string.IsNullOrWhiteSpace(common.Msisdn)) commonMsisdns.Add(common.Msisdn);
                                if (!string.IsNullOrWhiteSpace(common.OtherPartyMsisdn)) commonMsisdns.Add(common.OtherPartyMsisdn);

                                var subscriberMsisdns = new List<string>();
                                if (!string.IsNullOrWhiteSpace(SelectedTab.PhoneNumber)) subscriberMsisdns.Add(SelectedTab.PhoneNumber);
                                subscriberMsisdns.AddRange(SelectedTab.CombinedSubscriberInfo.Select(x => x.MSISDN).Where(x => !string.IsNullOrWhiteSpace(x)));

                                isFiltered = commonMsisdns.Any(cm => 
                                {
                                    var cleanCm = StatisticsService.CleanPhone(cm);
                                    return !string.IsNullOrWhiteSpace(cleanCm) && subscriberMsisdns.Any(sm => 
                                    {
                                        var cleanSm = StatisticsService.CleanPhone(sm);
                                        return !string.IsNullOrWhiteSpace(cleanSm) && cleanSm == cleanCm;
                                    });
                                });
                            }

                            if (!isFiltered)
                            {
                                SelectedTab.CommonContactsFiltered.Add(common);
                            }
                        }
                        // Total here is the full timeline count, not just the rows kept.
                        Log.Information("Ortak Rehber tab'ı filtrelendi - Toplam: {Total}, Filtrelenmiş: {Filtered}",
                            _allTimelineContacts.Count, SelectedTab.CommonContacts.Count);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Ortak Rehber tab'ı filtreleme hatası");
                    }
                });
            }
            else
            {
                Log.Information("Seçili tab mevcut, rehber yenileniyor - Tab: {Phone}", SelectedTab.PhoneNumber);
                // Reloads the contacts of a normal tab on a background thread so the new
                // HideIncompleteRecords setting takes effect.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await LoadTabContactsAsync(SelectedTab);
                        Log.Information("Rehber yeniden yüklendi - Tab: {Phone}, Toplam: {Total}, Filtrelenmiş: {Filtered}",
                            SelectedTab.PhoneNumber, SelectedTab.Contacts.Count, SelectedTab.ContactsFiltered.Count);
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
        // Raised only when the collection instance is replaced. Add and Clear on the same instance
        // do not trigger this handler.
        OnPropertyChanged(nameof(CanAnalyzeCommonContacts));
        AnalyzeCommonContactsCommand.NotifyCanExecuteChanged();
        AnalyzeCommonBaseStationsCommand.NotifyCanExecuteChanged();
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
        OnPropertyChanged(nameof(FilteredSubscribers));
    }

    #endregion

    #region Commands

    /// <summary>
    /// Timeline tab'ını açar.
    /// </summary>
    [RelayCommand]
    private async Task OpenTimelineTabAsync()
    {
        // The timeline tab is kept in OpenTabs under this fixed key in the PhoneNumber field, so
        // only one timeline tab can exist.
        const string timelineTabKey = "TIMELINE_MASTER";

        // Zaten Timeline tab'ı açık mı?
        var existingTab = OpenTabs.FirstOrDefault(t => t.PhoneNumber == timelineTabKey);
        if (existingTab != null)
        {
            // Reuses the tab that is already open. Its contents are not reloaded, so a changed
            // HideIncompleteRecords setting is not applied to it here.
            SelectedTab = existingTab;
            return;
        }

        IsLoading = true;
        StatusMessage = "İletişim zaman çizelgesi yükleniyor...";

        try
        {
            var startTime = DateTime.UtcNow;

            var timelineTab = new SubscriberTabItem
            {
                PhoneNumber = timelineTabKey,
                DisplayNumber = "📅 İletişim Zaman Çizelgesi",
                Subscriber = new Models.Subscriber { FullName = "Tüm Rehber Numaralarının Analizi" }
            };

            await LoadTimelineContactsAsync();

            bool hideIncomplete = _settingsService.GetSettings().HideIncompleteRecords;
            var filteredTimeline = _allTimelineContacts.ToList();

            if (hideIncomplete)
            {
                // Here a record is dropped if either its name or its tower is junk. This is
                // stricter than the common-contacts filter, which needs both to be junk or a blank
                // field on the new row.
                filteredTimeline = filteredTimeline.Where(c =>
                    !(string.IsNullOrEmpty(StatisticsService.CleanName(c.Name ?? c.OtherPartyName)) ||
                      StatisticsService.IsAllZeros(c.Name ?? c.OtherPartyName) ||
                      string.IsNullOrWhiteSpace(c.BaseStationAddress) ||
                      StatisticsService.IsAllZeros(c.BaseStationAddress))).ToList();
            }

            foreach (var item in filteredTimeline)
            {
                timelineTab.Contacts.Add(item);
            }
            // The timeline starts unfiltered: ContactsFiltered is filled with a copy of every
            // contact kept.
            timelineTab.ContactsFiltered.Clear();
            foreach (var item in timelineTab.Contacts)
            {
                timelineTab.ContactsFiltered.Add(item);
            }

            // An empty statistics object, because per-subscriber statistics do not apply to the
            // combined timeline.
            timelineTab.ContactStatistics = new ContactStatistics();
            timelineTab.IsContactsLoaded = true;
            timelineTab.InvalidateFilteredViews();
            OpenTabs.Add(timelineTab);
            SelectedTab = timelineTab;

            // The elapsed time is shown as mm:ss. Runs longer than an hour wrap, since hours are
            // not shown.
            StatusMessage = $"İletişim zaman çizelgesi yüklendi. ({DateTime.UtcNow - startTime:mm\\:ss})";
            Log.Information("Timeline sekmesi açıldı - Toplam {Total} işlem", filteredTimeline.Count);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Zaman çizelgesi yüklenirken hata oluştu: {ex.Message}";
            Log.Error(ex, "Zaman çizelgesi yükleme hatası");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Filtrelenmiş tüm aboneleri seçer.
    /// </summary>
    [RelayCommand]
    private void SelectAllSubscribers()
    {
        foreach (var subscriber in FilteredSubscribers)
        {
            // Skips subscribers already in the selection so none is added twice. Contains on an
            // ObservableCollection is a linear scan, so this is O(n·m).
            if (!SelectedSubscribers.Contains(subscriber))
            {
                SelectedSubscribers.Add(subscriber);
            }
        }
    }

    /// <summary>
    /// Abone seçimini temizler.
    /// </summary>
    [RelayCommand]
    private void ClearSubscriberSelection()
    {
        SelectedSubscribers.Clear();
    }

    #endregion
}
