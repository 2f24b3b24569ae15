/*
 * Runs a name search over two sources and shows the merged results in a single name-search tab. An
 * empty input only sets a status message. Otherwise the method shows an indeterminate progress
 * state and searches the in-memory subscriber list. It then queries the database call records,
 * limited to the current project when one is named. Results are merged by normalized phone number,
 * and subscriber-list entries win because they are added first. Any earlier name tab is replaced.
 * The finally block clears the progress state whether the search succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using GartaTro.UI.Messages;
using GartaTro.UI.Models;
using GartaTro.UI.Services.ContactAnalysis;
using Microsoft.EntityFrameworkCore;

namespace GartaTro.UI.ViewModels;

/// <summary>
/// GSM Rehber ve Consolidation (Abone Listesi) arayüzü için ViewModel'dir
/// </summary>
public partial class SubscriberQueryViewModel : ObservableObject, IRecipient<DateFilterChangedMessage>
{
    /// <summary>
    /// İsme göre toplu sorgu çalıştırır
    /// Abone listesi ve GSM kayıtlarında isim araması yapar
    /// </summary>
    [RelayCommand]
    private async Task SearchByNameAsync()
    {
        // The method returns here before IsLoading is set, so no progress state needs clearing.
        if (string.IsNullOrWhiteSpace(SearchName))
        {
            StatusMessage = "Lütfen aranacak bir isim girin";
            return;
        }

        var searchTerm = SearchName.Trim();
        // Both sides are lowercased before the substring check, so "ali" matches "ALİ KAYA" only
        // as far as ToLower maps the letters the same way.
        var searchTermLower = searchTerm.ToLower();

        IsLoading = true;
        ProgressStageText = "İsim Taraması Yapılıyor";
        ProgressDetailText = $"'{searchTerm}' ifadesi abone ve görüşme kayıtlarında aranıyor...";
        IsProgressIndeterminate = true;
        StatusMessage = $"'{searchTerm}' ismi aranıyor...";

        try
        {
            // Sonuçları topla
            var results = new List<NameSearchResultItem>();
            // The set is keyed on the normalized number, so the same number written in different
            // formats counts once, and the first source to add it keeps its name.
            var seenNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1. Abone listesinde ara
            var subscriberMatches = AllSubscribers
                .Where(s => s.FullName.ToLower().Contains(searchTermLower))
                .ToList();

            foreach (var sub in subscriberMatches)
            {
                // The same normalization is applied to call-record numbers, so a number that is
                // already listed from the subscriber list is skipped there.
                var normalizedNum = SubscriberLookupService.NormalizePhoneNumber(sub.PhoneNumber);
                if (seenNumbers.Add(normalizedNum))
                {
                    results.Add(new NameSearchResultItem
                    {
                        FullName = sub.FullName,
                        PhoneNumber = sub.PhoneNumber,
                        FileName = sub.City ?? "Abone Listesi",
                        Source = "Abone Listesi"
                    });
                }
            }

            // 2. GSM görüşme kayıtlarında ara (OtherFullName alanında)
            // Aktif projeyi al
            List<int>? projectIds = null;
            // With no project name, projectIds stays null and calls from every project are
            // searched.
            if (!string.IsNullOrEmpty(CurrentProjectName))
            {
                projectIds = await _dbContext.Projects
                    .Where(p => p.ProjectName == CurrentProjectName)
                    .Select(p => p.Id)
                    .ToListAsync();
            }

            var gsmQuery = _dbContext.GsmCalls
                .Where(c => !string.IsNullOrEmpty(c.OtherFullName) && !string.IsNullOrEmpty(c.OtherNumber));

            // A project name matching no rows leaves the list empty, and the search then finds
            // no call records.
            if (projectIds != null)
            {
                // Calls with no ProjectId are left out whenever a project filter is active.
                gsmQuery = gsmQuery.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
            }

            // OtherFullName alanında ara
            var gsmMatches = await gsmQuery
                .Where(c => c.OtherFullName!.ToLower().Contains(searchTermLower))
                .Select(c => new { c.OtherFullName, c.OtherNumber, c.FileName })
                .Distinct()
                .Take(250) // Limit 250
                .ToListAsync();

            foreach (var match in gsmMatches)
            {
                var normalizedNum = SubscriberLookupService.NormalizePhoneNumber(match.OtherNumber);
                // Of several call rows that share a number, only the first one returned is kept.
                if (seenNumbers.Add(normalizedNum))
                {
                    results.Add(new NameSearchResultItem
                    {
                        FullName = match.OtherFullName ?? string.Empty,
                        PhoneNumber = match.OtherNumber,
                        FileName = match.FileName ?? "GSM Kayıtları",
                        Source = "GSM Kayıtları"
                    });
                }
            }

            // Yeni sekme oluştur veya mevcut 'İsim' sekmesini güncelle
            var existingTab = OpenTabs.FirstOrDefault(t => t.IsNameSearchTab);
            if (existingTab != null)
            {
                // The old tab is removed first, so at most one name-search tab is open after each
                // search.
                OpenTabs.Remove(existingTab);
            }

            var newTab = new SubscriberTabItem
            {
                Header = $"👤 İsim: {searchTerm}",
                PhoneNumber = searchTerm, // Tab switching için searchTerm kullan
                IsNameSearchTab = true,
                NoResultsFound = results.Count == 0,
                NameSearchResults = new System.Collections.ObjectModel.ObservableCollection<NameSearchResultItem>(results)
            };

            OpenTabs.Add(newTab);
            // The new tab is selected so the results are shown right away.
            SelectedTab = newTab;

            StatusMessage = results.Count > 0
                ? $"✅ '{searchTerm}' için {results.Count} sonuç bulundu"
                : $"ℹ️ '{searchTerm}' için herhangi bir eşleşme bulunamadı";
        }
        catch (Exception ex)
        {
            // The error is logged together with the trimmed search term, and the message is shown
            // in the status bar.
            Serilog.Log.Error(ex, "İsim araması sırasında hata oluştu: {SearchName}", searchTerm);
            StatusMessage = $"❌ Arama hatası: {ex.Message}";
        }
        finally
        {
            // These resets run after both success and error, so the progress indicator never stays
            // on after a search.
            IsLoading = false;
            IsProgressIndeterminate = false;
            ProgressStageText = string.Empty;
            ProgressDetailText = string.Empty;
        }
    }
}
