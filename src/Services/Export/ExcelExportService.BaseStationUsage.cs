/*
 * Collects the base stations used by one subscriber across GSM call, GPRS and WAP records and
 * ranks them by how often they appear. The phone number is expanded into variations, and an
 * optional project name and file name narrow each of the three queries the same way. Rows from
 * projects whose base file type matches either of two excluded values are dropped. Each query is
 * projected to one shared shape and loaded into memory; the three lists are then joined, grouped
 * by base number and sorted by count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Strings;
using ClosedXML.Excel;
using GartaTro.UI.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace GartaTro.UI.Services.Export
{
    public partial class ExcelExportService
    {
        /// <summary>
        /// Tüm baz bilgilerini (CDR + GPRS + WAP) kullanım sayısına göre listeler
        /// </summary>
        public async Task<List<BaseStationUsageInfo>> GetAllBaseStationsWithUsageCountAsync(
            string? projectName = null,
            string? fileName = null,
            string? phoneNumber = null)
        {
            // The variations list is used in a Contains on each query, which EF Core turns into an
            // IN over the list, so a number stored in any of those forms matches.
            var phoneVariations = GartaTro.UI.Services.ContactAnalysis.SubscriberLookupService.GetPhoneNumberVariations(phoneNumber);

            // Null means no project filter at all. A name can belong to several projects, so every
            // id with that name is collected. An empty project name is treated like null.
            List<int>? projectsWithSameName = null;

            if (!string.IsNullOrEmpty(projectName))
            {
                // Bu isme sahip tüm projeleri bul
                projectsWithSameName = await _dbContext.Projects
                    .AsNoTracking()
                    .Where(p => p.ProjectName == projectName)
                    .Select(p => p.Id)
                    .ToListAsync();
            }

            // Hariç tutulacak baz dosyası türleri
            var excludedBaseFileType = StringTable.ExcludedBaseFileType();
            // Both values feed a NOT EXISTS subquery in all three queries. A row is kept when its
            // project has no BaseFileType or a different one, and also when the row has no
            // ProjectId, since no project id can equal null.
            var excludedBaseFileTypeAlt = StringTable.ExcludedBaseFileTypeAlt();

            // CDR baz bilgileri (GSM)
            var cdrQuery = _dbContext.GsmCalls
                .AsNoTracking()
                .Where(c => c.PhoneNumber != null && phoneVariations.Contains(c.PhoneNumber) &&
                           (!string.IsNullOrEmpty(c.BaseNo) || !string.IsNullOrEmpty(c.BaseNumber)))
                .Where(c => !_dbContext.Projects.Any(p => p.Id == c.ProjectId && p.BaseFileType != null &&
                           (p.BaseFileType == excludedBaseFileType || p.BaseFileType == excludedBaseFileTypeAlt)));

            // Dosya filtresi uygula
            if (!string.IsNullOrEmpty(fileName))
            {
                // Each optional Where is added before the query runs, so the filters combine with
                // AND in the SQL; an empty file name applies no filter.
                cdrQuery = cdrQuery.Where(c => c.FileName == fileName);
            }
            
            // Proje filtresi uygula
            if (projectsWithSameName != null)
            {
                // When the name matched no project, the list is empty and this filter matches
                // nothing, so no project is searched.
                cdrQuery = cdrQuery.Where(c => c.ProjectId != null && projectsWithSameName.Contains(c.ProjectId.Value));
            }

            // BaseNo wins over BaseNumber. A row with an empty but non-null BaseNo passes the
            // filter through BaseNumber and groups under BaseNumber.
            var cdrRecords = await cdrQuery
                .Select(c => new
                {
                    BaseNumber = !string.IsNullOrEmpty(c.BaseNo) ? c.BaseNo : (c.BaseNumber ?? "Unknown"),
                    BaseCity = c.BaseCity,
                    BaseDistrict = c.BaseDistrict,
                    BaseAddress = c.BaseAddress,
                    Date = c.CallDate,
                    Latitude = c.Latitude,
                    Longitude = c.Longitude
                })
                .ToListAsync();

            // GPRS baz bilgileri
            var gprsQuery = _dbContext.InternetGprs
                .AsNoTracking()
                .Where(g => g.PhoneNumber != null && phoneVariations.Contains(g.PhoneNumber) &&
                           (!string.IsNullOrEmpty(g.BaseNo) || !string.IsNullOrEmpty(g.BaseNumber)))
                .Where(g => !_dbContext.Projects.Any(p => p.Id == g.ProjectId && p.BaseFileType != null &&
                           (p.BaseFileType == excludedBaseFileType || p.BaseFileType == excludedBaseFileTypeAlt)));

            // Dosya filtresi uygula
            if (!string.IsNullOrEmpty(fileName))
            {
                gprsQuery = gprsQuery.Where(g => g.FileName == fileName);
            }
            
            // Proje filtresi uygula
            if (projectsWithSameName != null)
            {
                // Rows without a ProjectId are dropped whenever a project name is given.
                gprsQuery = gprsQuery.Where(g => g.ProjectId != null && projectsWithSameName.Contains(g.ProjectId.Value));
            }

            // GPRS rows take AccessDate as their Date, where CDR rows take CallDate.
            var gprsRecords = await gprsQuery
                .Select(g => new
                {
                    BaseNumber = !string.IsNullOrEmpty(g.BaseNo) ? g.BaseNo : (g.BaseNumber ?? "Unknown"),
                    BaseCity = g.BaseCity,
                    BaseDistrict = g.BaseDistrict,
                    BaseAddress = g.BaseAddress,
                    Date = g.AccessDate,
                    Latitude = g.Latitude,
                    Longitude = g.Longitude
                })
                .ToListAsync();

            // WAP baz bilgileri
            var wapQuery = _dbContext.InternetWap
                .AsNoTracking()
                .Where(w => w.PhoneNumber != null && phoneVariations.Contains(w.PhoneNumber) &&
                           (!string.IsNullOrEmpty(w.BaseNo) || !string.IsNullOrEmpty(w.BaseNumber)))
                .Where(w => !_dbContext.Projects.Any(p => p.Id == w.ProjectId && p.BaseFileType != null &&
                           (p.BaseFileType == excludedBaseFileType || p.BaseFileType == excludedBaseFileTypeAlt)));

            // Dosya filtresi uygula
            if (!string.IsNullOrEmpty(fileName))
            {
                wapQuery = wapQuery.Where(w => w.FileName == fileName);
            }
            
            // Proje filtresi uygula
            if (projectsWithSameName != null)
            {
                wapQuery = wapQuery.Where(w => w.ProjectId != null && projectsWithSameName.Contains(w.ProjectId.Value));
            }

            // This projection must keep the same property names, types and order as the CDR and
            // GPRS ones. C# then gives all three one anonymous type, which is what lets the later
            // Concat compile.
            var wapRecords = await wapQuery
                .Select(w => new
                {
                    BaseNumber = !string.IsNullOrEmpty(w.BaseNo) ? w.BaseNo : (w.BaseNumber ?? "Unknown"),
                    BaseCity = w.BaseCity,
                    BaseDistrict = w.BaseDistrict,
                    BaseAddress = w.BaseAddress,
                    Date = w.AccessDate,
                    Latitude = w.Latitude,
                    Longitude = w.Longitude
                })
                .ToListAsync();

            // Tüm baz bilgilerini birleştir ve kullanım sayısına göre grupla
            var allBases = cdrRecords.Concat(gprsRecords).Concat(wapRecords).ToList();

            // Grouping runs in memory over every loaded row. The descriptive fields and
            // FirstUsageDate come from the group's first row in concatenation order: CDR, then
            // GPRS, then WAP. Within each source that row follows database return order, since the
            // queries have no ordering. Example: base A appears three times in CDR and twice in
            // GPRS, so it gets UsageCount 5 and the city of its first CDR row. The sort is stable,
            // so groups with equal counts keep the order in which their base first appeared.
            var result = allBases
                .GroupBy(b => b.BaseNumber)
                .Select(g => new BaseStationUsageInfo
                {
                    BaseNumber = g.Key,
                    City = g.First().BaseCity,
                    District = g.First().BaseDistrict,
                    Address = g.First().BaseAddress,
                    FirstUsageDate = g.First().Date,
                    Latitude = g.First().Latitude,
                    Longitude = g.First().Longitude,
                    UsageCount = g.Count()
                })
                .OrderByDescending(b => b.UsageCount)
                .ToList();

            // A new list; it is empty when no row matched.
            return result;
        }
    }
}
