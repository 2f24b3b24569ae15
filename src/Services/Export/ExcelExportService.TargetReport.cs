/*
 * Builds an Excel workbook of one phone number's GSM calls, SMS messages and GPRS/WAP internet
 * records, saves it under the given folder and returns the saved path. The four record sets are
 * each loaded with the same filters: a match on the number's variations, plus an optional file
 * name and optional project. Each set is then sorted in memory by date and time. The calls sheet
 * is always written, while the SMS and internet sheets are only added when they have rows.
 * Failures are logged and rethrown.
 */
using ClosedXML.Excel;
using GartaTro.UI.Models;
using GartaTro.UI.Services.ContactAnalysis;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace GartaTro.UI.Services.Export;

/// <summary>
/// Excel Export Service - Belirli telefon numarası için tüm aktiviteleri Excel'e aktarır
/// Sheet'ler: GSM Aramaları, SMS, İnternet (GPRS/WAP)
/// </summary>
public partial class ExcelExportService
{
    /// <summary>
    /// Returns the full path of the saved .xlsx file; fileName and projectName only narrow the
    /// selected records and never change the output file's name.
    /// </summary>
    public async Task<string> GenerateTargetReportAsync(string targetPhoneNumber, string outputFolder, string? fileName = null, string? projectName = null)
    {
        Log.Information("📊 Excel raporu oluşturuluyor: {TargetPhoneNumber} ({ProjectName})", targetPhoneNumber, projectName);

        try
        {
            // This list is matched against PhoneNumber in all four queries below, so a record
            // stored under any of the returned forms is included.
            var targetVariations = SubscriberLookupService.GetPhoneNumberVariations(targetPhoneNumber);
            // Null means "no project filter", which is different from an empty list (a project
            // name that matched nothing).
            List<int>? allowedProjectIds = null;
            if (!string.IsNullOrEmpty(projectName))
            {
                // Every project with this exact name contributes its Id, so records from all
                // same-named projects are allowed.
                allowedProjectIds = await dbContext.Projects.AsNoTracking()
                    .Where(p => p.ProjectName == projectName)
                    .Select(p => p.Id)
                    .ToListAsync();
            }

            // Filters are chained onto the query before it runs, so the number, file and project
            // conditions must all hold.
            var gsmQuery = dbContext.GsmCalls.AsNoTracking()
                .Where(g => g.PhoneNumber != null && targetVariations.Contains(g.PhoneNumber));
            // A null or empty fileName applies no file filter, so records from every file are
            // taken.
            if (!string.IsNullOrEmpty(fileName))
            {
                gsmQuery = gsmQuery.Where(c => c.FileName == fileName);
            }
            // If no project has the given name, the id list is empty and this filter matches nothing,
            // so no records are exported.
            if (allowedProjectIds != null)
            {
                gsmQuery = gsmQuery.Where(c => c.ProjectId != null && allowedProjectIds.Contains(c.ProjectId.Value));
            }
            var gsmCalls = await gsmQuery.ToListAsync();
            // Sorting happens after loading, in memory; calls on the same CallDate are ordered by
            // CallTime.
            gsmCalls = gsmCalls.OrderBy(c => c.CallDate).ThenBy(c => c.CallTime).ToList();
            var otsMsgs = dbContext.Messages.AsNoTracking()
                .Where(m => m.PhoneNumber != null && targetVariations.Contains(m.PhoneNumber));
            if (!string.IsNullOrEmpty(fileName))
            {
                otsMsgs = otsMsgs.Where(c => c.FileName == fileName);
            }
            if (allowedProjectIds != null)
            {
                otsMsgs = otsMsgs.Where(c => c.ProjectId != null && allowedProjectIds.Contains(c.ProjectId.Value));
            }
            var messages = await otsMsgs.ToListAsync();
            messages = messages.OrderBy(m => m.MessageDate).ThenBy(m => m.MessageTime).ToList();
            var gprsQuery = dbContext.InternetGprs.AsNoTracking()
                .Where(g => g.PhoneNumber != null && targetVariations.Contains(g.PhoneNumber));
            if (!string.IsNullOrEmpty(fileName))
            {
                gprsQuery = gprsQuery.Where(c => c.FileName == fileName);
            }
            if (allowedProjectIds != null)
            {
                gprsQuery = gprsQuery.Where(c => c.ProjectId != null && allowedProjectIds.Contains(c.ProjectId.Value));
            }
            var gprsData = await gprsQuery.ToListAsync();
            gprsData = gprsData.OrderBy(d => d.AccessDate).ThenBy(d => d.AccessTime).ToList();
            var wapQuery = dbContext.InternetWap.AsNoTracking()
                .Where(w => w.PhoneNumber != null && targetVariations.Contains(w.PhoneNumber));
            if (!string.IsNullOrEmpty(fileName))
            {
                wapQuery = wapQuery.Where(c => c.FileName == fileName);
            }
            if (allowedProjectIds != null)
            {
                wapQuery = wapQuery.Where(c => c.ProjectId != null && allowedProjectIds.Contains(c.ProjectId.Value));
            }
            var wapData = await wapQuery.ToListAsync();
            wapData = wapData.OrderBy(d => d.AccessDate).ThenBy(d => d.AccessTime).ToList();
            // The using declaration disposes the workbook when the method exits, whether after
            // saving or when an exception propagates.
            using var workbook = new XLWorkbook();
            // This sheet is added even when gsmCalls is empty, so the workbook always has at least
            // one sheet, in that case holding only the header row.
            var callSheet = workbook.Worksheets.Add("GSM Aramaları");
            callSheet.Cell(1, 1).Value = "Tarih";
            callSheet.Cell(1, 2).Value = "Tip";
            callSheet.Cell(1, 3).Value = "Diğer Numara";
            callSheet.Cell(1, 4).Value = "Süre (sn)";
            callSheet.Cell(1, 5).Value = "Diğer Ad Soyad";
            callSheet.Cell(1, 6).Value = "TC Kimlik No";
            callSheet.Cell(1, 7).Value = "IMEI";
            callSheet.Cell(1, 8).Value = "Baz İstasyonu";
            callSheet.Cell(1, 9).Value = "Lokasyon";
            callSheet.Cell(1, 10).Value = "Adres";
            var callHeaderRange = callSheet.Range(1, 1, 1, 10);
            callHeaderRange.Style.Font.Bold = true;
            callHeaderRange.Style.Fill.BackgroundColor = XLColor.LightGreen;
            callHeaderRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // Row 1 holds the headers, so data starts at row 2 and row advances once per call.
            int row = 2;
            foreach (var call in gsmCalls)
            {
                callSheet.Cell(row, 1).Value = call.CallDate;
                callSheet.Cell(row, 2).Value = call.Type;
                callSheet.Cell(row, 3).Value = call.OtherNumber;
                callSheet.Cell(row, 4).Value = call.Duration;
                callSheet.Cell(row, 5).Value = call.OtherFullName;
                callSheet.Cell(row, 6).Value = call.OtherIdentityNo;
                callSheet.Cell(row, 7).Value = call.IMEI;
                // Falls back to BaseNumber only when BaseNo is null.
                callSheet.Cell(row, 8).Value = call.BaseNo ?? call.BaseNumber;
                // Null parts become empty strings, so a null city with district "X" gives "/X" and
                // two nulls give "/".
                callSheet.Cell(row, 9).Value = $"{call.BaseCity ?? ""}/{call.BaseDistrict ?? ""}";
                callSheet.Cell(row, 10).Value = call.BaseAddress;
                row++;
            }
            // Sized after all rows are written so the widths take the data into account, not just
            // the headers.
            callSheet.Columns().AdjustToContents();
            // The SMS sheet is skipped entirely when no message matched, so the workbook then has
            // no SMS tab.
            if (messages.Any())
            {
                var smsSheet = workbook.Worksheets.Add("SMS Mesajlaşmaları");
                smsSheet.Cell(1, 1).Value = "Tarih";
                smsSheet.Cell(1, 2).Value = "Tip";
                smsSheet.Cell(1, 3).Value = "Diğer Numara";
                smsSheet.Cell(1, 4).Value = "Diğer Ad Soyad";
                smsSheet.Cell(1, 5).Value = "TC Kimlik No";
                var smsHeaderRange = smsSheet.Range(1, 1, 1, 5);
                smsHeaderRange.Style.Font.Bold = true;
                smsHeaderRange.Style.Fill.BackgroundColor = XLColor.LightBlue;
                smsHeaderRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                int smsRow = 2;
                foreach (var msg in messages)
                {
                    smsSheet.Cell(smsRow, 1).Value = msg.MessageDate;
                    smsSheet.Cell(smsRow, 2).Value = msg.Type;
                    smsSheet.Cell(smsRow, 3).Value = msg.OtherNumber;
                    smsSheet.Cell(smsRow, 4).Value = msg.OtherFullName;
                    smsSheet.Cell(smsRow, 5).Value = msg.OtherIdentityNo;
                    smsRow++;
                }
                smsSheet.Columns().AdjustToContents();
            }
            // GPRS and WAP records share one sheet, told apart by the "Kaynak" column; the sheet
            // is created when either list has rows.
            if (gprsData.Any() || wapData.Any())
            {
                var netSheet = workbook.Worksheets.Add("İnternet Erişimleri");
                netSheet.Cell(1, 1).Value = "Tarih";
                netSheet.Cell(1, 2).Value = "Kaynak";
                netSheet.Cell(1, 3).Value = "Veri (MB)";
                netSheet.Cell(1, 4).Value = "IMEI";
                netSheet.Cell(1, 5).Value = "Baz İstasyonu";
                netSheet.Cell(1, 6).Value = "Lokasyon";
                netSheet.Cell(1, 7).Value = "Adres";
                var netHeaderRange = netSheet.Range(1, 1, 1, 7);
                netHeaderRange.Style.Font.Bold = true;
                netHeaderRange.Style.Fill.BackgroundColor = XLColor.LightGray;
                netHeaderRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                int netRow = 2;
                // All GPRS rows come first, then WAP rows continue from the same netRow; each
                // block is sorted on its own, so the sheet as a whole is not in one overall date
                // order.
                foreach (var g in gprsData)
                {
                    netSheet.Cell(netRow, 1).Value = g.AccessDate;
                    netSheet.Cell(netRow, 2).Value = "GPRS";
                    netSheet.Cell(netRow, 3).Value = g.Duration;
                    netSheet.Cell(netRow, 4).Value = g.IMEI;
                    netSheet.Cell(netRow, 5).Value = g.BaseNo ?? g.BaseNumber;
                    netSheet.Cell(netRow, 6).Value = $"{g.BaseCity ?? ""}/{g.BaseDistrict ?? ""}";
                    netSheet.Cell(netRow, 7).Value = g.BaseAddress;
                    netRow++;
                }
                foreach (var w in wapData)
                {
                    netSheet.Cell(netRow, 1).Value = w.AccessDate;
                    netSheet.Cell(netRow, 2).Value = "WAP";
                    // The third column, headed "Veri (MB)", receives each record's Duration value,
                    // the same way as for the GPRS rows.
                    netSheet.Cell(netRow, 3).Value = w.Duration;
                    netSheet.Cell(netRow, 4).Value = w.IMEI;
                    netSheet.Cell(netRow, 5).Value = w.BaseNo ?? w.BaseNumber;
                    netSheet.Cell(netRow, 6).Value = $"{w.BaseCity ?? ""}/{w.BaseDistrict ?? ""}";
                    netSheet.Cell(netRow, 7).Value = w.BaseAddress;
                    netRow++;
                }
                netSheet.Columns().AdjustToContents();
            }
            // The name combines the target number as passed in with the local time to the minute,
            // using the "yyyyMMdd_HHmm" format.
            string fullPath = Path.Combine(outputFolder, $"HTS_RAPOR_{targetPhoneNumber}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx");
            workbook.SaveAs(fullPath);
            Log.Information("✅ Excel raporu kaydedildi: {FullPath}", fullPath);
            return fullPath;
        }
        catch (Exception ex)
        {
            // The bare throw rethrows the original exception with its stack trace, so the caller
            // still sees the failure after it is logged.
            Log.Error(ex, "Excel raporu oluşturulamadı.");
            throw;
        }
    }
}
