/*
 * Turns date strings in several text shapes, and Excel serial numbers, into DateTime values, and
 * builds sort keys, min/max pairs and range checks on top of that one parser. TryParseDateTime is
 * the shared entry point: the other methods pass raw strings through it and switch to fallback
 * behaviour when it returns false. GetProjectDateRangeAsync works out a project's date range from
 * the database in stages. It uses the stored query dates first, then metadata read from the
 * project's Excel file, then a sample of call records. It can also write the Excel dates back onto
 * the project row. The two static fields are built once and only read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Strings;
using GartaTro.UI.Models;
using GartaTro.UI.Services;
using GartaTro.UI.Services.Excel;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace GartaTro.UI.Helpers;

public static class ProjectDateHelper
{
    /// <summary>
    /// TrCulture is the culture for the second loose parse, after the exact formats fail and before
    /// the invariant culture is tried.
    /// </summary>
    private static readonly CultureInfo TrCulture = new(StringTable.lsv());
    
    /// <summary>
    /// Patterns for TryParseExact with the invariant culture; they are consulted only after the
    /// hand-written fixed-position parsers have not returned.
    /// </summary>
    private static readonly string[] _formats = new[]
    {
        StringTable.CachedString621(), StringTable.CachedString622(), StringTable.CachedString496(), StringTable.CachedString623(), StringTable.CachedString625(),
        StringTable.njm(), StringTable.njo(), StringTable.njp(), StringTable.njr(), StringTable.njs(), StringTable.nju(),
        StringTable.nkl(), StringTable.nkm(), StringTable.nkn(), StringTable.nko(), StringTable.nkp(), StringTable.nkq(), StringTable.nkr(), StringTable.nks(), StringTable.nkt(), StringTable.nku(),
    };

    /// <summary>
    /// Tarih değerinden kronolojik sıralama anahtarı üretir.
    /// Parse (<see cref="TryParseDateTime"/>) başarısızsa <paramref name="invalidFallback"/>, o da yoksa DateTime.MaxValue döner.
    /// </summary>
    public static DateTime GetChronologicalKey(string? dateStr, DateTime? invalidFallback = null)
    {
        // Null or whitespace input always fails to parse, so it gets invalidFallback or
        // DateTime.MaxValue; in an ascending sort such values land after every real date unless a
        // fallback says otherwise.
        if (TryParseDateTime(dateStr, out var dt))
        {
            return dt;
        }
        return invalidFallback ?? DateTime.MaxValue;
    }
    
    /// <summary>
    /// Min/Max tarih hesaplama. Parse edilemeyen değerler için ordinal string karşılaştırmasına düşer.
    /// </summary>
    public static (string? min, string? max) GetChronologicalMinMax(IEnumerable<string?>? dateStrings)
    {
        if (dateStrings == null) return (null, null);

        // The sentinels start at the opposite extremes so the first parsed date replaces both.
        var pMin = DateTime.MaxValue;
        var pMax = DateTime.MinValue;
        // The raw pair keeps the trimmed input text of the earliest and latest parsed dates, so
        // the result echoes the caller's own strings rather than reformatting them; the f pair
        // ranks unparseable strings by ordinal order.
        string? rawMin = null, rawMax = null;
        string? fMin = null, fMax = null;

        foreach (var s in dateStrings)
        {
            if (string.IsNullOrWhiteSpace(s)) continue;
            var trimmed = s.Trim();

            if (TryParseDateTime(trimmed, out var dt))
            {
                // Strict comparisons keep the first occurrence on ties: "2024-01-05" followed by
                // "05.01.2024" parse to the same day, and the first string is returned.
                if (dt < pMin) { pMin = dt; rawMin = trimmed; }
                if (dt > pMax) { pMax = dt; rawMax = trimmed; }
            }
            else
            {
                if (fMin == null || string.CompareOrdinal(trimmed, fMin) < 0) fMin = trimmed;
                if (fMax == null || string.CompareOrdinal(trimmed, fMax) > 0) fMax = trimmed;
            }
        }

        // Each side falls back to the ordinal pick only when no string parsed, so in mixed input
        // unparseable strings are ignored; null, empty or all-blank input gives (null, null).
        return (rawMin ?? fMin, rawMax ?? fMax);
    }
    
    /// <summary>
    /// Tarih/saat aralığında olup olmadığını kontrol eder (null = sınırsız).
    /// </summary>
    public static bool IsWithinDateRange(
        string? dateStr,
        DateTime? startDate,
        DateTime? endDate,
        TimeSpan? startTime = null,
        TimeSpan? endTime = null)
    {
        // With no bounds at all, every value passes, even one that cannot be parsed.
        if (!startDate.HasValue && !endDate.HasValue && !startTime.HasValue && !endTime.HasValue)
            return true;

        // Once any bound is set, an unparseable value is excluded.
        if (!TryParseDateTime(dateStr, out var dt))
            return false;

        if (startDate.HasValue && dt.Date < startDate.Value.Date)
            return false;
        // Only startDate set makes the range that single day: start 10 March with value 11 March
        // is rejected. Only endDate set leaves no lower bound.
        var effectiveEnd = endDate ?? startDate;
        if (effectiveEnd.HasValue && dt.Date > effectiveEnd.Value.Date)
            return false;
        // Time bounds are checked against the time of day on every date, not only at the range
        // edges. With 08:00–18:00 over three days, evenings on the middle day are excluded too. If
        // startTime is later than endTime, the window spans midnight.
        return DateHelper.IsTimeInRange(dt.TimeOfDay, startTime, endTime);
    }
    
    /// <summary>
    /// Tarih string'ini DateTime'a parse eder (c# span kısayolları ve broken Excel formatları).
    /// </summary>
    public static bool TryParseDateTime(string? dateStr, out DateTime result)
    {
        // Every false return leaves result at DateTime.MinValue, because the framework Try methods
        // also reset it to default on failure.
        result = DateTime.MinValue;
        if (string.IsNullOrWhiteSpace(dateStr))
            return false;

        // Trimming lets padded input pass the fixed-length checks below.
        var span = dateStr.AsSpan().Trim();
        
        // 1. Standart String Parse (DD.MM.YYYY - Ana Hedef)
        if (span.Length == 19 && (span[2] == '.' || span[2] == '/') && (span[5] == '.' || span[5] == '/') && span[10] == ' ' && span[13] == ':' && span[16] == ':')
        {
            // Separator positions are fixed: "05.03.2024 14:30:00" has them at indexes 2, 5, 10,
            // 13 and 16. Day comes first and '.' and '/' are interchangeable, so "03/05/2024" is
            // read as 3 May.
            if (int.TryParse(span[0..2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int taD) &&
                int.TryParse(span[3..5], NumberStyles.Integer, CultureInfo.InvariantCulture, out int taM) &&
                int.TryParse(span[6..10], NumberStyles.Integer, CultureInfo.InvariantCulture, out int taY) &&
                int.TryParse(span[11..13], NumberStyles.Integer, CultureInfo.InvariantCulture, out int taH) &&
                int.TryParse(span[14..16], NumberStyles.Integer, CultureInfo.InvariantCulture, out int taMn) &&
                int.TryParse(span[17..19], NumberStyles.Integer, CultureInfo.InvariantCulture, out int taS))
            {
                // The constructor throws for impossible values such as day 31 of month 04; the
                // empty catch lets the input continue to the later parsers instead of failing
                // here.
                try { result = new DateTime(taY, taM, taD, taH, taMn, taS); return true; } catch { }
            }
        }
        else if (span.Length == 10 && (span[2] == '.' || span[2] == '/') && (span[5] == '.' || span[5] == '/'))
        {
            // Date-only day-first form; the time is midnight.
            if (int.TryParse(span[0..2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int d) &&
                int.TryParse(span[3..5], NumberStyles.Integer, CultureInfo.InvariantCulture, out int m) &&
                int.TryParse(span[6..10], NumberStyles.Integer, CultureInfo.InvariantCulture, out int y))
            {
                try { result = new DateTime(y, m, d); return true; } catch { }
            }
        }
        
        // 2. Standart DB Parse (YYYY-MM-DD - ISO)
        if (span.Length == 19 && span[4] == '-' && span[7] == '-' && span[10] == ' ' && span[13] == ':' && span[16] == ':')
        {
            // Year-first form "2024-03-05 14:30:00". The separator checks cannot match the same
            // string as the day-first branch, so this only helps dash-separated input.
            if (int.TryParse(span[0..4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int isoY) &&
                int.TryParse(span[5..7], NumberStyles.Integer, CultureInfo.InvariantCulture, out int isoM) &&
                int.TryParse(span[8..10], NumberStyles.Integer, CultureInfo.InvariantCulture, out int isoD) &&
                int.TryParse(span[11..13], NumberStyles.Integer, CultureInfo.InvariantCulture, out int isoH) &&
                int.TryParse(span[14..16], NumberStyles.Integer, CultureInfo.InvariantCulture, out int isoMn) &&
                int.TryParse(span[17..19], NumberStyles.Integer, CultureInfo.InvariantCulture, out int isoS))
            {
                try { result = new DateTime(isoY, isoM, isoD, isoH, isoMn, isoS); return true; } catch { }
            }
        }
        else if (span.Length == 10 && span[4] == '-' && span[7] == '-')
        {
            if (int.TryParse(span[0..4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int isoY) &&
                int.TryParse(span[5..7], NumberStyles.Integer, CultureInfo.InvariantCulture, out int isoM) &&
                int.TryParse(span[8..10], NumberStyles.Integer, CultureInfo.InvariantCulture, out int isoD))
            {
                // Date-only year-first form, giving midnight.
                try { result = new DateTime(isoY, isoM, isoD); return true; } catch { }
            }
        }

        // 3. Exact / Fallback string parsing
        var strSpan = span.ToString();
        // The first success wins, in the order exact formats, then TrCulture, then invariant
        // culture, so an ambiguous string takes the earliest interpretation.
        if (DateTime.TryParseExact(strSpan, _formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            return true;
            
        if (DateTime.TryParse(strSpan, TrCulture, DateTimeStyles.None, out result))
            return true;
            
        if (DateTime.TryParse(strSpan, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            return true;
        
        // 4. OLE Automation Date (Excel Double - 20000 to 80000)
        if (double.TryParse(strSpan, NumberStyles.Any, CultureInfo.InvariantCulture, out var doubleDate))
        {
            // Only serials strictly between 20000 and 80000 become dates, so smaller or larger
            // numbers still return false. The fraction is time of day: 45000.5 gives 12:00 on
            // serial day 45000.
            if (doubleDate > 20000 && doubleDate < 80000) // Excel aralığı (Yaklaşık 1955 - 2118 yılları arası)
            {
                try 
                { 
                    result = DateTime.FromOADate(doubleDate); 
                    return true; 
                } catch { }
            }
        }

        return false;
    }

    /// <summary>
    /// Proje tarih aralığını veritabanı sorgusundan döner.
    /// Öncelik sırası: 1. Proje sorgu tarihleri → 2. Excel dosya metadata → 3. CDR seti.
    /// </summary>
    public static async Task<(DateTime? CdrStart, DateTime? CdrEnd)> GetProjectDateRangeAsync(
        HtsDbContext dbContext,
        string projectName)
    {
        // Any exception outside the Excel block, from a query or otherwise, is logged as a warning
        // with the project name and yields (null, null).
        try
        {
            DateTime? minDate = null;
            DateTime? maxDate = null;
            
            // NoTracking kullanarak sorgu tarih alanlarını oku.
            var query = dbContext.Projects.AsNoTracking();
            // A blank name applies no filter, so the range spans every project.
            if (!string.IsNullOrWhiteSpace(projectName))
            {
                query = query.Where(p => p.ProjectName == projectName);
            }
            var projectsList = await query.ToListAsync();

            foreach (var p in projectsList)
            {
                // The earliest start and latest end across matching projects are kept, truncated
                // to the date; an unparseable stored value is skipped as if empty.
                if (!string.IsNullOrEmpty(p.QueryStartDate) && TryParseDateTime(p.QueryStartDate, out var qStart))
                {
                    if (!minDate.HasValue || qStart < minDate.Value) minDate = qStart.Date;
                }
                if (!string.IsNullOrEmpty(p.QueryEndDate) && TryParseDateTime(p.QueryEndDate, out var qEnd))
                {
                    if (!maxDate.HasValue || qEnd > maxDate.Value) maxDate = qEnd.Date;
                }
            }

            // Sorgu tarihleri eksikse, Excel dosyasının kendi metadata sini oku.
            if ((!minDate.HasValue || !maxDate.HasValue) && projectsList.Count > 0)
            {
                // Only the first project whose file exists on disk is read. Its dates can also
                // widen a bound already found from the query dates.
                var firstWithFile = projectsList.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.FilePath) && File.Exists(p.FilePath));
                if (firstWithFile != null)
                {
                    try
                    {
                        var excelService = new ExcelReaderService();
                        var workbook = await excelService.ReadWorkbookAsync(firstWithFile.FilePath, default, 85);
                        var meta = excelService.ExtractFileMetadata(workbook);
                        // A missing metadata entry gives the default, which the blank checks then
                        // skip.
                        var metaStart = meta.GetValueOrDefault(StringTable.GetStringSlot2945());
                        var metaEnd = meta.GetValueOrDefault(StringTable.GetStringSlot2946());

                        if (!string.IsNullOrWhiteSpace(metaStart) && TryParseDateTime(metaStart, out var start))
                        {
                            if (!minDate.HasValue || start.Date < minDate.Value) minDate = start.Date;
                        }
                        if (!string.IsNullOrWhiteSpace(metaEnd) && TryParseDateTime(metaEnd, out var end))
                        {
                            if (!maxDate.HasValue || end.Date > maxDate.Value) maxDate = end.Date;
                        }

                        // Excel'den tarih okunduysa, o değerleri de projemize mühürle.
                        if (!string.IsNullOrWhiteSpace(metaStart) || !string.IsNullOrWhiteSpace(metaEnd))
                        {
                            // This query is tracked, unlike the read above, so that the
                            // assignments below are saved. Only the project whose file was read
                            // is patched.
                            var projectsToPatch = await dbContext.Projects.Where(p => p.Id == firstWithFile.Id).ToListAsync();
                            // Only empty fields are filled, so stored query dates are never
                            // overwritten. The raw metadata text is stored as is, and
                            // SaveChangesAsync runs only if something was assigned.
                            var patched = false;
                            foreach(var pj in projectsToPatch)
                            {
                                if (string.IsNullOrWhiteSpace(pj.QueryStartDate) && !string.IsNullOrWhiteSpace(metaStart)) { pj.QueryStartDate = metaStart; patched = true; }
                                if (string.IsNullOrWhiteSpace(pj.QueryEndDate) && !string.IsNullOrWhiteSpace(metaEnd)) { pj.QueryEndDate = metaEnd; patched = true; }
                            }
                            if (patched) await dbContext.SaveChangesAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Excel failures are logged at Debug and swallowed, so the call-record
                        // fallback below still runs.
                        Log.Debug(ex, StringTable.GetStringSlot2947());
                    }
                }
            }

            // Fallback: Metadata yine de okunamadıysa DB üzerindeki CDR taranabilir alanları (Strict Count: 250).
            if (!minDate.HasValue || !maxDate.HasValue)
            {
                // If no project matched, the id list is empty and the project filter is skipped,
                // so calls from all projects are sampled.
                var projectIds = projectsList.Select(p => p.Id).ToList();
                var cdrQuery = dbContext.GsmCalls.AsNoTracking().Where(c => c.CallDate != null);
                if (projectIds.Count > 0)
                {
                    cdrQuery = cdrQuery.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
                }

                // Take(250) without OrderBy reads at most 250 call dates in whatever order the
                // database returns them; the range comes from those rows only.
                var dates = await cdrQuery.Select(c => c.CallDate).Take(250).ToListAsync();
                foreach (var dateStr in dates)
                {
                    if (TryParseDateTime(dateStr, out var d))
                    {
                        // Both bounds are compared even if only one was missing, so a sampled call
                        // can move a bound already set by the earlier stages.
                        if (!minDate.HasValue || d < minDate.Value) minDate = d.Date;
                        if (!maxDate.HasValue || d > maxDate.Value) maxDate = d.Date;
                    }
                }
            }

            // Each bound is a date at midnight, or null when no stage produced one.
            return (minDate, maxDate);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, StringTable.GetStringSlot2948(), projectName);
            return (null, null);
        }
    }
}
