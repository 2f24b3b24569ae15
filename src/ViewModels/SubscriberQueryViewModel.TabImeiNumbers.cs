using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GartaTro.UI.Models;
using GartaTro.UI.Services;
using GartaTro.UI.Services.ContactAnalysis;
using GartaTro.UI.Helpers;
using GartaTro.UI.Messages;
using CommunityToolkit.Mvvm.Messaging;
using Serilog;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Spreadsheet;
using Point = System.Windows.Point;

namespace GartaTro.UI.ViewModels
{
    /// <summary>
    /// Tab-based Abone Sorgu ViewModel - her tab ayrı state ve filtre paneli tutar
    /// </summary>
    public partial class SubscriberQueryViewModel : ObservableObject, IRecipient<DateFilterChangedMessage>
    {
        
        /// <summary>
        /// Verilen tab'daki telefon numarasına ait tüm IMEI numaralarını yükler (GSM + GPRS + WAP)
        /// </summary>

        private async Task LoadTabImeiNumbersAsync(SubscriberTabItem tabItem)
        {
            try
            {
                // Records may store the same number in different formats, so every variation is
                // matched to avoid missing rows.
                var phoneVariations = SubscriberLookupService.GetPhoneNumberVariations(tabItem.PhoneNumber);
                List<int>? projectIds = null;
                // With no current project name the query spans all projects. A name that matches
                // no project gives an empty list, so the filters below match no records.
                if (!string.IsNullOrEmpty(CurrentProjectName))
                {
                    projectIds = await _dbContext.Projects.Where(p => p.ProjectName == CurrentProjectName).Select(p => p.Id).ToListAsync();
                }

                // 1. GSM - IMEI boş, "0" veya "000000" ile başlayan değilse al
                var cdrAll = _dbContext.GsmCalls
                    .Where(c => phoneVariations.Contains(c.PhoneNumber) && 
                                !string.IsNullOrEmpty(c.IMEI) &&
                                c.IMEI != "0" &&
                                c.IMEI.Length >= 12 && c.IMEI.Length <= 18 &&
                                !c.IMEI.StartsWith("000000"));
                // Rows without a ProjectId are excluded only when a project filter applies.
                if (projectIds != null)
                    cdrAll = cdrAll.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
                
                // Each source is materialized separately because the three tables have different
                // date columns; they are combined in memory.
                var gsmData = await cdrAll.Select(c => new { c.IMEI, Date = c.CallDate }).ToListAsync();

                // 2. GPRS - IMEI kontrolü
                var gprsAll = _dbContext.InternetGprs
                    .Where(c => phoneVariations.Contains(c.PhoneNumber) &&
                                !string.IsNullOrEmpty(c.IMEI) &&
                                c.IMEI != "0" &&
                                c.IMEI.Length >= 12 && c.IMEI.Length <= 18 &&
                                !c.IMEI.StartsWith("000000"));
                if (projectIds != null)
                    gprsAll = gprsAll.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
                
                var gprsData = await gprsAll.Select(c => new { c.IMEI, Date = c.AccessDate }).ToListAsync();

                // 3. WAP - IMEI kontrolü
                var wapAll = _dbContext.InternetWap
                    .Where(c => phoneVariations.Contains(c.PhoneNumber) &&
                                !string.IsNullOrEmpty(c.IMEI) &&
                                c.IMEI != "0" &&
                                c.IMEI.Length >= 12 && c.IMEI.Length <= 18 &&
                                !c.IMEI.StartsWith("000000"));
                if (projectIds != null)
                    wapAll = wapAll.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));

                var wapData = await wapAll.Select(c => new { c.IMEI, Date = c.AccessDate }).ToListAsync();

                // Birleştir ve sadece geçerli fiziksel IMEI'leri filtrele
                var allImeiRecords = gsmData.Concat(gprsData).Concat(wapData)
                    .AsEnumerable()
                    .Where(r => ImeiValidationHelper.IsValidPhysicalImei(r.IMEI))
                    .ToList();

                // 🚨 Tarih Filtresi Kontrolü (Telefon numarası altındaki IMEI'ler için)
                if (IsDateFilterEnabled && (StartDate.HasValue || EndDate.HasValue))
                {
                    // Parsed once outside the per-record lambda so the text is not re-parsed for
                    // each record.
                    var startTime = ParseTimeText(StartTimeText);
                    var endTime = ParseTimeText(EndTimeText);

                    // Records whose Date string does not parse are dropped whenever the filter is
                    // on, so unparsable dates never count toward usage.
                    allImeiRecords = allImeiRecords.Where(r => 
                    {
                        if (!DateTime.TryParse(r.Date, out var recordDate))
                            return false;
                        
                        // Başlangıç tarihi kontrolü
                        bool isAfterStart = true;
                        if (StartDate.HasValue)
                        {
                            // StartDate is compared with the full record timestamp. EndDate is
                            // compared by calendar date, so the whole end day passes that test
                            // before the time check runs.
                            isAfterStart = recordDate >= StartDate.Value;
                            // The time window is checked against the time of day on every date,
                            // not only on the first and last day. With start 08:00 and end 17:00,
                            // a record at 20:00 on any date is excluded.
                            if (isAfterStart && startTime != TimeSpan.Zero)
                            {
                                isAfterStart = recordDate.TimeOfDay >= startTime;
                            }
                        }

                        // Bitiş tarihi kontrolü
                        bool isBeforeEnd = true;
                        if (EndDate.HasValue)
                        {
                            isBeforeEnd = recordDate.Date <= EndDate.Value.Date;
                            if (isBeforeEnd && endTime != TimeSpan.Zero)
                            {
                                isBeforeEnd = recordDate.TimeOfDay <= endTime;
                            }
                        }

                        return isAfterStart && isBeforeEnd;
                    }).ToList();
                }

                // IMEI'ye göre grupla ve kullanım sayılarını hesapla
                var imeiGroups = allImeiRecords
                    .GroupBy(c => c.IMEI.Trim())
                    .Select(g => new { 
                        IMEI = g.Key, 
                        Count = g.Count() 
                    })
                    .OrderByDescending(i => i.Count)
                    .ToList();

                // Tab özelindeki IMEI listesine ekle
                tabItem.ImeiNumbers.Clear();
                // Groups are added in descending count order, so the most used IMEI appears first
                // in the tab.
                foreach (var imeiGroup in imeiGroups)
                {
                    tabItem.ImeiNumbers.Add(new ImeiDisplayItem
                    {
                        IMEI = imeiGroup.IMEI,
                        UsageCount = imeiGroup.Count
                    });
                }

                Log.Debug("Tab IMEI numaraları yüklendi (GSM/GPRS/WAP): {Count} IMEI", 
                    tabItem.ImeiNumbers.Count);
            }
            catch (Exception ex)
            {
                // Errors are only logged. The list may already have been cleared, so the tab can
                // show an empty IMEI list after a failure.
                Log.Error(ex, "Tab IMEI numaraları yüklenirken hata oluştu");
            }
        }

    }
}
