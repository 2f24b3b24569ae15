/*
 * Runs the common-contacts analysis and builds result tabs for it. It also has date helpers and
 * the full-detail Excel export for the subscriber query view model. AnalyzeCommonContactsAsync
 * fetches each chosen subscriber's contacts through the contact analysis service and keys them by
 * normalized phone number. It keeps only the numbers reached by two or more subscribers and passes
 * the ranked list to OpenCommonContactsTab, which replaces any earlier common-contacts tab.
 * OpenCommonBaseStationsTab builds the matching tab from a base-station list it is given. The
 * methods report through the shared IsLoading, progress and StatusMessage properties, and their
 * finally blocks reset most of them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using GartaTro.UI.Helpers;
using GartaTro.UI.Messages;
using GartaTro.UI.Models;
using GartaTro.UI.Services;
using GartaTro.UI.Services.Export;
using GartaTro.UI.Services.Graph;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System.Diagnostics;
using System.IO;

namespace GartaTro.UI.ViewModels;

public partial class SubscriberQueryViewModel : ObservableObject, IRecipient<DateFilterChangedMessage>
{
    /// <summary>
    /// Tab için aynı isimde abonelerini yükle
    /// </summary>
    private async Task LoadTabSameNameSubscribersAsync(SubscriberTabItem tabItem)
    {
        try
        {
            // Without a subscriber or identity number the method returns before the Clear below,
            // so whatever list the tab already held stays unchanged.
            if (tabItem.Subscriber == null || string.IsNullOrWhiteSpace(tabItem.Subscriber.IdentityNo))
            {
                return;
            }

            // Only the search value is trimmed; the Where clause compares it with the stored
            // IdentityNo exactly as written.
            var targetIdentityNo = tabItem.Subscriber.IdentityNo.Trim();

            // Aynı numaraların etrafına (+90, 0, vb) bakmaksızın aynı aboneyi bulmamamız için varyasyonları çıkarıyoruz
            var targetVariations = Services.ContactAnalysis.SubscriberLookupService.GetPhoneNumberVariations(tabItem.Subscriber.PhoneNumber);

            // The query is only composed here; it runs against the database at the ToListAsync
            // call further down, after the optional project filter is added.
            var query = _dbContext.Subscribers
                .Where(s => s.IdentityNo == targetIdentityNo);

            // Eğer belirli bir proje açıksa, sadece o projedeki abonelerle kıyaslama yapsın (isteğe bağlı, ama mantıklı)
            if (!string.IsNullOrEmpty(CurrentProjectName))
            {
                // Project ids are loaded into a list first so the later Contains can be translated
                // into an IN condition on ProjectId.
                var projectIds = await _dbContext.Projects
                    .Where(p => p.ProjectName == CurrentProjectName)
                    .Select(p => p.Id)
                    .ToListAsync();
                // Subscribers with no project are dropped once a project filter applies; if the
                // project name matches no row, no subscriber is found.
                query = query.Where(s => s.ProjectId != null && projectIds.Contains(s.ProjectId.Value));
            }

            // If anything up to this point throws, the catch block runs before the Clear, and the
            // tab keeps its previous entries.
            var sameNameSubs = await query.ToListAsync();

            // The list is rebuilt from scratch on each call, so repeated loads for the same tab do
            // not accumulate duplicates.
            tabItem.SameNameSubscribers.Clear();
            // Duplicates are tracked by normalized number, while the own-line check below compares
            // raw stored numbers against the variations list. Two rows whose numbers normalize to
            // the same string yield only the first row's entry.
            var uniquePhones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var sub in sameNameSubs)
            {
                // Kendi hattı değilse ve daha önce eklenmemişse
                if (!targetVariations.Contains(sub.PhoneNumber))
                {
                    // The entry keeps the raw stored PhoneNumber for display; the normalized form
                    // is used only as the duplicate key.
                    var normalized = Services.ContactAnalysis.SubscriberLookupService.NormalizePhoneNumber(sub.PhoneNumber);
                    if (uniquePhones.Add(normalized))
                    {
                        // A missing FileName is shown as "N/A" rather than left empty.
                        tabItem.SameNameSubscribers.Add(new SameNameSubscriber
                        {
                            PhoneNumber = sub.PhoneNumber,
                            FileName = sub.FileName ?? "N/A"
                        });
                    }
                }
            }

            Log.Debug("Tab aynı isimde aboneler yüklendi: {Count} abone", tabItem.SameNameSubscribers.Count);
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so callers such as the export command carry
            // on with whatever list the tab holds.
            Log.Error(ex, "Tab aynı isimde aboneler yüklenirken hata oluştu");
            // Hata olsa bile devam et
        }
    }

    // ===== ORTAK REHBER ANALİZİ =====

    [RelayCommand(CanExecute = nameof(CanAnalyzeCommonContacts))]
    private async Task AnalyzeCommonContactsAsync()
    {
        // Takes a snapshot of the selection so later changes to SelectedSubscribers do not affect
        // this run.
        var subsToAnalyze = SelectedSubscribers.ToList();
        
        // Eğer kullanıcı sol taraftan seçim yapmadıysa ama sağda (Ctrl ile seçilen) aboneler açıksa
        // bunları kullanarak analiz yapmayı dene
        if (subsToAnalyze.Count < 2)
        {
            // Only ordinary subscriber tabs count; the common-contacts, common-base-station and
            // name-search tabs carry no single subscriber number.
            var commonTabs = OpenTabs.Where(t => 
                !t.IsCommonContactsTab && 
                !t.IsCommonBaseStationsTab && 
                !t.IsNameSearchTab).ToList();
                
            if (commonTabs.Count >= 2)
            {
                // These items are built from tab data, not loaded from the database; FullName is
                // the tab header with the 👤 marker removed. Only PhoneNumber is used for the
                // contact lookup below.
                subsToAnalyze = commonTabs.Select(t => new SubscriberListItem
                {
                    PhoneNumber = t.PhoneNumber,
                    FullName = t.Header.Replace("👤", "").Trim(),
                    HasContacts = true
                }).ToList();
            }
        }
        
        // This check covers both paths: too few selected subscribers and too few eligible open
        // tabs.
        if (subsToAnalyze.Count < 2)
        {
            StatusMessage = "En az 2 abone seçmelisiniz";
            DialogHelper.ShowWarning("Ortak rehber analizi için en az 2 abone seçmelisiniz (sol listeden işaretleyin veya sekmelerini açın).", "Yetersiz Seçim");
            return;
        }

        try
        {
            // The progress properties are set before the first await so the overlay appears before
            // any contact data is fetched.
            IsLoading = true;
            ProgressStageText = "Ortak Rehber Analizi";
            ProgressPercentage = 0;
            IsProgressIndeterminate = false;
            ProgressDetailText = $"{subsToAnalyze.Count} abonenin iletişim ve rehber kayıtları taranıyor...";
            StatusMessage = $"{subsToAnalyze.Count} abone için ortak rehber analizi yapılıyor...";

            // Yielding lets the UI dispatcher render the progress overlay before the scanning loop
            // starts.
            await Task.Yield();

            DateTime? startDate = null;
            DateTime? endDate = null;
            TimeSpan? startTime = null;
            TimeSpan? endTime = null;

            // Date and time bounds are passed on only when the filter is switched on and at least
            // one date is set. Time texts alone, with both dates empty, leave all four bounds
            // null.
            if (IsDateFilterEnabled && (StartDate.HasValue || EndDate.HasValue))
            {
                startDate = StartDate;
                endDate = EndDate;
                startTime = ParseTimeText(StartTimeText);
                endTime = ParseTimeText(EndTimeText);
            }

            // Her abone için iletişim haritalarını çıkar
            // Map: Abone numarası -> Normalize numara -> (TargetPhone, TargetName, Count)
            var subContactMaps = new Dictionary<string, Dictionary<string, (string TargetPhone, string TargetName, int Count)>>();

            for (int i = 0; i < subsToAnalyze.Count; i++)
            {
                var subscriber = subsToAnalyze[i];
                // Scanning fills the bar up to 80 percent. With 4 subscribers, i = 0, 1, 2, 3
                // gives 0, 20, 40, 60, and the Math.Max floor raises the first value to 5.
                int progress = (int)((double)i / subsToAnalyze.Count * 80);
                ProgressPercentage = Math.Max(5, progress);
                ProgressDetailText = $"Abone {i + 1}/{subsToAnalyze.Count}: {subscriber.FullName} ({subscriber.PhoneNumber}) rehberi taranıyor...";
                StatusMessage = $"Abone rehberleri taranıyor... ({i + 1}/{subsToAnalyze.Count})";
                await Task.Yield();

                // Each subscriber is queried in turn with the same project and date/time bounds;
                // the second argument is always null here.
                var contacts = await _contactAnalysisService.GetContactsForNumberAsync(
                    subscriber.PhoneNumber, 
                    null, 
                    CurrentProjectName,
                    startDate, 
                    endDate, 
                    startTime, 
                    endTime);

                // Per-subscriber map from normalized number to display phone, name and summed
                // interaction count. It is case-insensitive like the other maps keyed by
                // normalized numbers.
                var contactMap = new Dictionary<string, (string TargetPhone, string TargetName, int Count)>(StringComparer.OrdinalIgnoreCase);

                foreach (var c in contacts)
                {
                    // Contacts with no target number cannot be matched across subscribers, so they
                    // are skipped, as are numbers that normalize to an empty string.
                    if (string.IsNullOrWhiteSpace(c.TargetPhoneNumber)) continue;

                    // Numarayı normalize et (+90, 0 temizliği vb.)
                    var normalized = Services.ContactAnalysis.SubscriberLookupService.NormalizePhoneNumber(c.TargetPhoneNumber);
                    if (string.IsNullOrEmpty(normalized)) continue;

                    // TotalInteractions is preferred; when it is zero the count falls back to
                    // calls plus SMS. For example, 0 interactions, 3 calls and 2 SMS gives 5.
                    var totalCount = c.TotalInteractions > 0 ? c.TotalInteractions : c.TotalCallCount + c.SmsCount;
                    // "Kayıt Bulunamadı" is the placeholder name; the merge steps below treat it
                    // as lower priority than any real name.
                    var targetName = string.IsNullOrWhiteSpace(c.TargetFullName) ? "Kayıt Bulunamadı" : c.TargetFullName.Trim();

                    // The first row for a normalized number fixes the raw phone shown to the user.
                    if (!contactMap.ContainsKey(normalized))
                    {
                        contactMap[normalized] = (c.TargetPhoneNumber, targetName, totalCount);
                    }
                    else
                    {
                        // Later rows for the same number add to the count and replace the name
                        // only if the stored one is still the placeholder. Rows counted 3 and 4
                        // merge into one entry of 7.
                        var existing = contactMap[normalized];
                        var bestName = existing.TargetName != "Kayıt Bulunamadı" ? existing.TargetName : targetName;
                        contactMap[normalized] = (existing.TargetPhone, bestName, existing.Count + totalCount);
                    }
                }

                // Maps are keyed by the subscriber's raw PhoneNumber, the same key used by the
                // lookup below and in CallCountsBySubscriber.
                subContactMaps[subscriber.PhoneNumber] = contactMap;
            }

            ProgressPercentage = 85;
            ProgressDetailText = "Ortak irtibatlar kesiştiriliyor...";
            StatusMessage = "Ortak irtibatlar kesiştiriliyor...";
            await Task.Yield();

            // Kesişen (ortak) irtibatları bul
            // Anahtar: Normalize num.
            var allCommonGroups = new Dictionary<string, List<(SubscriberListItem Sub, int Count)>>(StringComparer.OrdinalIgnoreCase);
            // Holds one display phone and name per normalized number, filled in subscriber order.
            var metadataMap = new Dictionary<string, (string TargetPhone, string TargetName)>(StringComparer.OrdinalIgnoreCase);

            foreach (var sub in subsToAnalyze)
            {
                if (subContactMaps.TryGetValue(sub.PhoneNumber, out var cMap))
                {
                    foreach (var kvp in cMap)
                    {
                        var normalizedNum = kvp.Key;
                        var (targetPhone, targetName, callCount) = kvp.Value;

                        if (!allCommonGroups.TryGetValue(normalizedNum, out var group))
                        {
                            group = new List<(SubscriberListItem, int)>();
                            allCommonGroups[normalizedNum] = group;
                        }

                        // A subscriber adds one pair per normalized key of its own map, so the
                        // group length is the number of subscribers that reached the number.
                        group.Add((sub, callCount));

                        // Metadatayı sadece bilgi taşıyorsa kaydet (Öncelikli olarak Kayıt Bulunamadı olmayanı al)
                        if (!metadataMap.TryGetValue(normalizedNum, out var meta) || (meta.TargetName == "Kayıt Bulunamadı" && targetName != "Kayıt Bulunamadı"))
                        {
                            metadataMap[normalizedNum] = (targetPhone, targetName);
                        }
                    }
                }
            }

            var commonItems = new List<CommonContactItem>();

            foreach (var kvp in allCommonGroups)
            {
                var num = kvp.Key;
                var matchingSubs = kvp.Value;

                // En az 2 abone tarafından görüşülmüşse ortak sayılır
                if (matchingSubs.Count >= 2)
                {
                    // Every key in allCommonGroups was written to metadataMap in the same loop, so
                    // this indexer finds an entry.
                    var meta = metadataMap[num];
                    var totalCalls = matchingSubs.Sum(x => x.Count);

                    // Per-subscriber counts keyed by subscriber phone; OpenCommonContactsTab and
                    // ShowCommonContactsResult look them up with each subscriber's PhoneNumber.
                    var callCountsPerSub = matchingSubs.ToDictionary(x => x.Sub.PhoneNumber, x => x.Count);

                    commonItems.Add(new CommonContactItem
                    {
                        PhoneNumber = meta.TargetPhone,
                        FullName = meta.TargetName,
                        TotalCalls = totalCalls,
                        MatchingSubscriberCount = matchingSubs.Count,
                        CallCountsBySubscriber = callCountsPerSub
                    });
                }
            }

            // Sıralama: Önce kişi sayısına öre, sonra toplam çağrıya göre
            commonItems = commonItems
                .OrderByDescending(c => c.MatchingSubscriberCount)
                .ThenByDescending(c => c.TotalCalls)
                .ToList();

            Log.Information("Ortak rehber analizi tamamlandı: {Count} ortak kişi bulundu (Analiz edilen: {SubCount} abone)",
                commonItems.Count, subsToAnalyze.Count);

            ProgressPercentage = 95;
            ProgressDetailText = $"{commonItems.Count} ortak irtibat bulundu. Sekme hazırlanıyor...";
            StatusMessage = "Sonuçlar listeleniyor...";
            await Task.Yield();

            // The ranked list and the subscribers actually analyzed are passed on, so the tab
            // describes this run even when tabs rather than the selection were used.
            OpenCommonContactsTab(commonItems, subsToAnalyze);
            
            ProgressPercentage = 100;
            StatusMessage = $"✅ Ortak rehber analizi tamamlandı: {commonItems.Count} ortak kişi bulundu";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Ortak rehber analizi sırasında hata oluştu");
            // The raw exception message is shown both in the status bar and in an error dialog.
            StatusMessage = $"Hata: {ex.Message}";
            DialogHelper.ShowError($"Ortak rehber analizi sırasında hata oluştu:\n\n{ex.Message}", "Hata");
        }
        finally
        {
            // Runs on success, error and the early paths inside the try, so the overlay never
            // stays visible after the command ends.
            IsLoading = false;
            ProgressStageText = string.Empty;
            ProgressDetailText = string.Empty;
            IsProgressIndeterminate = false;
            ProgressPercentage = 0;
        }
    }

    /// <summary>
    /// Ortak rehber analiz sonuçlarını tab olarak açar
    /// </summary>
    private void OpenCommonContactsTab(List<CommonContactItem> commonContacts, List<SubscriberListItem> analyzedSubscribers)
    {
        try
        {
            // Tab adı için analiz edilen abone isimlerini birleştir (örn: "Ahmet, Mehmet")
            var subscriberNames = string.Join(", ", analyzedSubscribers.Select(s => s.FullName));
            // The header shows only the subscriber count; the joined names go to
            // AnalyzedSubscriberNames.
            var tabHeader = $"🔗 Ortak Rehber ({analyzedSubscribers.Count} Abone)";

            // The "COMMON_CONTACTS" phone value and the IsCommonContactsTab flag mark this as a
            // result tab. AnalyzeCommonContactsAsync, the export command and the replace step
            // below recognise it by the flag.
            var tabItem = new SubscriberTabItem
            {
                PhoneNumber = "COMMON_CONTACTS",
                Header = tabHeader,
                IsLoading = false,
                IsCommonContactsTab = true,
                AnalyzedSubscriberCount = analyzedSubscribers.Count,
                AnalyzedSubscriberNames = subscriberNames
            };

            // Filtre ayarını döngüden önce sakla
            var hideIncomplete = HideIncompleteRecords;
            // The added and skipped counters are used only in the log line at the end.
            var addedCount = 0;
            var skippedCount = 0;

            // Ortak irtibatları ekle
            foreach (var contact in commonContacts)
            {
                // Eğer "Boş Kutu Gizle" aktifse, detayları eksik olanları atla
                if (hideIncomplete && IsIncompleteRecord(contact.FullName, contact.PhoneNumber))
                {
                    // Records hidden by the filter are counted but not added, so the tab can show
                    // fewer rows than the analysis found.
                    skippedCount++;
                    continue;
                }

                var callDetails = new List<string>();
                
                // Looping over the analyzed subscribers keeps the detail text in their order, for
                // example "A: 3 | B: 5", and leaves out subscribers that did not reach this
                // contact.
                foreach (var sub in analyzedSubscribers)
                {
                    if (contact.CallCountsBySubscriber.TryGetValue(sub.PhoneNumber, out var callCount))
                    {
                        callDetails.Add($"{sub.FullName}: {callCount}");
                    }
                }

                tabItem.CommonContacts.Add(new CommonContactDisplayItem
                {
                    PhoneNumber = contact.PhoneNumber,
                    FullName = contact.FullName,
                    TotalCalls = contact.TotalCalls,
                    MatchingSubscriberCount = contact.MatchingSubscriberCount,
                    CallDetails = string.Join(" | ", callDetails)
                });
                addedCount++;
            }

            // NoResultsFound is also true when every result was hidden by the incomplete-record
            // filter.
            tabItem.NoResultsFound = tabItem.CommonContacts.Count == 0;

            // ❌ ESKİ Tabı kaldır (eğer varsa)
            var existingTab = OpenTabs.FirstOrDefault(t => t.IsCommonContactsTab);
            // Only the first existing common-contacts tab is removed before the new one is added,
            // so each run replaces the previous result.
            if (existingTab != null)
            {
                OpenTabs.Remove(existingTab);
            }

            // ✅ YENİ Tabı aç
            OpenTabs.Add(tabItem);
            // Selecting the new tab brings the results into view right away.
            SelectedTab = tabItem;

            Log.Information("Ortak rehber analiz tab'ı açıldı - Filtre: {HideIncomplete}, Eklenen: {Added}, Atlanan: {Skipped}, Toplam: {Total}",
                hideIncomplete, addedCount, skippedCount, tabItem.CommonContacts.Count);
        }
        catch (Exception ex)
        {
            // Errors here are logged only; no dialog is shown, and the analysis command still
            // reports success.
            Log.Error(ex, "Ortak rehber tab açılırken hata oluştu");
        }
    }

    /// <summary>
    /// Ortak baz analiz sonuçlarını tab olarak açar
    /// </summary>
    private void OpenCommonBaseStationsTab(List<CommonBaseStationItem> commonBaseStations, List<SubscriberListItem>? analyzedSubscribers = null)
    {
        try
        {
            // When no subscriber list is passed, the current selection is used for names, the
            // header count and the per-subscriber details.
            var subscribersList = analyzedSubscribers ?? SelectedSubscribers.ToList();
            var subscriberNames = string.Join(", ", subscribersList.Select(s => s.FullName));
            var tabHeader = $"📡 Ortak Baz ({subscribersList.Count} Abone)";

            var tabItem = new SubscriberTabItem
            {
                PhoneNumber = "COMMON_BASE_STATIONS",
                Header = tabHeader,
                IsLoading = false,
                IsCommonBaseStationsTab = true,
                AnalyzedSubscriberCount = subscribersList.Count,
                AnalyzedSubscriberNames = subscriberNames
            };

            foreach (var baseItem in commonBaseStations)
            {
                var usageDetails = new List<string>();
                foreach (var sub in subscribersList)
                {
                    // Usage counts are looked up by each subscriber's PhoneNumber; subscribers
                    // with no entry are left out of the detail text.
                    if (baseItem.UsageCountsBySubscriber.TryGetValue(sub.PhoneNumber, out var usage))
                    {
                        usageDetails.Add($"{sub.FullName}: {usage}");
                    }
                }

                // No incomplete-record filter applies here; every base-station item becomes a row.
                tabItem.CommonBaseStations.Add(new CommonBaseStationDisplayItem
                {
                    BaseNo = baseItem.BaseNo,
                    BaseNumber = baseItem.BaseNumber,
                    BaseCity = baseItem.BaseCity,
                    BaseDistrict = baseItem.BaseDistrict,
                    BaseAddress = baseItem.BaseAddress,
                    MatchingSubscriberCount = baseItem.MatchingSubscriberCount > 0 ? baseItem.MatchingSubscriberCount : baseItem.UsageCountsBySubscriber.Count,
                    TotalUsageCount = baseItem.TotalUsageCount,
                    UsageDetails = string.Join(" | ", usageDetails)
                });
            }

            tabItem.NoResultsFound = tabItem.CommonBaseStations.Count == 0;

            // As with common contacts, the first existing base-station result tab is replaced so
            // only one is open at a time.
            var existingTab = OpenTabs.FirstOrDefault(t => t.IsCommonBaseStationsTab);
            if (existingTab != null)
            {
                OpenTabs.Remove(existingTab);
            }

            OpenTabs.Add(tabItem);
            SelectedTab = tabItem;

            Log.Information("Ortak baz analiz tab'ı açıldı - Toplam: {Total} baz", tabItem.CommonBaseStations.Count);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Ortak baz tab açılırken hata oluştu");
        }
    }

    /// <summary>
    /// Ortak rehber analiz sonuçlarını gösterir
    /// </summary>
    [Obsolete("OpenCommonContactsTab kullanılıyor")]
    private void ShowCommonContactsResult(List<CommonContactItem> commonContacts)
    {
        var result = $"📊 Ortak Rehber Analizi Sonuçları\n\n";
        // The count shown is taken from the current SelectedSubscribers, not from the list the
        // results were computed for.
        result += $"Seçili Abone Sayısı: {SelectedSubscribers.Count}\n";
        result += $"Ortak Kişi Sayısı: {commonContacts.Count}\n\n";

        if (commonContacts.Any())
        {
            result += "─────────────────────────────────\n\n";
            result += "En Çok Görüşülen Ortak Kişiler:\n\n";

            // Only the first 20 contacts are written out in full; the rest are summed up in one
            // line.
            foreach (var contact in commonContacts.Take(20))
            {
                result += $"📞 {contact.FullName}\n";
                result += $"   Numara: {contact.PhoneNumber}\n";
                result += $"   Toplam Görüşme: {contact.TotalCalls}\n";
                
                // Hangi abonelerle görüştüğünü göster
                foreach (var subscriber in SelectedSubscribers)
                {
                    if (contact.CallCountsBySubscriber.TryGetValue(subscriber.PhoneNumber, out var count))
                    {
                        result += $"     • {subscriber.FullName}: {count} görüşme\n";
                    }
                }
                result += "\n";
            }

            if (commonContacts.Count > 20)
            {
                // For example, 27 contacts print 20 entries followed by "... ve 7 kişi daha".
                result += $"... ve {commonContacts.Count - 20} kişi daha\n";
            }
        }
        else
        {
            result += "⚠️ Seçilen abonelerin ortak rehberi bulunmamaktadır.";
        }

        // The whole report is shown in a single blocking message box.
        System.Windows.MessageBox.Show(result, "Ortak Rehber Analizi", 
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    // ==================== HELPER METODLARI ====================

    private DateTime? TryParseDate(string? dateStr)
    {
        // Null or empty input returns null, which IsInDateRange treats as out of range.
        if (string.IsNullOrEmpty(dateStr)) return null;

        // The day-first formats are tried before the ISO-style ones, longest first, so a value
        // with seconds is not cut short by a shorter pattern.
        var formats = new[]
        {
            "dd.MM.yyyy HH:mm:ss",
            "dd.MM.yyyy HH:mm",
            "dd.MM.yyyy",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm",
            "yyyy-MM-dd"
        };

        foreach (var format in formats)
        {
            // Passing null as the provider makes TryParseExact use the current culture's
            // formatting rules.
            if (DateTime.TryParseExact(dateStr, format, null, System.Globalization.DateTimeStyles.None, out var result))
            {
                return result;
            }
        }

        // The last attempt is a culture-dependent free-form parse for values that match none of
        // the listed formats.
        if (DateTime.TryParse(dateStr, out var parsed))
            return parsed;

        return null;
    }

    private bool IsInDateRange(string? callDate, DateTime? startDate, DateTime? endDate, TimeSpan? startTime, TimeSpan? endTime)
    {
        var date = TryParseDate(callDate);
        // A record whose date cannot be parsed is excluded, not passed through.
        if (date == null) return false;

        // Only the date part is compared, so both bounds are inclusive for the whole day
        // regardless of time.
        if (startDate.HasValue && date.Value.Date < startDate.Value.Date) return false;
        if (endDate.HasValue && date.Value.Date > endDate.Value.Date) return false;
        // Time bounds apply to the time of day on every date, not only to the first and last days;
        // 22:00–06:00 spans midnight.
        return DateHelper.IsTimeInRange(date.Value.TimeOfDay, startTime, endTime);
    }

    private TimeSpan? ParseTimeText(string? timeText)
    {
        if (string.IsNullOrEmpty(timeText)) return null;

        // Only "hours:minutes" text is accepted. "08:30" gives 8 h 30 min, while "08:30:00" has
        // three parts and yields null, meaning no time bound.
        var parts = timeText.Split(':');
        if (parts.Length == 2 && int.TryParse(parts[0], out var hours) && int.TryParse(parts[1], out var minutes))
        {
            return new TimeSpan(hours, minutes, 0);
        }

        return null;
    }

    [RelayCommand]
    public async Task ExportSubscriberDetailAllTablesAsync(SubscriberTabItem? tabItem = null)
    {
        // The command parameter wins; without one the currently selected tab is exported.
        var targetTab = tabItem ?? SelectedTab;

        if (targetTab == null)
        {
            DialogHelper.ShowWarning(
                "Lütfen dışa aktarılacak abonenin sekmesini seçin.",
                "Sekme Seçilmedi");
            return;
        }

        // The two common-analysis tabs have their own exporters and return here without the save
        // dialog below.
        if (targetTab.IsCommonContactsTab)
        {
            await ExportCommonContactsToExcelAsync(targetTab);
            return;
        }

        if (targetTab.IsCommonBaseStationsTab)
        {
            await ExportCommonBaseStationsToExcelAsync(targetTab);
            return;
        }

        // Name-search tabs have no single subscriber, so the full-detail export is refused with a
        // warning.
        if (targetTab.IsNameSearchTab)
        {
            DialogHelper.ShowWarning(
                "İsim arama sekmesi için tüm tablolar aktarımı geçerli değildir.",
                "Bilgi");
            return;
        }

        var phone = targetTab.PhoneNumber;
        // Without loaded subscriber data the name part falls back to "Abone".
        var tabName = targetTab.Subscriber != null ? $"{targetTab.Subscriber.Name}_{targetTab.Subscriber.Surname}".Trim() : "Abone";
        // Splitting on invalid file-name characters and rejoining with underscores cleans the
        // name; for example "Ali/Veli_Kaya" becomes "Ali_Veli_Kaya".
        var safeTabName = string.Join("_", tabName.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        // The timestamp down to the second gives each export its own default file name.
        var defaultFileName = $"Abone_{phone}_{safeTabName}_TumTablolar_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";

        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel Dosyası (*.xlsx)|*.xlsx",
            FileName = defaultFileName,
            Title = "Abone Tüm Tablolarını Excel'e Aktar"
        };

        // ShowDialog returns a nullable bool; cancelling or closing the dialog ends the command
        // before any loading state is set.
        if (saveDialog.ShowDialog() != true)
            return;

        var filePath = saveDialog.FileName;

        try
        {
            IsLoading = true;
            ProgressStageText = "Excel Dışa Aktarılıyor";
            ProgressDetailText = $"{phone} abonesinin tüm tabloları hazırlanıyor...";
            // The export has no measurable steps, so the bar runs in indeterminate mode.
            IsProgressIndeterminate = true;

            // Eğer ham abone denetim sekmesinde eksik verileri varsa (peşinen taranmadıysa) verileri anında al
            if (targetTab.Subscriber == null && !string.IsNullOrWhiteSpace(phone))
            {
                // Tabs opened without their data have a null Subscriber, so details and all four
                // tables are loaded in sequence before writing. The table loaders run even when no
                // subscriber details are found.
                var subscriberData = await LoadSubscriberDetailsAsync(phone);
                if (subscriberData != null)
                {
                    targetTab.Subscriber = subscriberData;
                    targetTab.SubscriberInfo.Clear();
                    targetTab.SubscriberInfo.Add(subscriberData);
                }
                await LoadTabContactsAsync(targetTab);
                await LoadTabBaseStationsAsync(targetTab);
                await LoadTabImeiNumbersAsync(targetTab);
                await LoadTabSameNameSubscribersAsync(targetTab);
            }

            // The workbook is built from the tab's current collections, whether they were filled
            // earlier or just loaded above.
            await ExcelExportService.ExportSubscriberFullDetailAsync(
                targetTab.Subscriber, 
                targetTab.Contacts, 
                targetTab.BaseStations, 
                targetTab.ImeiNumbers, 
                targetTab.SameNameSubscribers, 
                filePath);

            // The status message is set before the prompt so it is visible while the dialog waits.
            StatusMessage = $"✅ Tüm tablolar başarıyla Excel'e aktarıldı: {Path.GetFileName(filePath)}";

            var result = System.Windows.MessageBox.Show(
                $"Abone detay tabloları başarıyla dışa aktarıldı:\n{filePath}\n\nDosyayı şimdi açmak ister misiniz?",
                "Dışa Aktarma Başarılı",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Information);

            if (result == System.Windows.MessageBoxResult.Yes)
            {
                // UseShellExecute must be true for a document path to open in the program
                // registered for .xlsx files.
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                };
                Process.Start(processStartInfo);
            }
        }
        catch (Exception ex)
        {
            // The log entry includes the phone number to identify which subscriber's export
            // failed.
            Serilog.Log.Error(ex, "Abone detay tabloları Excel'e aktarılırken hata oluştu: {Phone}", phone);
            DialogHelper.ShowError($"Dışa aktarma sırasında hata oluştu:\n{ex.Message}", "Hata");
        }
        finally
        {
            // Unlike the analysis command, this finally block leaves ProgressPercentage as it is;
            // it was not changed during the export.
            IsLoading = false;
            IsProgressIndeterminate = false;
            ProgressStageText = string.Empty;
            ProgressDetailText = string.Empty;
        }
    }
}
