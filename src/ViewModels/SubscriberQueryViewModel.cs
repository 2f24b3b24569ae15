/*
 * Runs a WPF subscriber query screen: a master subscriber list with checkbox selection, a filtered
 * view of that list, and open tabs that each show one number's contacts, base stations, IMEIs and
 * same-name subscribers, or a timeline for several numbers. Selection moves from each list item
 * through a callback into SelectedSubscribers. Every change to the selection or to the tabs
 * re-checks whether the two common-analysis commands can run. Date and time filter values come
 * from settings at construction and are later replaced by DateFilterChangedMessage broadcasts. In
 * this code they are read when a tab's data is loaded, so tabs already open keep the range they
 * were loaded with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.ObjectModel;
using GartaTro.UI.Services;
using GartaTro.UI.Services.Analysis;
using GartaTro.UI.Services.Graph;
using GartaTro.UI.Models;
using GartaTro.UI.Messages;
using Serilog;
using System.Windows;

namespace GartaTro.UI.ViewModels
{
    /// <summary>
    /// Abone Sorgulama ViewModel
    /// Kullanıcı arayüzü için ViewModel sınıfı
    /// </summary>
    public partial class SubscriberQueryViewModel : ObservableObject, IRecipient<DateFilterChangedMessage>
    {
        #region Private Fields

        /// <summary>
        /// Passed to the project date-range helper during initialization; this class does not
        /// dispose it.
        /// </summary>
        private readonly HtsDbContext _dbContext;
        private readonly ContactAnalysisService _contactAnalysisService;
        private readonly SettingsService _settingsService;
        /// <summary>
        /// Optional: when null, OpenTimelineTabAsync still adds and selects the timeline tab but
        /// loads no records into it.
        /// </summary>
        private readonly TimelineAnalysisService? _timelineService;

        #endregion

        #region Observable Properties

        /// <summary>Filtrelenmiş aboneler listesi (UI için)</summary>
        public ObservableCollection<SubscriberListItem> FilteredSubscribers
        {
            // Recomputed from AllSubscribers on every read, with a fresh collection each time, so
            // the view shows new results only when a change notification for FilteredSubscribers
            // is raised.
            get
            {
                var filtered = AllSubscribers.AsEnumerable();

                // Arama filtresi
                if (!string.IsNullOrWhiteSpace(SubscriberSearchText))
                {
                    // Only name and city are lower-cased; the phone number is matched as stored,
                    // which suits digit input. Example: the search "ANK" becomes "ank" and matches
                    // a City of "Ankara" through its lower-cased form.
                    var searchLower = SubscriberSearchText.ToLower();
                    filtered = filtered.Where(s =>
                        s.PhoneNumber.Contains(searchLower) ||
                        s.FullName.ToLower().Contains(searchLower) ||
                        (s.City?.ToLower().Contains(searchLower) ?? false));
                }

                // Rehberi olmayan aboneleri filtrele (varsayilan: gosteriliyor)
                if (!ShowSubscribersWithoutContacts)
                {
                    // Applied after the text search, so an item must pass both filters; with
                    // ShowSubscribersWithoutContacts true, nothing is dropped here.
                    filtered = filtered.Where(s => s.HasContacts);
                }

                return new ObservableCollection<SubscriberListItem>(filtered);
            }
        }

        /// <summary>Sorgulanan proje adı (compare ops için gerekli)</summary>
        public string? CurrentProjectName { get; set; }

        /// <summary>Ortak rehber analizi butonu aktif mi?</summary>
        public bool CanAnalyzeCommonContacts
        {
            get
            {
                // Two checked subscribers are enough; otherwise the open tabs are counted instead.
                if (SelectedSubscribers.Count >= 2) return true;
                // Counts tabs not flagged as common-contacts, common-base-stations or name-search,
                // so timeline tabs count too. Example: two subscriber tabs plus one
                // common-contacts tab give 2, so the button is enabled.
                var validTabs = OpenTabs.Count(t => !t.IsCommonContactsTab && !t.IsCommonBaseStationsTab && !t.IsNameSearchTab);
                return validTabs >= 2;
            }
        }

        /// <summary>Seçili aboneler değiştiğinde UI'ı güncelle</summary>
        public void NotifySelectedSubscribersChanged()
        {
            // The property notification and both command requeries are raised together, so the
            // bound button state and each command's CanExecute stay in step after every selection
            // change.
            OnPropertyChanged(nameof(CanAnalyzeCommonContacts));
            AnalyzeCommonContactsCommand.NotifyCanExecuteChanged();
            AnalyzeCommonBaseStationsCommand.NotifyCanExecuteChanged();
            Log.Debug("Seçili abone sayısı güncellendi: {Count}", SelectedSubscribers.Count);
        }

        #endregion

        #region Constructor

        /// <summary>
        /// SubscriberQueryViewModel constructor
        /// </summary>
        /// <param name="dbContext">Database context</param>
        /// <param name="contactAnalysisService">Rehber analiz servisi</param>
        /// <param name="settingsService">Ayarlar servisi</param>
        /// <param name="timelineService">Zaman çizelgesi analiz servisi (opsiyonel)</param>
        public SubscriberQueryViewModel(
            HtsDbContext dbContext,
            ContactAnalysisService contactAnalysisService,
            SettingsService settingsService,
            TimelineAnalysisService? timelineService = null)
        {
            _dbContext = dbContext;
            _contactAnalysisService = contactAnalysisService;
            _settingsService = settingsService;
            _timelineService = timelineService;

            // Ayarlari yukle
            var settings = _settingsService.GetSettings();
            // Read once at construction; FilteredSubscribers and LoadTabContactsAsync use these
            // values from then on.
            ShowSubscribersWithoutContacts = settings.ShowSubscribersWithoutContacts;
            HideIncompleteRecords = settings.HideIncompleteRecords;

            // Global tarih filtresi ayarlarını yükle (ayarlardan) - TEK KAYNAKTAN
            LoadGlobalDateFilterSettings();

            // Messenger ile tarih filtresi mesajlarını dinle
            WeakReferenceMessenger.Default.Register<DateFilterChangedMessage>(this);

            // Yeni eklenen abonelere seçim callback'ini bağla
            AllSubscribers.CollectionChanged += OnAllSubscribersCollectionChanged;
            // Mevcut listedeki itemlara selection callback ata (dropdown aç-kapa tekrar takip)
            foreach (var existingItem in AllSubscribers)
            {
                // Covers items already in the list before the handler was hooked; the
                // CollectionChanged handler only sees later additions.
                AttachSubscriberItem(existingItem);
            }

            // Tab collection değiştiğinde CanAnalyzeCommonContacts'ı güncelle
            OpenTabs.CollectionChanged += (s, e) =>
            {
                // Adding or closing a tab can change the valid-tab count in
                // CanAnalyzeCommonContacts, so availability is recomputed on every change to the
                // tab collection.
                OnPropertyChanged(nameof(CanAnalyzeCommonContacts));
                AnalyzeCommonContactsCommand.NotifyCanExecuteChanged();
                AnalyzeCommonBaseStationsCommand.NotifyCanExecuteChanged();
            };

            Log.Debug("SubscriberQueryViewModel oluşturuldu - Global tarih filtresi yüklendi");
        }

        /// <summary>
        /// Abone list item seçim callback'ini bağlar - dropdown aç-kapar tekrar tıklamak gerekmez.
        /// </summary>
        private void AttachSubscriberItem(SubscriberListItem item)
        {
            // Assigning the callback replaces any earlier one, so attaching the same item twice
            // does not stack handlers.
            item.SelectionChanged = (sub, selected) =>
            {
                if (selected)
                {
                    // Prevents duplicates if the same item reports itself selected more than once.
                    if (!SelectedSubscribers.Contains(sub))
                        SelectedSubscribers.Add(sub);
                }
                else
                {
                    SelectedSubscribers.Remove(sub);
                }
                // Runs after both selection and deselection, so the button state follows the list.
                NotifySelectedSubscribersChanged();
            };
        }

        /// <summary>
        /// AllSubscribers değiştiğinde callback'leri yeni itemlara bağla
        /// </summary>
        private void OnAllSubscribersCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only added items are wired up; a Reset such as Clear carries no NewItems and is
            // skipped here.
            if (e.NewItems != null)
                foreach (SubscriberListItem item in e.NewItems)
                    AttachSubscriberItem(item);
        }

        /// <summary>
        /// Global tarih filtresi ayarlarını yükler (ayarlar menüsünden)
        /// </summary>
        private void LoadGlobalDateFilterSettings()
        {
            var settings = _settingsService.GetSettings();

            IsDateFilterEnabled = settings.IsGlobalDateFilterEnabled;
            StartDate = settings.GlobalStartDate;
            EndDate = settings.GlobalEndDate;
            // Missing times fall back to the whole day, 00:00 through 23:59.
            StartTimeText = settings.GlobalStartTime ?? "00:00";
            EndTimeText = settings.GlobalEndTime ?? "23:59";

            Log.Information(
                "SubscriberQueryViewModel - Global tarih ve saat filtresi yüklendi: Aktif={Active}, Tarih={Start} {StartTime} - {End} {EndTime}",
                IsDateFilterEnabled,
                StartDate?.ToString("dd.MM.yyyy") ?? "Yok",
                StartTimeText,
                EndDate?.ToString("dd.MM.yyyy") ?? "Yok",
                EndTimeText);
        }

        #endregion

        #region IRecipient<DateFilterChangedMessage> Implementation

        /// <summary>
        /// Tarih filtresi değiştiğinde çağrılır
        /// </summary>
        public void Receive(DateFilterChangedMessage message)
        {
            // Filtre parametrelerini güncelle (tab verileri yeniden yüklenmez)
            IsDateFilterEnabled = message.IsEnabled;
            // Unlike LoadGlobalDateFilterSettings, no 00:00/23:59 fallback is applied, so the
            // message's dates and time text are used exactly as sent.
            StartDate = message.StartDate;
            EndDate = message.EndDate;
            StartTimeText = message.StartTimeText;
            EndTimeText = message.EndTimeText;

            Log.Information(
                "SubscriberQueryViewModel - Tarih filtresi güncellendi: {Start} {StartTime} - {End} {EndTime}",
                StartDate?.ToString("dd.MM.yyyy") ?? "Yok",
                StartTimeText,
                EndDate?.ToString("dd.MM.yyyy") ?? "Yok",
                EndTimeText);
        }

        #endregion

        #region Initialize

        /// <summary>
        /// ViewModel başlatılırken çağrılır
        /// </summary>
        public async Task InitializeAsync()
        {
            // Awaited in order, so the project date bounds are set before the subscriber list is
            // loaded.
            await LoadProjectDateBoundsAsync();
            await LoadAllSubscribersAsync();
        }

        /// <summary>
        /// Projenin min/max tarihlerini yükle
        /// </summary>
        private async Task LoadProjectDateBoundsAsync()
        {
            try
            {
                // The helper receives CurrentProjectName as it stands at this moment, which may
                // still be null.
                var (minDate, maxDate) = await Helpers.ProjectDateHelper.GetProjectDateRangeAsync(_dbContext, CurrentProjectName);
                ProjectMinDate = minDate;
                ProjectMaxDate = maxDate;

                Log.Debug(
                    "SubscriberQueryViewModel - Proje tarih sınırları: Min={Min}, Max={Max}",
                    minDate, maxDate);
            }
            catch (Exception ex)
            {
                // On failure the error is only logged, ProjectMinDate and ProjectMaxDate keep
                // their previous values, and initialization goes on to the subscriber list.
                Log.Warning(ex, "SubscriberQueryViewModel - Proje tarih sınırları alınamadı");
            }
        }

        #endregion

        #region Timeline Commands

        /// <summary>
        /// Seçili aboneler için Zaman Çizelgesi sekmesi açar
        /// </summary>
        [RelayCommand]
        public async Task OpenTimelineTabAsync()
        {
            // Seçili aboneleri al
            var subscribers = SelectedSubscribers.ToList();
            // When nothing is checked, the single highlighted item is used instead; with neither,
            // no tab is opened.
            if (!subscribers.Any() && SelectedSubscriberItem != null)
            {
                subscribers.Add(SelectedSubscriberItem);
            }

            if (!subscribers.Any())
                return;

            var phoneNumbers = subscribers.Select(s => s.PhoneNumber).ToList();

            // PhoneNumber holds all numbers joined with ", ". A one-subscriber timeline tab
            // therefore carries the plain number, and OpenSubscriberTabAsync leaves timeline tabs
            // out of its already-open check so that the detail tab can still open.
            var tabItem = new SubscriberTabItem
            {
                Header = $"Zaman Çizelgesi ({subscribers.Count} Abone)",
                PhoneNumber = string.Join(", ", phoneNumbers),
                IsTimelineTab = true,
                AnalyzedSubscriberCount = subscribers.Count
            };

            // The tab is added and selected before any records load, so it appears at once and
            // shows its loading state while the query runs.
            OpenTabs.Add(tabItem);
            SelectedTab = tabItem;

            // Kayıtlar zaman çizelgesi servisinden kronolojik olarak yüklenir; global tarih
            // filtresi açıksa onun sınırlarıyla, değilse tüm tarihler (default = sınırsız).
            if (_timelineService == null) return;
            try
            {
                tabItem.IsLoading = true;
                // The start is the start date at midnight plus the parsed start time, or midnight
                // if the text does not parse. The end adds 59 seconds to the parsed end time so
                // the last minute counts: end date 10.03 with "23:59" gives 10.03 23:59:59. If the
                // end time does not parse, the end falls at midnight at the start of the end date.
                // When the filter is off or a date is missing, default(DateTime) is passed.
                var result = await _timelineService.GetTimelineRecordsAsync(CurrentProjectName ?? "",
                    IsDateFilterEnabled && StartDate.HasValue ? StartDate.Value.Date.Add(ParseTimeText(StartTimeText) ?? TimeSpan.Zero) : default,
                    IsDateFilterEnabled && EndDate.HasValue ? EndDate.Value.Date.Add(ParseTimeText(EndTimeText)?.Add(TimeSpan.FromSeconds(59)) ?? TimeSpan.Zero) : default,
                    0, null, phoneNumbers);
                tabItem.TimelineRecords = new ObservableCollection<Models.Analysis.TimelineRecord>(result.Records);
                // Set only after a call that succeeds; if the call throws, it keeps its previous
                // value.
                tabItem.NoResultsFound = result.Records.Count == 0;
            }
            catch (Exception ex)
            {
                // The error reaches the user only through StatusMessage; the timeline tab stays
                // open with no records.
                StatusMessage = $"Zaman çizelgesi yüklenirken hata oluştu: {ex.Message}";
                Log.Error(ex, "Zaman çizelgesi yükleme hatası");
            }
            finally
            {
                // Cleared whether loading succeeded or failed.
                tabItem.IsLoading = false;
            }
        }

        #endregion

        #region Subscriber Selection Commands

        /// <summary>
        /// Tüm aboneleri seç
        /// </summary>
        [RelayCommand]
        public void SelectAllSubscribers()
        {
            // Only sets IsSelected and does not touch SelectedSubscribers directly, unlike
            // ClearSubscriberSelection; that list changes here only through each item's
            // SelectionChanged callback.
            foreach (var subscriber in AllSubscribers)
            {
                subscriber.IsSelected = true;
            }
        }

        /// <summary>
        /// Abone seçimini temizle
        /// </summary>
        [RelayCommand]
        public void ClearSubscriberSelection()
        {
            foreach (var subscriber in AllSubscribers)
            {
                subscriber.IsSelected = false;
            }
            // Cleared explicitly, so the list is empty afterwards whatever the item callbacks did.
            SelectedSubscribers.Clear();
            NotifySelectedSubscribersChanged();
        }

        #endregion

        #region Commands

        /// <summary>
        /// Numara ile abone arama komutu - Yeni tab açar
        /// </summary>
        [RelayCommand]
        private async Task SearchSubscriberAsync()
        {
            // Blank or whitespace-only input stops here with a prompt and opens no tab.
            if (string.IsNullOrWhiteSpace(SearchPhoneNumber))
            {
                StatusMessage = "Lütfen bir numara girin";
                return;
            }

            // Yeni tab aç
            await OpenSubscriberTabAsync(SearchPhoneNumber);
        }

        /// <summary>
        /// Abone detaylarını açan komut (yeni tab)
        /// </summary>
        [RelayCommand]
        public async Task OpenSubscriberDetailAsync(string phoneNumber)
        {
            // Blank numbers are ignored without any status message, unlike SearchSubscriberAsync.
            if (string.IsNullOrWhiteSpace(phoneNumber))
                return;

            await OpenSubscriberTabAsync(phoneNumber);
        }

        /// <summary>
        /// Abone tab açar (mevcut)
        /// </summary>
        public async Task OpenSubscriberTabAsync(string phoneNumber)
        {
            try
            {
                // Zaten açık mı kontrol et
                var existingTab = OpenTabs.FirstOrDefault(t => t.PhoneNumber == phoneNumber && !t.IsTimelineTab);
                // An existing non-timeline tab for the number is selected instead of opening a
                // second one. The match is exact string equality, so the same number written in
                // another format opens a separate tab.
                if (existingTab != null)
                {
                    SelectedTab = existingTab;
                    StatusMessage = $"Abone zaten açık: {phoneNumber}";
                    return;
                }

                // The view-model flag is reset in finally; the tab's own IsLoading is set false
                // only after all loaders finish.
                IsLoading = true;
                StatusMessage = $"Abone yükleniyor: {phoneNumber}";
                Log.Information("Abone tab açılıyor: {PhoneNumber}", phoneNumber);

                // Hızlı tab oluştur (Subscriber null dönebileceği için header'da telefon göster)
                var tabItem = new SubscriberTabItem
                {
                    PhoneNumber = phoneNumber,
                    Header = phoneNumber,
                    IsLoading = true
                };

                // The tab is shown right away with the number as its header, before any lookups
                // run.
                OpenTabs.Add(tabItem);
                SelectedTab = tabItem;

                // Abone bilgilerini telefon numarasından yükle
                var subscriber = await LoadSubscriberDetailsAsync(phoneNumber);

                // Subscriber TABLOSUNDA VAR
                if (subscriber != null)
                {
                    tabItem.Subscriber = subscriber;
                    // Trim removes the stray space when Name is empty. Example: empty Name,
                    // Surname "S", number 555 gives " S (555)", which becomes "S (555)".
                    tabItem.Header = $"{subscriber.Name} {subscriber.Surname} ({phoneNumber})".Trim();
                    tabItem.SubscriberInfo.Add(subscriber);
                    StatusMessage = $"Bilgiler yükleniyor: {tabItem.Header}";
                }
                else
                {
                    // ❗ SUBSCRİBERS TABLOSUNDA YOK - ama GSM kayıtlarında olabilir!
                    // Header'ı telefon numarası yap (zaten PhoneNumber kullanılıyor)
                    tabItem.Header = phoneNumber ?? "";
                    StatusMessage = $"Abone kayıtlarında bulunamadı, GSM kayıtları kontrol ediliyor: {phoneNumber}";
                    Log.Warning("Subscribers tablosunda bulunamadı, diğer veriler yine de yükleniyor: {PhoneNumber}", phoneNumber);
                }

                // Rehber, baz istasyonu ve diğer verileri sırayla yükle - SUBSCRIBER DA OLSA, OLMASA DA
                // GSM kayıtlarında varsa verileri göster!
                await LoadTabContactsAsync(tabItem);
                // Awaited one after another on the same tab. LoadTabContactsAsync catches and logs
                // its own errors, so a failure there does not stop the later loaders.
                await LoadTabBaseStationsAsync(tabItem); // Baz istasyonu analizi
                await LoadTabImeiNumbersAsync(tabItem);
                await LoadTabSameNameSubscribersAsync(tabItem);

                // Reached only when no loader throws out of this method; it marks the tab as
                // finished before the final status is set.
                tabItem.IsLoading = false;
                StatusMessage = subscriber != null
                    ? $"Abone yüklendi: {tabItem.Header}"
                    : $"GSM kayıtları yüklendi: {phoneNumber}";

                Log.Information("Tab yüklendi: {PhoneNumber}, Abone kayıtlı: {IsSubscriber}", phoneNumber, subscriber != null);
            }
            catch (Exception ex)
            {
                // Any exception that escapes ends loading with an error status; the tab stays in
                // OpenTabs.
                Log.Error(ex, "Abone tab açılırken hata oluştu");
                StatusMessage = $"Hata: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Tab'ı kapat
        /// </summary>
        [RelayCommand]
        private void CloseTab(SubscriberTabItem tab)
        {
            // Null tabs, and tabs no longer in OpenTabs, are ignored.
            if (tab != null && OpenTabs.Contains(tab))
            {
                OpenTabs.Remove(tab);
                Log.Information("Tab kapatıldı: {PhoneNumber}", tab.PhoneNumber);

                if (SelectedTab == tab)
                {
                    // Closing the selected tab moves the selection to the first remaining tab, or
                    // to null when none remain.
                    SelectedTab = OpenTabs.FirstOrDefault();
                }
            }
        }

        #endregion

        #region Data Loading Methods

        /// <summary>
        /// Numaranın rehber kayıtlarını yükler (tab için)
        /// </summary>
        private async Task LoadTabContactsAsync(SubscriberTabItem tabItem)
        {
            try
            {
                // Global tarih filtresini al ✅ FİLTRE EKLENDİ
                DateTime? startDate = null;
                DateTime? endDate = null;
                TimeSpan? startTime = null;
                TimeSpan? endTime = null;

                // Dates are passed only when the filter is on and at least one date is set;
                // otherwise all four values stay null and the service receives no range.
                if (IsDateFilterEnabled)
                {
                    if (StartDate.HasValue || EndDate.HasValue)
                    {
                        startDate = StartDate;
                        endDate = EndDate;
                        // Times are parsed here and passed separately from the dates, unlike the
                        // timeline path, which merges each date and time into one DateTime.
                        startTime = ParseTimeText(StartTimeText);
                        endTime = ParseTimeText(EndTimeText);
                    }
                }

                List<ContactRelation> contacts;
                contacts = await _contactAnalysisService.GetContactsForNumberAsync(tabItem.PhoneNumber, null, CurrentProjectName,
                    startDate, endDate, startTime, endTime);

                // Captured once, so the whole loop and the log lines use the same value.
                var hideIncomplete = HideIncompleteRecords;
                Log.Debug("LoadTabContactsAsync başladı - HideIncompleteRecords: {Hide}, Toplam contact: {Total}", hideIncomplete, contacts.Count);

                int addedCount = 0;
                int skippedCount = 0;

                var contactsToAdd = new List<ContactDisplayItem>();

                foreach (var contact in contacts)
                {
                    // ✅ ISIM VE TELEFON NUMARASI NULL/BOŞ KONTROLÜ
                    var name = string.IsNullOrEmpty(contact.TargetFullName) ? "Kayıt Bulunamadı" : contact.TargetFullName;
                    // Both placeholders are themselves caught by IsIncompleteRecord ("Bulunamadı"
                    // in the name, "N/A" as the phone). A contact missing its name or number is
                    // therefore hidden whenever HideIncompleteRecords is on.
                    var phone = contact.TargetPhoneNumber ?? "N/A";
                    
                    // Kısmen kayıtlı kayitlari kontrol et
                    var isIncomplete = IsIncompleteRecord(name, phone);
                    
                    // EĞER HIDE AKTİF + KAYIT KISMEN/TAMAMEN KAYITSIZ İSE ATLA
                    if (hideIncomplete && isIncomplete)
                    {
                        skippedCount++;
                        continue;
                    }

                    // Falls back to calls plus SMS when no total is set. Example:
                    // TotalInteractions 0, TotalCallCount 3 and SmsCount 2 give 5.
                    var interactionCount = contact.TotalInteractions > 0 ? contact.TotalInteractions : contact.TotalCallCount + contact.SmsCount;

                    var item = new ContactDisplayItem
                    {
                        Name = name,
                        PhoneNumber = phone,
                        ContactCount = interactionCount
                    };

                    contactsToAdd.Add(item);
                    addedCount++;
                }

                // The list is built first and swapped in on the dispatcher thread, because WPF
                // requires a bound ObservableCollection to be changed on the UI thread.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Cleared first, so reloading a tab replaces its contacts instead of appending
                    // to them.
                    tabItem.Contacts.Clear();
                    foreach (var item in contactsToAdd)
                    {
                        tabItem.Contacts.Add(item);
                    }
                });

                Log.Information("Tab rehber yüklendi - Filtre: {HideIncomplete}, Eklenen: {Added}, Atlanan: {Skipped}, Toplam kayıt: {Total}",
                    hideIncomplete, addedCount, skippedCount, tabItem.Contacts.Count);
            }
            catch (Exception ex)
            {
                // Errors are only logged; the tab keeps its earlier contact list and the caller
                // goes on to the next loader.
                Log.Error(ex, "Tab rehber yüklenirken hata oluştu");
            }
        }

        /// <summary>
        /// Kişi kaydının tamamen/kısmen kayıtsız (unutulmuş) olup olmadığını kontrol eder
        /// Aranan/Aranan numaları 444'le başlayan veya özel kodları içeriyorsa "kısmen kayıtlı"
        /// </summary>
        private bool IsIncompleteContact(string phoneNumber, string fullName)
        {
            if (string.IsNullOrWhiteSpace(phoneNumber))
                return true;

            // Sadece rakamları al
            var digits = new string(phoneNumber.Where(char.IsDigit).ToArray());

            // Özel numara kontrolü - bunlar GSM numarası değil (ServiceCodes)
            // 444xxx, 850xxx, 900xxx gibi numaralar kayıtsız sayılır
            if (digits.StartsWith("444") || digits.StartsWith("850") || digits.StartsWith("900") || digits.StartsWith("800"))
                return true;

            // Çok kısa numaralar (5 haneden kısa)
            if (digits.Length < 5)
                return true;

            // FullName kontrolu - kayitsiz bir gorunuyorsa
            if (!string.IsNullOrWhiteSpace(fullName))
            {
                var nameLower = fullName.ToLower().Trim();
                if (nameLower.Contains("kayıt bulunamadı") || 
                    nameLower.Contains("kayit bulunamadi") || 
                    nameLower.Contains("bilinmeyen") ||
                    nameLower.Contains("yok") ||
                    nameLower == "null" ||
                    nameLower == "-")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Verilen isim ve telefon numaralarına göre kayıt bilgisini kontrol eder
        /// Kayıt bulunamadı, bilinmeyen, yok, null veya geçersiz telefon numaralarını kayıtsız olarak işaretler
        /// Telefon formatı: rakam sayısı 10'dan az ise geçersiz
        /// </summary>
        private bool IsIncompleteRecord(string name, string phoneNumber)
        {
            // İsim kontrolü - "Kayıt Bulunamadı", "Bilinmeyen", "Bulunamadı", "YOK", null
            if (string.IsNullOrWhiteSpace(name))
                return true;

            // The checks are ordinal and ignore case. "Bulunamadı" as a substring also covers
            // "Kayıt Bulunamadı", while YOK, N/A and - must match the whole name.
            if (name.Contains("Kayıt Bulunamadı", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Bulunamadı", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("YOK", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("N/A", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("-", StringComparison.OrdinalIgnoreCase))
                return true;

            // Telefon numarası kontrolü - null, YOK, N/A, -
            if (string.IsNullOrWhiteSpace(phoneNumber))
                return true;

            // Phone placeholders must match the whole value, not a substring.
            if (phoneNumber.Equals("N/A", StringComparison.OrdinalIgnoreCase) ||
                phoneNumber.Equals("YOK", StringComparison.OrdinalIgnoreCase) ||
                phoneNumber.Equals("-", StringComparison.OrdinalIgnoreCase))
                return true;

            // Sadece rakamları al - en az 10 rakam olmalı
            var digits = new string(phoneNumber.Where(char.IsDigit).ToArray());

            // 10 rakamdan az ise kayitsiz
            if (digits.Length < 10)
                return true;

            // Özel numara kontrolü - bunlar GSM numarası değil (ServiceCodes)
            var phoneUpper = phoneNumber.ToUpperInvariant();
            // Reached only with ten or more digits, so these word checks flag strings that mix
            // digits with a carrier or service name. Example: "+90 5xx xxx xx xx" with twelve
            // digits passes the length check above, while a seven-digit value has already been
            // marked incomplete.
            if (phoneUpper == "BIP" ||
                phoneUpper.Contains("ENPARA") ||
                phoneUpper.Contains("TURKCELL") ||
                phoneUpper.Contains("VODAFONE") ||
                phoneUpper.Contains("TELEKOM") ||
                phoneUpper.Contains("AVEA"))
                return true;

            // A name without placeholder text, plus a phone with at least ten digits and none of
            // the listed words, counts as a complete record.
            return false;
        }

        #endregion
    }
}
