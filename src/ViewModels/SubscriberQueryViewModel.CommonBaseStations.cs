/*
 * Finds base stations shared by at least two chosen subscribers. Subscribers come from the
 * left-list selection or, failing that, from open subscriber tabs, and their numbers are expanded
 * into format variations. The method reads GSM call, GPRS and WAP records for those variations
 * from the database, limited to the current project and excluding "Karşı Baz" projects. It merges
 * the three sources, applies the optional date and time filter in memory, and counts uses per
 * subscriber for each base number. Bases reached by two or more subscribers are ranked and shown
 * in a new tab, while IsLoading is raised for the duration of the query work.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Serilog;
using GartaTro.UI.Helpers;
using GartaTro.UI.Messages;
using GartaTro.UI.Models;

namespace GartaTro.UI.ViewModels;

/// <summary>
/// Sorgu / Analiz sekmesi ViewModel'i
/// </summary>
public partial class SubscriberQueryViewModel : ObservableObject, IRecipient<DateFilterChangedMessage>
{
    /// <summary>
    /// The toolkit generates AnalyzeCommonBaseStationsCommand from this method, dropping the Async
    /// suffix, and it shares its CanExecute gate with the common contacts analysis.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAnalyzeCommonContacts))]
    private async Task AnalyzeCommonBaseStationsAsync()
    {
        // Copied to a list so the rest of the run works on a fixed set, even if the selection
        // changes while queries are awaited.
        var selectedSubs = SelectedSubscribers.ToList();
        
        if (selectedSubs.Count < 2)
        {
            // Fallback when fewer than two are ticked: every open tab that is not a common
            // contacts, common base stations or name search tab counts as a subscriber tab.
            var tabSubs = OpenTabs
                .Where(t => !t.IsCommonContactsTab && !t.IsCommonBaseStationsTab && !t.IsNameSearchTab)
                .ToList();
            
            if (tabSubs.Count >= 2)
            {
                // The name is the tab header with the person emoji removed and trimmed, so a
                // header of "👤 X" gives "X".
                selectedSubs = tabSubs.Select(t => new SubscriberListItem 
                { 
                    PhoneNumber = t.PhoneNumber, 
                    FullName = t.Header.Replace("👤", "").Trim(),
                    HasContacts = true
                }).ToList();
            }
        }
        
        // Checked again after the fallback; returning here happens before IsLoading is set, so
        // there is nothing to reset.
        if (selectedSubs.Count < 2)
        {
            StatusMessage = "En az 2 abone seçmelisiniz";
            Helpers.DialogHelper.ShowWarning("Ortak baz analizi için en az 2 abone seçmelisiniz (sol listeden işaretleyin veya sekmelerini açın).", "Yetersiz Seçim");
            return;
        }
        
        try
        {
            // The inner block reports failures, and the outer finally clears IsLoading even if
            // showing the error dialog throws.
            try
            {
            IsLoading = true;
            StatusMessage = $"{selectedSubs.Count} abone için ortak baz analizi yapılıyor...";
            Log.Information("Ortak baz analizi başlatıldı: {Count} abone", selectedSubs.Count);

            // Seçili abonelerin tüm numara varyasyonlarını al (0532... formatı dahil)
            var selectedPhones = selectedSubs.Select(s => s.PhoneNumber).ToList();
            // Every variation of every selected number, de-duplicated, becomes the Contains list
            // that EF Core sends to the database as an IN filter on PhoneNumber.
            var allVariations = selectedPhones.SelectMany(Helpers.PhoneNumberHelper.GetPhoneNumberVariations).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            List<int>? projectIds = null;
            // With no current project name, records from every project are read; a name that
            // matches no project reads none.
            if (!string.IsNullOrEmpty(CurrentProjectName))
            {
                // All projects with this exact name are included, so duplicate project names widen
                // the search rather than failing.
                projectIds = await _dbContext.Projects.AsNoTracking()
                    .Where(p => p.ProjectName == CurrentProjectName)
                    .Select(p => p.Id)
                    .ToListAsync();
            }

            // KarşıBaz proje ID'leri (bu dosyalardaki baz istasyonları "karşı" tarafın bazı — analiz dışı bırakılır)
            var karsiBazProjIds = await _dbContext.Projects.AsNoTracking()
                .Where(p => p.BaseFileType != null &&
                    (p.BaseFileType == "Karşı Baz" || p.BaseFileType == "Karsi Baz"))
                .Select(p => p.Id)
                .ToListAsync();

            // Tarih filtresi değerlerini önceden parse et (LINQ içinde erişilemeyebilir)
            TimeSpan? startTime = null, endTime = null;
            // Times are parsed only when the filter is on; otherwise both stay null and no
            // time-of-day check can happen.
            if (IsDateFilterEnabled)
            {
                startTime = ParseTimeText(StartTimeText);
                endTime = ParseTimeText(EndTimeText);
            }

            // GSM, GPRS ve WAP verileri — GERÇEK baz istasyonu alanlarıyla
            var gsmQuery = _dbContext.GsmCalls.AsNoTracking()
                .Where(c => c.PhoneNumber != null
                    && allVariations.Contains(c.PhoneNumber)
                    && !string.IsNullOrEmpty(c.BaseNumber));

            // With a project filter, rows whose ProjectId is null are dropped, whereas the Karşı
            // Baz exclusion below keeps such rows.
            if (projectIds != null)
                gsmQuery = gsmQuery.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));

            // KarşıBaz projelerine ait kayıtları ANALİZ DIŞI bırak — aksi halde
            // "karşı tarafın baz istasyonu" da sanki abonenin ortak bazı gibi görünür.
            if (karsiBazProjIds.Count > 0)
                gsmQuery = gsmQuery.Where(c =>
                    c.ProjectId == null ||
                    !karsiBazProjIds.Contains(c.ProjectId.Value));

            // BATCH: Projection — only selected fields (performance optimization)
            var gsmCalls = await gsmQuery.Select(c => new { c.PhoneNumber, c.BaseNumber, c.BaseNo, c.BaseCity, c.BaseDistrict, c.BaseAddress, c.CallDate }).ToListAsync();

            // GPRS records go through the same variation, project and Karşı Baz filters as the GSM
            // query.
            var internetGprsQuery = _dbContext.InternetGprs.AsNoTracking()
                .Where(g => g.PhoneNumber != null
                    && allVariations.Contains(g.PhoneNumber)
                    && !string.IsNullOrEmpty(g.BaseNumber));

            if (projectIds != null)
                internetGprsQuery = internetGprsQuery.Where(g => g.ProjectId != null && projectIds.Contains(g.ProjectId.Value));

            if (karsiBazProjIds.Count > 0)
                internetGprsQuery = internetGprsQuery.Where(g =>
                    g.ProjectId == null ||
                    !karsiBazProjIds.Contains(g.ProjectId.Value));

            // AccessDate is projected under its own name here and renamed to Date only when the
            // sources are merged.
            var internetGprsRecords = await internetGprsQuery.Select(g => new { g.PhoneNumber, g.BaseNumber, g.BaseNo, g.BaseCity, g.BaseDistrict, g.BaseAddress, AccessDate = g.AccessDate }).ToListAsync();

            var internetWapQuery = _dbContext.InternetWap.AsNoTracking()
                .Where(w => w.PhoneNumber != null
                    && allVariations.Contains(w.PhoneNumber)
                    && !string.IsNullOrEmpty(w.BaseNumber));

            if (projectIds != null)
                internetWapQuery = internetWapQuery.Where(w => w.ProjectId != null && projectIds.Contains(w.ProjectId.Value));

            if (karsiBazProjIds.Count > 0)
                internetWapQuery = internetWapQuery.Where(w =>
                    w.ProjectId == null ||
                    !karsiBazProjIds.Contains(w.ProjectId.Value));

            // WAP records use the same filters, so all three sources share the same scope before
            // merging.
            var internetWapRecords = await internetWapQuery.Select(w => new { w.PhoneNumber, w.BaseNumber, w.BaseNo, w.BaseCity, w.BaseDistrict, w.BaseAddress, AccessDate = w.AccessDate }).ToListAsync();

            // Tüm aramaları birleştir (IntAs bu analiz için CDR gibi davranır)
            var allCalls = gsmCalls.Select(c => new { c.PhoneNumber, c.BaseNumber, c.BaseNo, c.BaseCity, c.BaseDistrict, c.BaseAddress, Date = c.CallDate }).ToList()
                .Concat(internetGprsRecords.Select(g => new { g.PhoneNumber, g.BaseNumber, g.BaseNo, g.BaseCity, g.BaseDistrict, g.BaseAddress, Date = g.AccessDate }))
                .Concat(internetWapRecords.Select(w => new { w.PhoneNumber, w.BaseNumber, w.BaseNo, w.BaseCity, w.BaseDistrict, w.BaseAddress, Date = w.AccessDate }))
                .ToList();

            // Tarih filtresini uygula
            if (IsDateFilterEnabled)
            {
                // With the filter enabled but neither date set, no rows are filtered at all, even
                // if time texts are filled in.
                if (StartDate.HasValue || EndDate.HasValue)
                {
                    allCalls = allCalls.Where(c =>
                    {
                        // While the filter applies, a record whose date text cannot be parsed is
                        // excluded rather than kept.
                        if (!ProjectDateHelper.TryParseDateTime(c.Date, out var callDateTime)) return false;

                        // Tarih ve saat aralıklarını kontrol et
                        if (StartDate.HasValue)
                        {
                            // The start time is only compared on the start day itself; later days
                            // pass at any hour.
                            var callDateOnly = callDateTime.Date;
                            if (callDateOnly < StartDate.Value.Date) return false;

                            // Başlangıç tarihi aynı günse, saatleri de kontrol et
                            if (callDateOnly == StartDate.Value.Date && startTime.HasValue)
                            {
                                var callTime = callDateTime.TimeOfDay;
                                // Example: start date day 10 with start time 08:00 drops a day 10
                                // record at 07:59, but keeps a day 11 record at 07:59.
                                if (callTime < startTime.Value) return false;
                            }
                        }

                        if (EndDate.HasValue)
                        {
                            var callDateOnly = callDateTime.Date;
                            // The end side mirrors the start: days after EndDate are dropped, and
                            // the end time is checked only on the end day.
                            if (callDateOnly > EndDate.Value.Date) return false;

                            // Bitiş tarihi aynı günse, saatleri de kontrol et
                            if (callDateOnly == EndDate.Value.Date && endTime.HasValue)
                            {
                                var callTime = callDateTime.TimeOfDay;
                                // A record exactly at the end time passes, so both boundaries are
                                // inclusive.
                                if (callTime > endTime.Value) return false;
                            }
                        }

                        // Reaching here means the record's date lies inside whichever bounds were
                        // set.
                        return true;
                    }).ToList();
                }
            }

            // Seçili abonelerin telefon numaralarını normalize et (mapping için)
            var selectedPhoneMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Maps each normalized number back to the number the subscriber was selected with; two
            // subscribers that normalize alike collapse to the last one.
            foreach (var sub in selectedSubs)
            {
                // Numbers that normalize to empty get no map entry, so their records can never be
                // counted.
                var normalized = Helpers.PhoneNumberHelper.NormalizePhoneNumber(sub.PhoneNumber);
                if (!string.IsNullOrEmpty(normalized))
                    selectedPhoneMap[normalized] = sub.PhoneNumber; // normalize -> original phone
            }

            // Her baz numarası için hangi abonelerin kullandığını hesapla
            // Key: BaseNumber, Value: Usage count per subscriber
            var baseNumberUsage = new Dictionary<string, (string BaseNumber, string BaseCity, string BaseDistrict, string BaseAddress, Dictionary<string, int> UsageBySubscriber)>(StringComparer.OrdinalIgnoreCase);
            
            // Each merged record adds one use to its base number for the subscriber it belongs to.
            foreach (var call in allCalls)
            {
                var normPhone = Helpers.PhoneNumberHelper.NormalizePhoneNumber(call.PhoneNumber);
                
                string? matchedSubPhone = null;
                // A record matched by a variation in the database still has to normalize to a
                // selected subscriber's key, or it is skipped.
                if (string.IsNullOrEmpty(normPhone) || !selectedPhoneMap.TryGetValue(normPhone, out matchedSubPhone))
                    continue;
                
                // Prefers the record's own BaseNo, trimmed, and otherwise extracts a base number
                // from the raw BaseNumber text.
                var baseNo = !string.IsNullOrWhiteSpace(call.BaseNo)
                    ? call.BaseNo.Trim()
                    : Helpers.BaseStationFilterHelper.ExtractValidBaseNumber(call.BaseNumber);

                // When no base number can be found, the trimmed raw BaseNumber itself becomes the
                // grouping key.
                var baseNumber = string.IsNullOrWhiteSpace(baseNo) ? (call.BaseNumber?.Trim() ?? string.Empty) : baseNo;
                
                // MAP KALİTESİ: baz istasyonu bilinmiyor / asil_acik_hucum / AMA / eksik-bozuk satırları atla.
                // Aksi halde "Bilinmiyor", "asil_acik_hucum", "1000d1d2" gibi değerler ortak baz diye sayılıyordu.
                if (Helpers.BaseStationFilterHelper.IsInvalidBaseStation(baseNumber)
                    || Helpers.BaseStationFilterHelper.IsInvalidBaseStation(call.BaseNumber))
                {
                    // Both the chosen key and the raw BaseNumber are checked, and either one being
                    // invalid drops the record.
                    continue;
                }

                // Keys compare case-insensitively, so base numbers differing only in letter case
                // are grouped together.
                if (!baseNumberUsage.TryGetValue(baseNumber, out var existing))
                {
                    // The first record for a base supplies the display values; a null raw
                    // BaseNumber falls back to the key.
                    existing = (
                        call.BaseNumber?.Trim() ?? baseNumber,
                        call.BaseCity?.Trim() ?? string.Empty,
                        call.BaseDistrict?.Trim() ?? string.Empty,
                        call.BaseAddress?.Trim() ?? string.Empty,
                        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                    );
                }
                else
                {
                    // Daha uzun (hex, parantezli dahil) varyasyonu tercih et, boş konum alanlarını doldur
                    existing = (
                        call.BaseNumber != null && call.BaseNumber.Length > existing.BaseNumber.Length ? call.BaseNumber.Trim() : existing.BaseNumber,
                        string.IsNullOrWhiteSpace(existing.BaseCity) ? (call.BaseCity?.Trim() ?? string.Empty) : existing.BaseCity,
                        string.IsNullOrWhiteSpace(existing.BaseDistrict) ? (call.BaseDistrict?.Trim() ?? string.Empty) : existing.BaseDistrict,
                        string.IsNullOrWhiteSpace(existing.BaseAddress) ? (call.BaseAddress?.Trim() ?? string.Empty) : existing.BaseAddress,
                        existing.UsageBySubscriber);
                }
                
                // Uses are counted per original selected number, so the inner dictionary's size is
                // the count of distinct subscribers seen at this base.
                existing.UsageBySubscriber[matchedSubPhone] = existing.UsageBySubscriber.TryGetValue(matchedSubPhone, out var count) ? count + 1 : 1;
                // The entry is a value tuple, so the rebuilt tuple must be written back for the
                // longer BaseNumber and filled location fields to persist.
                baseNumberUsage[baseNumber] = existing;
            }
            
            // En az 2 aboneden geçen baz istasyonlarını filtrele
            var commonBaseStations = baseNumberUsage
                .Where(kv => kv.Value.UsageBySubscriber.Count >= 2)
                .Select(kv => new CommonBaseStationItem
                {
                    BaseNo = kv.Key,
                    BaseNumber = kv.Value.BaseNumber,
                    BaseCity = kv.Value.BaseCity,
                    BaseDistrict = kv.Value.BaseDistrict,
                    BaseAddress = kv.Value.BaseAddress,
                    MatchingSubscriberCount = kv.Value.UsageBySubscriber.Count,
                    TotalUsageCount = kv.Value.UsageBySubscriber.Values.Sum(),
                    UsageCountsBySubscriber = kv.Value.UsageBySubscriber
                })
                .OrderByDescending(b => b.MatchingSubscriberCount)
                .ThenByDescending(b => b.TotalUsageCount)
                .ToList();

            // The list holds bases used by two or more distinct subscribers, ordered by subscriber
            // count and then total uses. For example, a base used 5 times by 3 subscribers
            // outranks one used 40 times by 2.
            Serilog.Log.Information("Ortak baz analizi tamamlandı: {Count} ortak baz", commonBaseStations.Count);

            // Yeni sekme aç (sonuçlar sağda görünsün)
            OpenCommonBaseStationsTab(commonBaseStations, selectedSubs);

            // This status is set after the tab opens, so it reports the same count that was
            // logged.
            StatusMessage = $"✅ Ortak baz analizi tamamlandı: {commonBaseStations.Count} ortak baz bulundu";
            }
            catch (Exception ex)
            {
                // Any failure in the query or aggregation is logged with its exception, shown in
                // the status bar and reported in a modal error dialog.
                Log.Error(ex, "Ortak baz analizi sırasında hata oluştu");
                StatusMessage = $"Hata: {ex.Message}";
                System.Windows.MessageBox.Show($"Ortak baz analizi sırasında hata oluştu:\n\n{ex.Message}", "Hata", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        finally
        {
            // Runs on both success and failure, so the loading indicator never stays on after an
            // attempt.
            IsLoading = false;
        }
    }
}
