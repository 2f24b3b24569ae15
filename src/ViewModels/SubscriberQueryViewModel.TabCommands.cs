/*
 * Runs the subscriber-tab commands of the query view. A phone search or a name search opens a
 * detail tab or fills SearchResults, tabs can be closed, and two analysis commands compare the
 * open target tabs. Database work runs inside Task.Run with a context from _contextFactory, and
 * tab and list changes made during that work go back through the WPF Dispatcher. A newly opened
 * tab starts LoadTabContactsAsync without awaiting it. The analysis commands reload each target
 * tab's counts and pass the tabs to the two internal methods, which place a result tab at the
 * front of SubscriberTabs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using GartaTro.UI.Data;
using GartaTro.UI.Messages;
using GartaTro.UI.Models;
using GartaTro.UI.Services.ContactAnalysis;
using GartaTro.UI.Services.SettingsService;
using Microsoft.EntityFrameworkCore;
using Serilog;
using CellValue = DocumentFormat.OpenXml.Spreadsheet.CellValue;

namespace GartaTro.UI.ViewModels;

public partial class SubscriberQueryViewModel : ObservableObject, IRecipient<DateFilterChangedMessage>
{
    /// <summary>
    /// Looks up the trimmed InputPhoneNumber in the selected projects, or in every active project
    /// when none is selected, and opens one detail tab per number. A repeated search for a number
    /// that already has a non-analysis tab only switches to that tab. IsSearching stays true for
    /// the whole run, and the finally block resets it even when the query throws.
    /// </summary>
    [RelayCommand]
    private async Task SearchSubscriberAsync()
    {
        // DEBUG: Seçili projeleri kontrol et
        var allSelectedProjects = SubscriberProjects.Where(p => p.IsSelected).ToList();
        Log.Information("🔍 SUBSCRIBER_SEARCH DEBUG: Toplam seçili proje sayısı: {Count}", allSelectedProjects.Count);
        foreach (var proj in allSelectedProjects)
        {
            Log.Information("  - Proje: {Id} - {Name}", proj.Id, proj.Name);
        }

        if (string.IsNullOrWhiteSpace(InputPhoneNumber))
        {
            StatusMessage = "❌ Lütfen telefon numarası girin";
            return;
        }

        var phoneNumber = InputPhoneNumber.Trim();

        // Check if tab already exists
        var existingTab = SubscriberTabs.FirstOrDefault(t =>
            !t.IsCommonContactsTab && !t.IsCommonBaseStationsTab && t.PhoneNumber == phoneNumber);
        // The match is an exact string comparison with the trimmed input, so a differently written
        // form of the same number is not matched here, even though the database query below
        // searches number variations.
        if (existingTab != null)
        {
            // Switch to existing tab
            SelectedTab = existingTab;
            StatusMessage = $"✅ {phoneNumber} için zaten açık olan tab'a geçiliyor";
            return;
        }

        IsSearching = true;
        StatusMessage = "🔍 Abone arıyor...";
        // SearchResults is cleared here even though this search opens a tab rather than filling
        // that list.
        SearchResults.Clear();

        try
        {
            await Task.Run(async () =>
            {
                // The context is created on the worker thread and disposed when the lambda ends,
                // so it stays on that thread.
                using var context = _contextFactory.CreateDbContext();

                // DEBUG: Tüm aktif projelerin ID'lerini listele
                var allActiveProjectIds = context.Projects.Where(p => p.IsActive).Select(p => p.Id).ToList();
                Log.Information("🔍 DEBUG: Toplam {Count} aktif proje var: [{Ids}]",
                    allActiveProjectIds.Count, string.Join(", ", allActiveProjectIds));

                // Get selected project IDs
                var projectIds = SubscriberProjects
                    .Where(p => p.IsSelected)
                    .Select(p => p.Id)
                    .ToList();

                // DEBUG: Seçili projeleri logla
                Log.Information("🔍 DEBUG: SearchSubscriber - Seçili {Count} proje var: [{Ids}]",
                    projectIds.Count, string.Join(", ", projectIds));

                // Eğer hiç seçili yoksa tüm projeleri kullan
                if (!projectIds.Any())
                {
                    // Unlike the exact-number path of SearchByNameAsync, which stops when no
                    // project is selected, this search falls back to the active project ids read
                    // above.
                    projectIds = allActiveProjectIds;
                    Log.Information("🔍 DEBUG: Hiç proje seçili değilmiş, TÜM projeler kullanılacak: [{Ids}]",
                        string.Join(", ", projectIds));
                }

                // Query subscribers - Telefon numarası için varyasyonlarla ara
                var allVariations = SubscriberLookupService.GetPhoneNumberVariations(phoneNumber).ToList();

                Log.Information("🔍 Telefon {PhoneNumber} için {Count} varyasyon aranıyor",
                    phoneNumber, allVariations.Count);

                // EF Core bug workaround: Değişkenleri local'e al
                var varsList = allVariations;
                var projList = projectIds;

                // EF Core translates both Contains calls on in-memory lists into SQL IN filters.
                // The descending sorts rank records first by having a name, then by a real
                // identity number, then by a real address, and "YOK" counts as empty. Name + " " +
                // Surname is whitespace only when both parts are null or blank, so a record with
                // either part filled ranks as named.
                var subscribers = context.Subscribers
                    .Where(s => projList.Contains(s.ProjectId) &&
                                varsList.Contains(s.PhoneNumber))
                    .OrderByDescending(s => !string.IsNullOrWhiteSpace(s.Name + " " + s.Surname))
                    .ThenByDescending(s => !string.IsNullOrWhiteSpace(s.IdentityNo) && s.IdentityNo != "YOK")
                    .ThenByDescending(s => !string.IsNullOrWhiteSpace(s.Address) && s.Address != "YOK")
                    .ToList();

                Log.Information("🔍 DEBUG: '{PhoneNumber}' için {Count} kayıt bulundu (tüm projeler)",
                    phoneNumber, subscribers.Count);

                // Unique by phone number + name alanı
                var uniqueSubscribers = subscribers
                    .GroupBy(s => new { s.PhoneNumber, Name = (s.Name + " " + s.Surname).Trim() })
                    .Select(g => g.OrderByDescending(s =>
                        (!string.IsNullOrWhiteSpace(s.IdentityNo) && s.IdentityNo != "YOK" ? 1 : 0) +
                        (!string.IsNullOrWhiteSpace(s.Address) && s.Address != "YOK" ? 1 : 0)).First())
                    .ToList();

                // The records were grouped by phone number plus trimmed full name, and each group
                // kept the one with the highest 0–2 score, one point each for a real identity
                // number and a real address. LINQ ordering is stable, so ties keep the earlier
                // record. Example: two rows with the same number and name, one with only an
                // address (score 1) and one with both (score 2), collapse to the second.
                Log.Information("🔍 DEBUG: Tekilleştirme sonrası {Count} kayıt kaldı", uniqueSubscribers.Count);

                // The synchronous Invoke makes the worker wait until the tab has been added before
                // the Task.Run lambda completes.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    if (uniqueSubscribers.Any())
                    {
                        // İlk kaydı göster (genelde en eksiksiz olan)
                        var mainSubscriber = uniqueSubscribers.First();

                        // Groups keep the order of their first record in the sorted list, so
                        // mainSubscriber is the best record of the top-ranked group. Name, address
                        // and registration date come from that one record. Identity number, city
                        // and operator take the first real value across all deduplicated records.
                        // Any field without a real value shows "YOK".
                        var tabItem = new SubscriberTabItem
                        {
                            Header = $"👤 {phoneNumber}",
                            PhoneNumber = phoneNumber,
                            FullName = string.IsNullOrWhiteSpace(mainSubscriber.Name + " " + mainSubscriber.Surname) ? "YOK" : (mainSubscriber.Name + " " + mainSubscriber.Surname).Trim(),
                            IdentityNo = uniqueSubscribers
                                .Select(s => s.IdentityNo)
                                .FirstOrDefault(i => !string.IsNullOrWhiteSpace(i) && i != "YOK") ?? "YOK",
                            City = uniqueSubscribers
                                .Select(s => s.City)
                                .FirstOrDefault(c => !string.IsNullOrWhiteSpace(c) && c != "YOK") ?? "YOK",
                            Operator = uniqueSubscribers
                                .Select(s => s.Operator)
                                .FirstOrDefault(o => !string.IsNullOrWhiteSpace(o) && o != "YOK") ?? "YOK",
                            Address = string.IsNullOrWhiteSpace(mainSubscriber.Address) ? "YOK" : mainSubscriber.Address,
                            RegistrationDate = mainSubscriber.RegistrationDate.HasValue
                                ? mainSubscriber.RegistrationDate.Value.ToString("dd.MM.yyyy HH:mm")
                                : "YOK"
                        };

                        SubscriberTabs.Add(tabItem);
                        SelectedTab = tabItem;

                        StatusMessage = $"✅ {phoneNumber} için abone bilgisi bulundu - TAB açıldı";

                        // Contact loading is started without awaiting, so IsSearching is cleared
                        // before the tab's data arrives, and exceptions from that load do not
                        // reach the catch below.
                        _ = LoadTabContactsAsync(tabItem);

                        Log.Information("Abone tabı açıldı: {PhoneNumber} - {Name}", phoneNumber, tabItem.FullName);
                    }
                    else
                    {
                        StatusMessage = $"❌ {phoneNumber} için abone bulunamadı";
                    }
                });
            });
        }
        catch (Exception ex)
        {
            // Exceptions from the background query reach this catch through the awaited Task.Run,
            // and only their message is shown.
            StatusMessage = $"❌ Hata: {ex.Message}";
            Log.Error(ex, "Abone arama hatası");
        }
        finally
        {
            IsSearching = false;
        }
    }
    /// <summary>
    /// A non-blank argument replaces InputPhoneNumber before the search. A null or blank argument
    /// reruns the search with the current input, and if that is blank too, the empty-input message
    /// is shown.
    /// </summary>
    [RelayCommand]
    private async Task OpenSubscriberDetailAsync(string phoneNumber)
    {
        if (!string.IsNullOrWhiteSpace(phoneNumber))
            InputPhoneNumber = phoneNumber;
        await SearchSubscriberAsync();
    }

    // Takma ad ile abone arama
    [RelayCommand]
    private async Task SearchByNameAsync()
    {
        // A name search fills SearchResults from the cached list when the term appears in any
        // cached FullName. Only when nothing matches does it fall back to an exact phone-number
        // lookup that opens a tab.
        if (string.IsNullOrWhiteSpace(InputNameSearch))
        {
            StatusMessage = "❌ Lütfen takma ad / isim girin";
            return;
        }

        IsSearching = true;
        StatusMessage = "🔍 Aranıyor...";
        SearchResults.Clear();

        try
        {
            await Task.Run(async () =>
            {
                // The term is trimmed once and lowercased with the current culture for the
                // substring test below.
                var term = InputNameSearch.Trim();
                var termLower = term.ToLower();

                // 1. Cache'den hızlı filtrele (name + phone) - LOCK İÇİNDE
                List<SubscriberListItem> cacheMatch;
                // The filter is materialised inside the lock, so later steps work on a snapshot
                // and the lock is not held while a dialog waits for the user.
                lock (_cacheLock)
                {
                    cacheMatch = _cachedSubscriberList
                        .Where(s => s.FullName.ToLower().Contains(termLower))
                        .ToList();
                }

                // The trimmed term contains non-whitespace characters, so every match has a
                // non-blank name. distinctNames therefore holds at least one entry, and the
                // branches below split on exactly one name versus several.
                if (cacheMatch.Any())
                {
                    // Aynı isimde birden fazla kayıt var mı?
                    var distinctNames = cacheMatch
                        .Select(s => s.FullName.Trim())
                        .Where(n => !string.IsNullOrWhiteSpace(n))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Names that differ only in case count as one. For example, "Ali Veli" and
                    // "ALI VELI" take the single-name branch, while "Ali Veli" and "Ali Velic"
                    // searched with "ali" open the choice dialog.
                    if (distinctNames.Count > 1)
                    {
                        // Birden fazla farklı isim var — KULLANICIYA SOR
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            var choiceDialog = new NameChoiceDialog(term, distinctNames)
                            {
                                Owner = System.Windows.Application.Current.MainWindow
                            };

                            // ShowDialog blocks inside the Invoke, so the worker thread stays
                            // suspended until the user closes the dialog.
                            var result = choiceDialog.ShowDialog();
                            // The chosen name must equal one of the offered names under the
                            // case-sensitive List.Contains. Otherwise, as on Cancel, the else
                            // branch lists every match and shows a message box.
                            if (result == true && choiceDialog.SelectedName != null && !string.IsNullOrWhiteSpace(choiceDialog.SelectedName) && distinctNames.Contains(choiceDialog.SelectedName))
                            {
                                // Seçilen isme ait numaraları göster
                                var selected = cacheMatch.Where(s =>
                                    s.FullName.Trim().Equals(choiceDialog.SelectedName, StringComparison.OrdinalIgnoreCase)).ToList();
                                // Records are selected by case-insensitive comparison of the
                                // trimmed name, so every casing of the chosen name is listed.
                                foreach (var s in selected)
                                {
                                    SearchResults.Add(s);
                                }
                                StatusMessage = $"✅ '{term}' ismi seçildi - {selected.Count} numara bulundu";
                            }
                            else
                            {
                                // Kullanıcı iptal etti — hepsini göster
                                foreach (var s in cacheMatch)
                                {
                                    SearchResults.Add(s);
                                }

                                // Ekranda bildirim de gösterelim
                                System.Windows.MessageBox.Show(
                                    $"'{term}' ismiyle kaydedilmiş {cacheMatch.Count} numara bulundu.\nTümü aramaya açıldı.",
                                    "Çoklu İsim Bilgisi",
                                    System.Windows.MessageBoxButton.OK,
                                    System.Windows.MessageBoxImage.Information);
                                    
                                StatusMessage = $"✅ '{term}' ismiyle kaydedilmiş {cacheMatch.Count} sonuç bulundu - seçim aktif";
                            }
                        });
                        // Returning here skips the database lookup whenever the cache had any
                        // match, including when the user cancelled the dialog.
                        return;
                    }
                    else
                    {
                        // Tek bir isim varsa, direkt numaraları listele
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            foreach (var s in cacheMatch)
                            {
                                SearchResults.Add(s);
                            }
                            StatusMessage = $"✅ '{term}' araması sonucunda {cacheMatch.Count} kişi listeleniyor";
                        });
                        return;
                    }
                }

                // 2. Cache'de yoksa EXACT MATCH - telefon numarası
                using var context = _contextFactory.CreateDbContext();

                // From here on the term is treated as a phone number.
                var selectedProjects = SubscriberProjects
                    .Where(p => p.IsSelected)
                    .Select(p => p.Id)
                    .ToList();

                // Unlike SearchSubscriberAsync, there is no fallback to the active projects, and
                // no message is shown. The status keeps its searching text while finally clears
                // IsSearching.
                if (!selectedProjects.Any()) return;

                // The lookup is exact equality with the trimmed term, without the number
                // variations of the phone search. With no ordering, FirstOrDefault takes whichever
                // matching row the database returns first when several projects hold the number.
                var subscriber = context.Subscribers
                    .Where(s => selectedProjects.Contains(s.ProjectId) &&
                                s.PhoneNumber == term)
                    .FirstOrDefault();

                if (subscriber != null)
                {
                    // Hemen tab aç!
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Zaten açık tab var mı?
                        if (SubscriberTabs.Any(t => t.IsNameSearchTab && t.PhoneNumber == term))
                        {
                            // Only tabs flagged IsNameSearchTab count as already open, so a tab
                            // opened by the phone search for the same number does not prevent a
                            // new one.
                            SelectedTab = SubscriberTabs.First(t => t.IsNameSearchTab && t.PhoneNumber == term);
                            StatusMessage = "ℹ️ Zaten açık";
                            return;
                        }

                        // Every field falls back to "YOK" when blank and comes from this one
                        // record. The phone search instead merges identity, city and operator
                        // across several records.
                        var tabItem = new SubscriberTabItem
                        {
                            Header = $"👤 {term}",
                            PhoneNumber = term,
                            FullName = string.IsNullOrWhiteSpace(subscriber.Name + " " + subscriber.Surname) ? "YOK" : (subscriber.Name + " " + subscriber.Surname).Trim(),
                            IdentityNo = string.IsNullOrWhiteSpace(subscriber.IdentityNo) ? "YOK" : subscriber.IdentityNo,
                            City = string.IsNullOrWhiteSpace(subscriber.City) ? "YOK" : subscriber.City,
                            Operator = string.IsNullOrWhiteSpace(subscriber.Operator) ? "YOK" : subscriber.Operator,
                            Address = string.IsNullOrWhiteSpace(subscriber.Address) ? "YOK" : subscriber.Address,
                            RegistrationDate = subscriber.RegistrationDate.HasValue ? subscriber.RegistrationDate.Value.ToString("dd.MM.yyyy HH:mm") : "YOK"
                        };

                        SubscriberTabs.Add(tabItem);
                        SelectedTab = tabItem;

                        // Rehberi yükle
                        _ = LoadTabContactsAsync(tabItem);

                        StatusMessage = $"✅ {subscriber.FullName} bilgileri açıldı";
                    });
                }
                else
                {
                    // EŞLEŞME YOK — UI thread'de ekrana bilgi ver
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        System.Windows.MessageBox.Show(
                            $"'{term}' ismi ile kaydedilmiş hiçbir numara bulunamadı.\nFarklı bir arama deneyin.",
                            "Bulunamadı",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Information);

                        StatusMessage = $"❌ '{term}' bulunamadı";
                    });
                }
            });
        }
        catch (Exception ex)
        {
            StatusMessage = $"❌ Hata: {ex.Message}";
            Log.Error(ex, "İsim arama hatası");
        }
        finally
        {
            IsSearching = false;
        }
    }

    [RelayCommand]
    private void CloseTab(SubscriberTabItem tab)
    {
        // Null or unknown tabs are ignored. When the selected tab is closed, selection moves to
        // the last remaining tab, or to null when none remain. For example, with tabs A, B and C
        // and B selected, closing B selects C. Closing an unselected tab leaves the selection
        // unchanged.
        if (tab != null && SubscriberTabs.Contains(tab))
        {
            SubscriberTabs.Remove(tab);
            
            // Handle selection
            if (SelectedTab == tab)
            {
                if (SubscriberTabs.Any())
                {
                    var idx = SubscriberTabs.Count - 1;
                    SelectedTab = SubscriberTabs[idx];
                }
                else
                {
                    SelectedTab = null;
                }
            }
            
            Log.Information("Tab kapatıldı: {PhoneNumber}", tab.PhoneNumber);
        }
    }

    /// <summary>
    /// Target tabs are those that are neither analysis tabs nor name-search tabs.
    /// CanAnalyzeCommonContacts decides whether the command can run, and fewer than two targets
    /// only shows a notice.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAnalyzeCommonContacts))]
    private async Task AnalyzeCommonContactsAsync()
    {
        var selected = SubscriberTabs.Where(t => !t.IsCommonContactsTab && !t.IsCommonBaseStationsTab && !t.IsNameSearchTab).ToList();
        if (selected.Count < 2)
        {
            System.Windows.MessageBox.Show("Ortak numara analizi yapabilmek için açılmış en az 2 adet hedef TAB bulunmalıdır!", 
                "Analiz", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        IsLoading = true;
        StatusMessage = "🔍 Rehber ve Baz tüm kayıtları taranıyor (Ortak Analiz)...";

        try
        {
            await Task.Run(async () =>
            {
                using var context = _contextFactory.CreateDbContext();
                var selectedProjectIds = SubscriberProjects.Where(p => p.IsSelected).Select(p => p.Id).ToList();
                // As in the phone search, no selected project means all active projects are used.
                if (!selectedProjectIds.Any()) selectedProjectIds = context.Projects.Where(p => p.IsActive).Select(p => p.Id).ToList();

                foreach (var t in selected)
                {
                    // A tab's PhoneNumber is split on ", " and each part is searched, plus the
                    // whole string when it is not one of the parts. Example: "5321112233,
                    // 5334445566" gives both numbers and the combined text, while a single number
                    // yields just itself.
                    var safeList = t.PhoneNumber.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (!safeList.Contains(t.PhoneNumber))
                        safeList.Add(t.PhoneNumber);

                    // 1) Tablodan önce sadece toplam sayıları hesapla
                    var countAggCommon = await context.ContactTables
                        .Where(c => selectedProjectIds.Contains(c.ProjectId) && safeList.Contains(c.SubscriberNumber) && !string.IsNullOrEmpty(c.ContactNumber) && c.ContactNumber != "---")
                        .GroupBy(c => c.ContactNumber)
                        .Select(g => new { ContactNumber = g.Key ?? "", CallCount = g.Count() })
                        .ToListAsync();
                    // Counts are grouped in the database by contact number, skipping empty and
                    // "---" entries. The result replaces the tab's Contacts, so the later
                    // intersection uses these counts rather than what the tab held before.
                    t.Contacts = new ObservableCollection<WhatsAppContactItem>(countAggCommon.Select(x => new SubscriberListItem { PhoneNumber = x.ContactNumber, CallCount = x.CallCount }));

                    // 1.5) Telesekreter toplam sayıları
                    var tsAggCommon = await context.VoicemailTables
                        .Where(v => selectedProjectIds.Contains(v.ProjectId) && safeList.Contains(v.SubscriberNumber) && !string.IsNullOrEmpty(v.ContactNumber))
                        .GroupBy(v => v.ContactNumber)
                        .Select(g => new { ContactNumber = g.Key ?? "", CallCount = g.Count() })
                        .ToListAsync();
                    // Voicemail counts skip only empty contact numbers; "---" is kept here.
                    t.VoicemailContacts = new ObservableCollection<WhatsAppContactItem>(tsAggCommon.Select(x => new SubscriberListItem { PhoneNumber = x.ContactNumber, CallCount = x.CallCount }));

                    // 2) Tarih filtresi varsa kayıtları aralığa göre süz
                    var hasDateFilter = StartDate.HasValue && EndDate.HasValue;

                    // The filter applies only when both dates are set; a single date leaves the
                    // unfiltered counts in place. Dated rows are fetched, tested in memory through
                    // IsInDateRange with the time bounds, and grouped again, replacing both
                    // collections. Rows without a date drop out.
                    if (hasDateFilter)
                    {
                        // Normal rehber: sadece tarih aralığında olanlar
                        var contactDetailsCommon = await context.ContactTables
                            .Where(c => selectedProjectIds.Contains(c.ProjectId) && c.Date != null &&
                                        safeList.Contains(c.SubscriberNumber))
                            .Select(c => new { c.SubscriberNumber, c.ContactNumber, c.Date })
                            .ToListAsync();
                        // Empty and "---" contacts are removed in memory here, after the database
                        // query.
                        contactDetailsCommon = contactDetailsCommon.Where(c => safeList.Contains(c.SubscriberNumber) && !string.IsNullOrEmpty(c.ContactNumber) && c.ContactNumber != "---").ToList();

                        var aggregatedCommon = contactDetailsCommon
                            .Where(c => IsInDateRange(c.Date, StartDate, EndDate, StartTime, EndTime))
                            .GroupBy(c => c.ContactNumber)
                            .Select(g => new SubscriberListItem { PhoneNumber = g.Key ?? "", CallCount = g.Count() })
                            .ToList();
                        t.Contacts = new ObservableCollection<WhatsAppContactItem>(aggregatedCommon);

                        // Telesekreter: filtreli toplam
                        var tsDetailCommon = await context.VoicemailTables
                            .Where(v => selectedProjectIds.Contains(v.ProjectId) && v.Date != null &&
                                        safeList.Contains(v.SubscriberNumber))
                            .Select(v => new { v.SubscriberNumber, v.ContactNumber, v.Date })
                            .ToListAsync();
                        tsDetailCommon = tsDetailCommon.Where(v => safeList.Contains(v.SubscriberNumber) && !string.IsNullOrEmpty(v.ContactNumber)).ToList();
                        var tsAggCommonFiltered = tsDetailCommon
                            .Where(v => IsInDateRange(v.Date, StartDate, EndDate, StartTime, EndTime))
                            .GroupBy(v => v.ContactNumber)
                            .Select(g => new SubscriberListItem { PhoneNumber = g.Key ?? "", CallCount = g.Count() })
                            .ToList();
                        t.VoicemailContacts = new ObservableCollection<WhatsAppContactItem>(tsAggCommonFiltered);
                    }
                }
                // Both analyses run on the worker thread and post their result tabs through the
                // Dispatcher. The base analysis uses whatever BaseStations each tab already holds,
                // because this command does not reload them.
                await AnalyzeCommonContactsInternal(selected);
                await AnalyzeCommonBaseStationsInternal(selected);
            });

            // Tab içeriği güncellensin diye koleksiyonu yeniden oluştur
            var tabs = SubscriberTabs.ToList();
            SubscriberTabs = new ObservableCollection<SubscriberTabItem>(tabs);
            // Selection ends on the last tab, replacing the analysis tab that the internal methods
            // had selected.
            SelectedTab = SubscriberTabs.LastOrDefault();
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the status message keeps its scanning text.
            Log.Error(ex, "Ortak rehber analiz hatası");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Uses the same target tabs and project fallback as the contacts command, but reloads only
    /// base-station counts and rebuilds only the common base tab.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAnalyzeCommonContacts))]
    private async Task AnalyzeCommonBaseStationsAsync()
    {
        var selected = SubscriberTabs.Where(t => !t.IsCommonContactsTab && !t.IsCommonBaseStationsTab && !t.IsNameSearchTab).ToList();
        if (selected.Count < 2)
        {
            System.Windows.MessageBox.Show("Ortak baz analizi yapabilmek için açılmış en az 2 adet hedef TAB bulunmalıdır!",
                "Analiz", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        IsLoading = true;
        StatusMessage = "📡 Ortak baz istasyonları analiz ediliyor...";

        try
        {
            await Task.Run(async () =>
            {
                using var context = _contextFactory.CreateDbContext();
                var selectedProjectIds = SubscriberProjects.Where(p => p.IsSelected).Select(p => p.Id).ToList();
                if (!selectedProjectIds.Any()) selectedProjectIds = context.Projects.Where(p => p.IsActive).Select(p => p.Id).ToList();

                foreach (var t in selected)
                {
                    var safeList = t.PhoneNumber.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (!safeList.Contains(t.PhoneNumber))
                        safeList.Add(t.PhoneNumber);

                    // 1) Genel toplam sayıları tablodan çek
                    var countAggCommonBase = await context.BaseStationTables2
                        .Where(b => selectedProjectIds.Contains(b.ProjectId) && safeList.Contains(b.SubscriberNumber) && b.Base != null && b.Base != "")
                        .GroupBy(b => b.Base)
                        .Select(g => new { Base = g.Key ?? "", Count = g.Count() })
                        .ToListAsync();
                    // Bases with null or empty numbers are skipped. Each BaseItem is given only a
                    // number and a usage count here.
                    t.BaseStations = new ObservableCollection<WhatsAppContactItem>(countAggCommonBase.Select(x => new BaseItem { BaseNumber = x.Base, UsageCount = x.Count }));

                    // 2) Tarih filtresi varsa kayıtları aralığa göre süz
                    var hasDateFilter = StartDate.HasValue && EndDate.HasValue;

                    if (hasDateFilter)
                    {
                        // The date filter works as in the contacts command. Rows without a date,
                        // or with an empty base, drop out before the in-memory IsInDateRange test.
                        var baseDetail = await context.BaseStationTables2
                            .Where(b => selectedProjectIds.Contains(b.ProjectId) && b.Date != null &&
                                        safeList.Contains(b.SubscriberNumber))
                            .Select(b => new { b.SubscriberNumber, b.Base, b.Date })
                            .ToListAsync();
                        baseDetail = baseDetail.Where(b => safeList.Contains(b.SubscriberNumber) && !string.IsNullOrEmpty(b.Base)).ToList();
                        var aggFiltered = baseDetail
                            .Where(b => IsInDateRange(b.Date, StartDate, EndDate, StartTime, EndTime))
                            .GroupBy(b => b.Base)
                            .Select(g => new BaseItem { BaseNumber = g.Key ?? "", UsageCount = g.Count() })
                            .ToList();
                        t.BaseStations = new ObservableCollection<WhatsAppContactItem>(aggFiltered);
                    }
                }
                await AnalyzeCommonBaseStationsInternal(selected);
            });

            var tabs = SubscriberTabs.ToList();
            SubscriberTabs = new ObservableCollection<SubscriberTabItem>(tabs);
            SelectedTab = SubscriberTabs.LastOrDefault();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Ortak baz analiz hatası");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task AnalyzeCommonContactsInternal(List<SubscriberTabItem> tabsToAnalyze)
    {
        // rehberDict maps each tab's PhoneNumber to its distinct contact numbers, and
        // analysisCache maps it to the tab's ContactAnalysisCache. Tabs with null Contacts are
        // left out, and a later tab with the same PhoneNumber overwrites an earlier one.
        var rehberDict = new Dictionary<string, List<string>>();
        var analysisCache = new Dictionary<string, string>();
        foreach (var t in tabsToAnalyze)
        {
            if (t.Contacts != null)
            {
                var normalizedContacts = t.Contacts.Select(c => {
                    // A number that normalizes to null or empty is kept raw, so it can still match
                    // the same raw text in another tab.
                    var normalized = SubscriberLookupService.NormalizePhoneNumber(c.PhoneNumber);
                    return string.IsNullOrEmpty(normalized) ? c.PhoneNumber : normalized;
                }).Distinct().ToList();
                rehberDict[t.PhoneNumber] = normalizedContacts;
                analysisCache[t.PhoneNumber] = t.ContactAnalysisCache;
            }
        }

        // The result is keyed by contact number, and each value is used below as the list of tab
        // numbers under which that contact appeared.
        var commonAll = SubscriberLookupService.FindIntersection(rehberDict);
        
        // When _showOnlyCommonCrossCalls is set, only entries accepted by HasCrossMatch are kept.
        // Otherwise every intersection stays, and the cross flag is only recorded per item.
        var commonWithFilter = _showOnlyCommonCrossCalls
            ? commonAll.Where(i => SubscriberLookupService.HasCrossMatch(i.Value, rehberDict, analysisCache)).ToDictionary(kv => kv.Key, kv => kv.Value)
            : commonAll;

        // Items are sorted by how many tabs share the contact. ContactDetails lists those tab
        // numbers in rehberDict order and then the count, so a contact under tabs A and B reads
        // "[A, B]; 2 numara".
        var results = commonWithFilter.OrderByDescending(kv => kv.Value.Count).Select(kv => new CommonContactItem
        {
            PhoneNumber = kv.Key,
            Occurrences = kv.Value, 
            ContactDetails = $"[{string.Join(", ", rehberDict.Where(x => kv.Value.Contains(x.Key)).Select(x => x.Key))}]; {kv.Value.Count} numara",
            IsCrossRecordMatch = SubscriberLookupService.HasCrossMatch(kv.Value, rehberDict, analysisCache)
        }).ToList();

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var analysisTab = new SubscriberTabItem
            {
                Header = "🔍 Ortak/Çapraz",
                CommonContacts = new ObservableCollection<CommonContactItem>(results),
            };
            // An existing contacts-analysis tab is replaced wherever it sits; otherwise a new one
            // is inserted in front.
            var existingIndex = SubscriberTabs.IndexOf(SubscriberTabs.FirstOrDefault(t => t.IsCommonContactsTab));
            // When no such tab exists, FirstOrDefault yields null and IndexOf then returns -1,
            // which takes the insert path.
            if (existingIndex >= 0)
            {
                SubscriberTabs[existingIndex] = analysisTab;
            }
            else
            {
                SubscriberTabs.Insert(0, analysisTab);
            }
            SelectedTab = analysisTab;
        });
    }

    private async Task AnalyzeCommonBaseStationsInternal(List<SubscriberTabItem> tabsToAnalyze)
    {
        // For each base number, the tuple keeps number, city, district and address from the first
        // BaseItem seen, plus a map from tab PhoneNumber to summed usage. The tuple is a value
        // type, but Subs is a dictionary shared by reference, so updating existing.Subs below
        // changes the stored entry.
        var baseDict = new Dictionary<string, (string Number, string City, string District, string Address, Dictionary<string, int> Subs)>();
        foreach (var t in tabsToAnalyze)
        {
            if (t.BaseStations != null)
            {
                // Cast throws InvalidCastException if BaseStations holds any item that is not a
                // BaseItem.
                foreach (var b in t.BaseStations.Cast<BaseItem>())
                {
                    if (string.IsNullOrWhiteSpace(b.BaseNumber)) continue;
                    if (!baseDict.TryGetValue(b.BaseNumber, out var existing))
                    {
                        // Only null metadata becomes "YOK"; empty strings are kept as they are.
                        existing = (b.BaseNumber, b.BaseCity ?? "YOK", b.BaseDistrict ?? "YOK", b.BaseAddress ?? "YOK", new Dictionary<string, int>());
                        baseDict[b.BaseNumber] = existing;
                    }
                    // Usage of the same base by the same tab is added up when the tab lists that
                    // base more than once.
                    if (existing.Subs.ContainsKey(t.PhoneNumber)) existing.Subs[t.PhoneNumber] += b.UsageCount;
                    else existing.Subs[t.PhoneNumber] = b.UsageCount;
                }
            }
        }

        // A base counts as common only when at least two different tab numbers used it. Example:
        // base X used 5 times by tab A and 3 times by tab B gives MatchingSubscriberCount 2 and
        // TotalUsageCount 8. Ties on the tab count are ordered by total usage.
        var common = baseDict
            .Where(kv => kv.Value.Subs.Count >= 2)
            .Select(kv => new CommonBaseStationItem
            {
                BaseNo = kv.Key,
                BaseNumber = kv.Value.Number,
                BaseCity = kv.Value.City,
                BaseDistrict = kv.Value.District,
                BaseAddress = kv.Value.Address,
                MatchingSubscriberCount = kv.Value.Subs.Count,
                TotalUsageCount = kv.Value.Subs.Values.Sum(),
                UsageCountsBySubscriber = kv.Value.Subs
            })
            .OrderByDescending(x => x.MatchingSubscriberCount).ThenByDescending(x => x.TotalUsageCount)
            .ToList();

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var analysisTab = new SubscriberTabItem
            {
                Header = $"🔍 Ortak Baz Analizi ({common.Count} Eşleşme)",
                CommonBaseStations = new ObservableCollection<CommonBaseStationItem>(common),
                IsLoading = false
            };
            // Only position 0 is checked. If the tab there is flagged IsCommonBaseStationsTab it
            // is replaced; otherwise the new tab is inserted in front, so after the contacts
            // analysis has just inserted its own tab at 0, the base tab goes ahead of it.
            if (SubscriberTabs.Count > 0 && SubscriberTabs[0].IsCommonBaseStationsTab)
                SubscriberTabs[0] = analysisTab;
            else
                SubscriberTabs.Insert(0, analysisTab);
            SelectedTab = analysisTab;
        });
    }
}
