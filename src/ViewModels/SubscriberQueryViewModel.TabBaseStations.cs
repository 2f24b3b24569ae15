/*
 * Builds the base-station usage list for one subscriber tab by counting how often each cell
 * identifier appears in the subscriber's own voice, GPRS and WAP records. All three database
 * queries use the same phone-number variations, the same optional project restriction and the same
 * exclusion of projects whose BaseFileType is either spelling of "Karşı Baz". Their rows are
 * merged in memory, cleaned, optionally filtered by date, then grouped and ranked by count before
 * they replace the tab's BaseStations collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;  // SADECE ICommand için
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ClosedXML.Excel;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models;
using GartaTro.UI.Messages;
using GartaTro.UI.Services;
using GartaTro.UI.Services.ContactAnalysis;
using GartaTro.UI.Views;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace GartaTro.UI.ViewModels
{
    /// <summary>
    /// 📞 GELİŞTİRİLMİŞ ABONE SORGULAMA VIEWMODEL
    /// </summary>
    public partial class SubscriberQueryViewModel : ObservableObject, IRecipient<DateFilterChangedMessage>
    {
        /// <summary>
        /// Counts each trimmed cell identifier across the three sources, so the same cell seen in
        /// voice and internet rows adds up to one total. Any exception is logged and not rethrown,
        /// so callers cannot tell a failed load from an empty one.
        /// </summary>
        private async Task LoadTabBaseStationsAsync(SubscriberTabItem tabItem)
        {
            try
            {
                // Telefon numarası varyasyonlarını al
                var phoneVariations = Services.ContactAnalysis.SubscriberLookupService.GetPhoneNumberVariations(tabItem.PhoneNumber);
                // A null list means no project restriction, so every project's records are
                // included. If a name is set but matches no project, the list is empty and no
                // records are returned.
                List<int>? projectIds = null;

                if (!string.IsNullOrEmpty(CurrentProjectName))
                {
                    // Matching is by exact project name, so several projects sharing that name all
                    // contribute their Ids.
                    projectIds = await _dbContext.Projects
                        .Where(p => p.ProjectName == CurrentProjectName)
                        .Select(p => p.Id)
                        .ToListAsync();
                }

                // 1) Arayan taraf: hedef numaradan yapılan aramaların hangi hücrelerden atıldığı
                IQueryable<CdrRecord> gsmCalls = _dbContext.GsmCalls
                    .Where(c => phoneVariations.Contains(c.PhoneNumber)
                                && (!string.IsNullOrEmpty(c.BaseNumber)
                                    || !string.IsNullOrEmpty(c.BaseNo)))
                    .Where(c => projectIds == null || (c.ProjectId != null && projectIds.Contains(c.ProjectId.Value)))
                    .Where(c => !_dbContext.Projects.Any(p => p.Id == c.ProjectId &&
                        p.BaseFileType != null &&
                        (p.BaseFileType == "Karşı Baz" || p.BaseFileType == "Karsi Baz")));

                // BaseNumber is preferred and BaseNo is used when BaseNumber is null or empty. The
                // earlier filter guarantees one of them is non-empty, but the chosen value can
                // still be whitespace, which is dropped later.
                var voice = await gsmCalls
                    .Select(c => new { Base = string.IsNullOrEmpty(c.BaseNumber) ? c.BaseNo : c.BaseNumber, Date = c.CallDate })
                    .ToListAsync();

                // 2) GPRS: Arayan tarafta hedef numaradan yapılan internet oturumlarının hücreleri
                var gprsData = await _dbContext.InternetGprs
                    .Where(c => phoneVariations.Contains(c.PhoneNumber)
                                && (!string.IsNullOrEmpty(c.BaseNumber)
                                    || !string.IsNullOrEmpty(c.BaseNo)))
                    .Where(c => projectIds == null || (c.ProjectId != null && projectIds.Contains(c.ProjectId.Value)))
                    .Where(c => !_dbContext.Projects.Any(p => p.Id == c.ProjectId &&
                        p.BaseFileType != null &&
                        (p.BaseFileType == "Karşı Baz" || p.BaseFileType == "Karsi Baz")))
                    .Select(c => new { Base = string.IsNullOrEmpty(c.BaseNumber) ? c.BaseNo : c.BaseNumber, Date = c.AccessDate })
                    .ToListAsync();

                // 3) WAP: Arayan tarafta hedef numaradan yapılan WAP oturumlarının hücreleri
                var wapData = await _dbContext.InternetWap
                    .Where(c => phoneVariations.Contains(c.PhoneNumber)
                                && (!string.IsNullOrEmpty(c.BaseNumber)
                                    || !string.IsNullOrEmpty(c.BaseNo)))
                    .Where(c => projectIds == null || (c.ProjectId != null && projectIds.Contains(c.ProjectId.Value)))
                    .Where(c => !_dbContext.Projects.Any(p => p.Id == c.ProjectId &&
                        p.BaseFileType != null &&
                        (p.BaseFileType == "Karşı Baz" || p.BaseFileType == "Karsi Baz")))
                    .Select(c => new { Base = string.IsNullOrEmpty(c.BaseNumber) ? c.BaseNo : c.BaseNumber, Date = c.AccessDate })
                    .ToListAsync();

                // Concat compiles only because all three projections have the same property names
                // and types. Whitespace-only identifiers and those the helper rejects are removed
                // here, before grouping.
                var allCalls = voice
                    .Concat(gprsData)
                    .Concat(wapData)
                    .Where(r => !string.IsNullOrWhiteSpace(r.Base) && !BaseStationFilterHelper.IsInvalidBaseStation(r.Base))
                    .AsEnumerable();

                // Date filtering runs in memory on the already loaded rows, and only when the
                // filter is enabled and at least one bound is set. A missing bound is passed to
                // the helper as null.
                if (IsDateFilterEnabled && (StartDate.HasValue || EndDate.HasValue))
                {
                    // The time texts are parsed once here rather than inside the lambda, so rows
                    // do not re-parse them.
                    var startTime = ParseTimeText(StartTimeText);
                    var endTime = ParseTimeText(EndTimeText);
                    allCalls = allCalls.Where(c => ProjectDateHelper.IsWithinDateRange(c.Date, StartDate, EndDate, startTime, endTime));
                }

                // Trimming merges identifiers that differ only by surrounding spaces. For example,
                // voice rows "A" and " A" plus a GPRS row "A" give A a count of 3.
                // OrderByDescending is stable, so equal counts keep the order in which they first
                // appeared, with voice rows first.
                var sortedData = allCalls
                    .GroupBy(c => c.Base!.Trim())
                    .Select(g => new { BaseNumber = g.Key, Count = g.Count() })
                    .OrderByDescending(b => b.Count)
                    .ToList();

                // The collection is cleared before refilling so that reloading the tab does not
                // duplicate entries. A failure before this point leaves the previous list in
                // place.
                tabItem.BaseStations.Clear();
                foreach (var item in sortedData)
                {
                    tabItem.BaseStations.Add(new BaseStationDisplayItem
                    {
                        BaseNumber = item.BaseNumber,
                        UsageCount = item.Count
                    });
                }

                Serilog.Log.Debug("Tab baz istasyonları yüklendi: {Count} baz (GSM+GPRS+WAP, Numara arayan tarafta)", tabItem.BaseStations.Count);
            }
            catch (Exception ex)
            {
                // The exception is swallowed after logging, so the tab shows whatever list it held
                // when the failure occurred.
                Serilog.Log.Error(ex, "Tab baz istasyonları yüklenirken hata oluştu");
            }
        }
    }
}
