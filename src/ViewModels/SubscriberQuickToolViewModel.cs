/*
 * Keeps a quick-pick list of subscribers for one project or for all projects, and copies the phone
 * numbers or full details of the chosen rows to the clipboard. LoadSubscribersAsync reads the
 * projects and subscribers from the database and merges records that share a phone number, keeping
 * the most complete record. It stores the merged list in _allSubscribers, and ApplyFilter narrows
 * that list into FilteredSubscribers using the search text. Project-list messages and changes to
 * the project name start a reload, while search changes only re-filter in memory. _loadLock and
 * _reloadPending make overlapping reload requests collapse into a single follow-up load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using GartaTro.UI.Helpers;
using GartaTro.UI.Messages;
using GartaTro.UI.Services;
using GartaTro.UI.Models;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace GartaTro.UI.ViewModels
{
    public partial class SubscriberQuickToolViewModel : ObservableObject, IRecipient<ProjectListChangedMessage>
    {
        private readonly IDbContextFactory<HtsDbContext>? _contextFactory;
        /// <summary>
        /// Full merged list from the last successful load; searching filters this in memory and
        /// never queries the database again.
        /// </summary>
        private List<SubscriberQuickItem> _allSubscribers = new();

        [ObservableProperty]
        private ObservableCollection<SubscriberQuickItem> _filteredSubscribers = new();

        [ObservableProperty]
        private string _currentProjectName;

        [ObservableProperty]
        private ObservableCollection<string> _availableProjects = new();

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private string _statusFeedback = "Hazır";

        [ObservableProperty]
        private int _selectedCount = 0;

        [ObservableProperty]
        private int _totalCount = 0;

        [ObservableProperty]
        private bool _isLoading = false;

        private bool _isInitializing = false;
        private bool _reloadPending = false;
        /// <summary>
        /// Used as a non-blocking gate rather than a wait: the count of one lets a single load hold
        /// it, and later callers check it with a zero timeout.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _loadLock = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// With no factory, Receive never starts a load, so the list stays empty.
        /// </summary>
        public SubscriberQuickToolViewModel() : this(null)
        {
        }

        public SubscriberQuickToolViewModel(IDbContextFactory<HtsDbContext>? contextFactory)
        {
            _contextFactory = contextFactory;
            // The default messenger holds the recipient weakly, so this registration alone does
            // not keep the view model alive.
            WeakReferenceMessenger.Default.Register<ProjectListChangedMessage>(this);
        }

        public void Receive(ProjectListChangedMessage message)
        {
            // Setting a different non-empty name already starts a load through
            // OnCurrentProjectNameChanged. The explicit call below covers the case where the name
            // is unchanged, so the list is still refreshed.
            Action applyProjectChange = () =>
            {
                if (!string.IsNullOrEmpty(message.SelectedProjectName))
                {
                    CurrentProjectName = message.SelectedProjectName;
                }

                if (_contextFactory != null)
                {
                    _ = LoadSubscribersAsync();
                }
            };

            var dispatcher = Application.Current?.Dispatcher;
            // Messages may come from a worker thread, and the bound collections and properties
            // must be changed on the UI thread, so the work is queued there. With no application
            // dispatcher, it runs inline.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(applyProjectChange);
                return;
            }

            applyProjectChange();
        }

        /// <summary>
        /// Loads projects and subscribers, merges records that share a phone number, then
        /// re-applies the search filter. Only one load runs at a time; a call made while another is
        /// in progress returns at once and one further load runs after the current one finishes.
        /// </summary>
        public async Task LoadSubscribersAsync()
        {
            // A zero timeout makes WaitAsync return false at once instead of queueing. However
            // many calls arrive during a load, they only set the flag, so at most one extra load
            // follows.
            if (!await _loadLock.WaitAsync(0))
            {
                _reloadPending = true;
                return; // Already loading
            }

            try
            {
                IsLoading = true;
                StatusFeedback = "Aboneler yükleniyor...";

                // The null-forgiving operator assumes a factory; if it is null, the exception is
                // caught below and reported as a load failure.
                await using var context = await _contextFactory!.CreateDbContextAsync();
                
                // Get available projects
                var dbProjects = await context.Projects
                    .AsNoTracking()
                    .Select(p => p.ProjectName)
                    .Where(p => !string.IsNullOrEmpty(p))
                    .Distinct()
                    .ToListAsync();

                // "Tüm Projeler" is the all-projects entry and always sits first, ahead of the
                // alphabetically sorted names.
                var newProjects = new List<string> { "Tüm Projeler" };
                newProjects.AddRange(dbProjects.OrderBy(x => x).Where(p => !string.IsNullOrEmpty(p))!);

                // Avoid constant clearing and updating if list is identical
                if (!AvailableProjects.SequenceEqual(newProjects))
                {
                    AvailableProjects.Clear();
                    foreach (var proj in newProjects)
                    {
                        AvailableProjects.Add(proj);
                    }
                }

                // If CurrentProjectName is empty or not in available projects, default to "Tüm Projeler"
                if (string.IsNullOrEmpty(CurrentProjectName) || !AvailableProjects.Contains(CurrentProjectName))
                {
                    // The flag stops OnCurrentProjectNameChanged from requesting another load.
                    // This load already holds the lock, so such a request would only mark a reload
                    // pending and make the whole load run twice.
                    _isInitializing = true;
                    CurrentProjectName = "Tüm Projeler";
                    _isInitializing = false;
                }

                // Query subscribers
                var query = context.Subscribers.AsNoTracking();

                if (!string.IsNullOrEmpty(CurrentProjectName) && CurrentProjectName != "Tüm Projeler")
                {
                    // Several project rows can share one name, so every matching id is collected.
                    // A subscriber belongs to the project if its ProjectId is one of them, or if
                    // its FileName equals the project name.
                    var projectFileIds = await context.Projects
                        .AsNoTracking()
                        .Where(p => p.ProjectName == CurrentProjectName)
                        .Select(p => p.Id)
                        .ToListAsync();

                    query = query.Where(s =>
                        (s.ProjectId.HasValue && projectFileIds.Contains(s.ProjectId.Value)) ||
                        s.FileName == CurrentProjectName);
                }

                // Null columns become empty strings here, so the grouping, trimming and search
                // code later never has to deal with nulls.
                var dbData = await query.Select(s => new
                {
                    s.Id,
                    PhoneNumber = s.PhoneNumber ?? string.Empty,
                    Name = s.Name ?? string.Empty,
                    Surname = s.Surname ?? string.Empty,
                    IdentityNo = s.IdentityNo ?? string.Empty,
                    BirthDate = s.BirthDate ?? string.Empty,
                    BirthPlace = s.BirthPlace ?? string.Empty,
                    Operator = s.Operator ?? string.Empty,
                    Address = s.Address ?? string.Empty,
                    FileName = s.FileName ?? string.Empty
                }).ToListAsync();

                // Aynı numaradaki mükerrer kayıtları birleştiren (deduplicate) gruplama
                var items = dbData
                    .Where(s => !string.IsNullOrWhiteSpace(s.PhoneNumber))
                    .GroupBy(s =>
                    {
                        // Numbers that the helper cannot normalise fall back to their trimmed raw
                        // text, so they still group with exact matches instead of being dropped.
                        var normalized = PhoneNumberHelper.NormalizePhoneNumber(s.PhoneNumber);
                        return string.IsNullOrEmpty(normalized) ? s.PhoneNumber.Trim() : normalized;
                    })
                    .Select(g =>
                    {
                        // Her gruptaki en dolu kaydı baz al (Ad, Soyad, Adres, Tarih vb. eksik olmasın)
                        var best = g.OrderByDescending(x =>
                            (!string.IsNullOrWhiteSpace(x.Name) ? 2 : 0) +
                            (!string.IsNullOrWhiteSpace(x.Surname) ? 2 : 0) +
                            (!string.IsNullOrWhiteSpace(x.IdentityNo) ? 2 : 0) +
                            (!string.IsNullOrWhiteSpace(x.Address) ? 2 : 0) +
                            (!string.IsNullOrWhiteSpace(x.Operator) ? 1 : 0) +
                            (!string.IsNullOrWhiteSpace(x.BirthDate) ? 1 : 0)).First();

                        // Merged records can come from different files. For example, a number
                        // found in two files with different names gets both names joined with ",
                        // ", one file gives its single name, and none gives best.FileName.
                        var projectNames = g.Select(x => x.FileName).Where(f => !string.IsNullOrWhiteSpace(f)).Distinct().ToList();

                        return new SubscriberQuickItem
                        {
                            Id = best.Id,
                            PhoneNumber = best.PhoneNumber.Trim(),
                            Name = best.Name,
                            Surname = best.Surname,
                            IdentityNo = best.IdentityNo,
                            BirthDate = best.BirthDate,
                            BirthPlace = best.BirthPlace,
                            Operator = best.Operator,
                            Address = best.Address,
                            ProjectName = projectNames.Count > 1 ? string.Join(", ", projectNames) : (projectNames.FirstOrDefault() ?? best.FileName)
                        };
                    })
                    .OrderBy(s => s.Name)
                    .ThenBy(s => s.Surname)
                    .ThenBy(s => s.PhoneNumber)
                    .ToList();

                // Each load builds new item objects, so selections made before a reload are not
                // carried over.
                _allSubscribers = items;

                // Attach property changed handlers
                foreach (var item in _allSubscribers)
                {
                    // Keeps SelectedCount current when a single row's IsSelected changes from the
                    // view, without waiting for a select-all or deselect-all command.
                    item.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == nameof(SubscriberQuickItem.IsSelected))
                        {
                            UpdateCounts();
                        }
                    };
                }

                ApplyFilter();
                StatusFeedback = $"Toplam {_allSubscribers.Count} tekil abone listelendi.";
            }
            catch (Exception ex)
            {
                // Any failure, including an exception from the database or from the factory, is
                // logged and shown in the status text; the previous list stays as it was.
                Log.Error(ex, "Aboneler hızlı seçim aracına yüklenirken hata oluştu");
                StatusFeedback = "Hata: Aboneler yüklenemedi.";
            }
            finally
            {
                IsLoading = false;
                _loadLock.Release();
                // The lock is released before the pending check, so the follow-up load can acquire
                // it. The flag is cleared first, so only requests made during the next run can
                // trigger yet another load.
                if (_reloadPending)
                {
                    _reloadPending = false;
                    _ = LoadSubscribersAsync();
                }
            }
        }

        private void ApplyFilter()
        {
            IEnumerable<SubscriberQuickItem> filtered = _allSubscribers;

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Text fields are compared in lower case using the current culture. The phone
                // number and identity number are matched against the trimmed search text exactly
                // as it was typed, not lower-cased.
                var search = SearchText.Trim().ToLower();
                filtered = filtered.Where(s =>
                    s.FullName.ToLower().Contains(search) ||
                    s.PhoneNumber.Contains(search) ||
                    s.IdentityNo.Contains(search) ||
                    s.Address.ToLower().Contains(search) ||
                    s.Operator.ToLower().Contains(search) ||
                    s.BirthPlace.ToLower().Contains(search) ||
                    s.ProjectName.ToLower().Contains(search));
            }

            // Replaces the collection instead of editing it, so the view rebinds once. Selection
            // lives on the items, so rows still visible keep their tick marks.
            FilteredSubscribers = new ObservableCollection<SubscriberQuickItem>(filtered);
            UpdateCounts();
        }

        private void UpdateCounts()
        {
            // Both counts cover only the visible rows; selected rows hidden by the search are not
            // counted.
            TotalCount = FilteredSubscribers.Count;
            SelectedCount = FilteredSubscribers.Count(s => s.IsSelected);
        }

        [RelayCommand]
        private void SelectAll()
        {
            // Only the rows that pass the current search are changed; hidden rows keep their
            // state.
            foreach (var sub in FilteredSubscribers)
            {
                sub.IsSelected = true;
            }
            // Recounts once after the loop, so the totals are right whether or not the per-item
            // handlers fired.
            UpdateCounts();
        }

        [RelayCommand]
        private void DeselectAll()
        {
            foreach (var sub in FilteredSubscribers)
            {
                sub.IsSelected = false;
            }
            UpdateCounts();
        }

        [RelayCommand]
        private void CopyPhoneNumbers()
        {
            // When nothing is ticked, all visible rows are used instead; the warning below appears
            // only when the filtered list itself is empty.
            var selectedSubscribers = FilteredSubscribers.Where(s => s.IsSelected).ToList();
            if (selectedSubscribers.Count == 0)
            {
                selectedSubscribers = FilteredSubscribers.ToList();
            }

            if (selectedSubscribers.Count == 0)
            {
                StatusFeedback = "⚠️ Kopyalanacak abone bulunamadı.";
                return;
            }

            // Duplicate numbers become one line. The success message still reports the number of
            // subscribers, not the number of distinct lines copied.
            var phoneNumbers = string.Join(Environment.NewLine, selectedSubscribers
                .Select(s => s.PhoneNumber)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct());

            if (string.IsNullOrWhiteSpace(phoneNumbers))
            {
                StatusFeedback = "⚠️ Seçili abonelerde kopyalanacak geçerli telefon numarası bulunamadı.";
                return;
            }

            // The helper's false result is reported as the clipboard being held by another
            // program.
            if (ClipboardHelper.SetText(phoneNumbers))
            {
                StatusFeedback = $"✅ {selectedSubscribers.Count} adet telefon numarası panoya kopyalandı!";
                Log.Information("Hızlı kopyalama: {Count} numara panoya kopyalandı", selectedSubscribers.Count);
            }
            else
            {
                StatusFeedback = "⚠️ Pano başka bir program tarafından kilitli olduğu için kopyalama yapılamadı. Lütfen tekrar deneyin.";
            }
        }

        [RelayCommand]
        private void CopyCommaSeparated()
        {
            var selectedSubscribers = FilteredSubscribers.Where(s => s.IsSelected).ToList();
            if (selectedSubscribers.Count == 0)
            {
                selectedSubscribers = FilteredSubscribers.ToList();
            }

            if (selectedSubscribers.Count == 0)
            {
                StatusFeedback = "⚠️ Kopyalanacak abone bulunamadı.";
                return;
            }

            // Same selection rules as CopyPhoneNumbers, but the numbers are joined on one line
            // with ", ".
            var commaSeparated = string.Join(", ", selectedSubscribers
                .Select(s => s.PhoneNumber)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct());

            if (string.IsNullOrWhiteSpace(commaSeparated))
            {
                StatusFeedback = "⚠️ Seçili abonelerde kopyalanacak geçerli telefon numarası bulunamadı.";
                return;
            }

            if (ClipboardHelper.SetText(commaSeparated))
            {
                StatusFeedback = $"✅ {selectedSubscribers.Count} numara virgülle ayrılarak panoya kopyalandı!";
            }
            else
            {
                StatusFeedback = "⚠️ Pano başka bir program tarafından kilitli olduğu için kopyalama yapılamadı. Lütfen tekrar deneyin.";
            }
        }

        [RelayCommand]
        private void CopyAllDetails()
        {
            var selectedSubscribers = FilteredSubscribers.Where(s => s.IsSelected).ToList();
            if (selectedSubscribers.Count == 0)
            {
                selectedSubscribers = FilteredSubscribers.ToList();
            }

            if (selectedSubscribers.Count == 0)
            {
                StatusFeedback = "⚠️ Kopyalanacak abone bulunamadı.";
                return;
            }

            var lines = new List<string>();
            // A tab-separated header and one row per subscriber paste as columns into a
            // spreadsheet. Unlike the number copies, rows are not made distinct, and empty fields
            // stay as empty cells.
            lines.Add("Numara\tAd\tSoyad\tTC Kimlik\tDoğum Tarihi\tDoğum Yeri\tOperatör\tAdres\tProje / Dosya");

            foreach (var sub in selectedSubscribers)
            {
                lines.Add($"{sub.PhoneNumber}\t{sub.Name}\t{sub.Surname}\t{sub.IdentityNo}\t{sub.BirthDate}\t{sub.BirthPlace}\t{sub.Operator}\t{sub.Address}\t{sub.ProjectName}");
            }

            var text = string.Join(Environment.NewLine, lines);

            if (ClipboardHelper.SetText(text))
            {
                StatusFeedback = $"✅ {selectedSubscribers.Count} abonenin tüm bilgileri (Numara, Ad, Soyad, TCKN, Doğum, Operatör, Adres) panoya kopyalandı!";
                Log.Information("Hızlı kopyalama: {Count} abonenin tüm detayları panoya kopyalandı", selectedSubscribers.Count);
            }
            else
            {
                StatusFeedback = "⚠️ Pano başka bir program tarafından kilitli olduğu için kopyalama yapılamadı. Lütfen tekrar deneyin.";
            }
        }

        partial void OnCurrentProjectNameChanged(string value)
        {
            // Skips the reload while LoadSubscribersAsync itself is resetting the name to the
            // all-projects entry.
            if (_isInitializing) return;
            _ = LoadSubscribersAsync();
        }

        partial void OnSearchTextChanged(string value)
        {
            // Searching re-filters the loaded list in memory and does not touch the database.
            ApplyFilter();
        }
    }
}
