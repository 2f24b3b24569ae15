/*
 * Builds Excel workbooks with ClosedXML from subscriber, call-record, contact, base-station,
 * co-location and timeline data. Most exports first turn their input into a list of numbered
 * anonymous rows. They serialize that list with Newtonsoft and hand the parsed token to
 * ConvertJsonToExcel, which writes a header row and one row per object. They then auto-size the
 * columns, freeze the header and save. All work runs inside Task.Run, so callers await it away
 * from their own thread. Methods taking outputPath treat it as a folder and get a unique
 * timestamped file name from ReportFileNameHelper; methods taking filePath save to that exact
 * path.
 */
using App.Strings;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ExcelDataReader;
using GartaTro.UI.Constants;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Models.ContactAnalysis;
using GartaTro.UI.Services.Excel;
using GartaTro.UI.Services.Graph;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GartaTro.UI.ViewModels; 
using ClosedXML.Excel;

namespace GartaTro.UI.Services.Export
{
    public partial class ExcelExportService
    {
        /// <summary>
        /// Queried directly only by the subscriber and CDR exports; the static exports use just the
        /// data passed to them. EF Core contexts do not support concurrent use, so two exports on
        /// one service instance must be awaited one after the other.
        /// </summary>
        private readonly HtsDbContext _dbContext;

        /// <summary>
        /// Stores the context without a check, so a null context only fails once an instance export
        /// runs its query.
        /// </summary>
        public ExcelExportService(HtsDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Writes all subscribers to one sheet on a pool thread, in a new file inside the
        /// outputPath folder, and returns that file's path once it is saved.
        /// </summary>
        public async Task<string> ExportSubscribersAsync(string fileName, string outputPath)
        {
            // The EF query and the file write are synchronous, so they run on a pool thread; an
            // exception thrown inside reaches the caller when the returned task is awaited.
            return await Task.Run(() =>
            {
                // Every subscriber is loaded without a filter. The ordering by Id runs in SQL.
                var subscribers = _dbContext.Subscribers
                    .OrderBy(s => s.Id)
                    .ToList();

                // No is renumbered 1-based in the order loaded, so it runs 1 to n even if stored
                // Id values have gaps. FatherName turns null into "", while Address and
                // KimlikNo pass null through to the JSON. BirthDate is already stored as
                // "dd.MM.yyyy" text.
                var data = subscribers.Select((s, i) => new
                {
                    No = i + 1,
                    FullName = $"{s.Name} {s.Surname}".Trim(),
                    GsmNo = s.PhoneNumber,
                    s.BirthDate,
                    FatherName = s.FatherName ?? "",
                    s.Address,
                    KimlikNo = s.IdentityNo
                }).ToList();

                // The workbook is disposed when this block ends, after SaveAs has written it.
                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add("Subscribers");
                    // The JSON round trip turns each anonymous object into a JObject whose
                    // properties follow declaration order. That order fixes the column order, and
                    // the property names (No, FullName, GsmNo, ...) become the header texts.
                    var jsonToken = JToken.Parse(JsonConvert.SerializeObject(data));
                    ConvertJsonToExcel(jsonToken, worksheet);

                    // Runs after the rows are written so the widths fit the actual values.
                    worksheet.Columns().AdjustToContents();
                    // Freeze header row so headers stay visible when scrolling
                    worksheet.SheetView.FreezeRows(1);

                    // outputPath is the chosen folder; the workbook gets its own name in it.
                    outputPath = ReportFileNameHelper.GetUniqueFilePath(outputPath, $"Abone_Bilgileri_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx");
                    workbook.SaveAs(outputPath);
                }

                // fileName is used only as a log argument; the saved file is named from the
                // timestamp pattern, not from fileName.
                Log.Information(AppResources.Status_DataExportedToExcel, fileName, outputPath);

                // The full path of the saved file, as returned by the unique-path helper.
                return outputPath;
            });
        }

        /// <summary>
        /// Numaraya ait CDR kayitlarini Excel'e aktarir.
        /// </summary>
        public async Task<string> ExportCdrRecordsAsync(string phoneNumber, string fileName, string outputPath, string? projectName = null)
        {
            return await Task.Run(() =>
            {
                // Selects records where the number is either the owning party or the other party;
                // this filter is translated to SQL.
                var query = _dbContext.GsmCalls
                    .Where(r => r.PhoneNumber == phoneNumber || r.OtherNumber == phoneNumber);

                // ToList loads every matching row first, so the ordering by GetChronologicalKey
                // runs in memory as ordinary .NET code. ThenBy on CallDate itself orders records
                // whose chronological keys are equal.
                var records = query
                    .ToList()
                    .OrderBy(r => ProjectDateHelper.GetChronologicalKey(r.CallDate, (DateTime?)null))
                    .ThenBy(r => r.CallDate)
                    .ToList();

                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add("CDR");
                    // The entity list is serialized as it is, so every serialized property of the
                    // record type becomes a column, headed by its property name. DateTime values
                    // come back from JToken.Parse as date tokens and are written as real date
                    // cells.
                    var jsonToken = JToken.Parse(JsonConvert.SerializeObject(records));
                    ConvertJsonToExcel(jsonToken, worksheet);

                    worksheet.Columns().AdjustToContents();
                    worksheet.SheetView.FreezeRows(1);

                    // The phone number is placed in the file name exactly as it was passed in.
                    outputPath = ReportFileNameHelper.GetUniqueFilePath(outputPath, $"CDR_{phoneNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx");
                    workbook.SaveAs(outputPath);
                }

                Log.Information(AppResources.Status_DataExportedToExcel, fileName, outputPath);

                return outputPath;
            });
        }

        /// <summary>
        /// Iletisim analizi -- Excel export.
        /// </summary>
        public static async Task<string> ExportContactAnalysisAsync(
            List<ContactRelation> contacts,
            ContactStatistics statistics,
            string outputPath)
        {
            // Static: builds both sheets from the lists passed in. First and last contact are
            // formatted to text here, so they are written as text cells rather than dates, and a
            // missing date gives an empty string.
            return await Task.Run(() =>
            {
                // Iletisim listesi
                var records = contacts.Select((c, i) => new
                {
                    No = i + 1,
                    SubscriberName = c.TargetFullName ?? "",
                    SubscriberNumber = c.SourcePhoneNumber ?? "",
                    LinkedNumber = c.TargetPhoneNumber ?? "",
                    InteractionCount = c.TotalInteractions,
                    DurationSeconds = c.TotalDurationSeconds,
                    FirstContact = c.FirstContactDate?.ToString("dd.MM.yyyy HH:mm") ?? "",
                    LastContact = c.LastContactDate?.ToString("dd.MM.yyyy HH:mm") ?? ""
                }).ToList();

                // Istatistikler. Value is typed object so the numbers and the formatted
                // average share one anonymous type.
                var stats = new[]
                {
                    new { Metric = "Iletisim | Restrictions", Value = (object)statistics.TotalUniqueContacts },
                    new { Metric = "Toplam Iletisim", Value = (object)statistics.TotalInteractions },
                    new { Metric = "Aktif Gun Sayisi", Value = (object)statistics.ActiveDaysCount },
                    new { Metric = "Orta Iletisim Sayisi", Value = (object)$"{statistics.AverageInteractionsPerContact:F1}" },
                    new { Metric = "Toplam Sure (sn)", Value = (object)statistics.TotalCommunicationDuration }
                };

                // Both sheets share one workbook, and their tab order follows the order of the Add
                // calls.
                using (var workbook = new XLWorkbook())
                {
                    // Iletisim sheet
                    var worksheet = workbook.Worksheets.Add("Iletisim Analizi");
                    // Row order and the No column follow the contacts list as given, so any
                    // sorting has to happen before this call.
                    var jsonToken = JToken.Parse(JsonConvert.SerializeObject(records));
                    ConvertJsonToExcel(jsonToken, worksheet);
                    worksheet.Columns().AdjustToContents();
                    worksheet.SheetView.FreezeRows(1);

                    // Istatistik sheet
                    var statsSheet = workbook.Worksheets.Add("Istatistikler");
                    // Because Value is typed object, each stat is serialized by its runtime type.
                    // The counts become number cells, while the F1 average is already a string and
                    // becomes a text cell. It is formatted with the current culture, for example
                    // 12.34 becomes "12.3", or "12,3" under a Turkish culture.
                    var statsJsonToken = JToken.Parse(JsonConvert.SerializeObject(stats));
                    ConvertJsonToExcel(statsJsonToken, statsSheet);
                    statsSheet.Columns().AdjustToContents();
                    statsSheet.SheetView.FreezeRows(1);

                    // The timestamp has one-second resolution; the helper picks the final unique
                    // path in the folder.
                    outputPath = ReportFileNameHelper.GetUniqueFilePath(outputPath, $"Iletisim_Analizi_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx");
                    workbook.SaveAs(outputPath);
                }

                // The logged count is the number of contact rows on the first sheet; the stats
                // sheet always has five rows.
                Log.Information(AppResources.Status_IletisimExcelExport,
                    contacts.Count, outputPath);

                return outputPath;
            });
        }

        /// <summary>
        /// Baz istasyonu kullanim listesini olusturur (kullanim sayisina gore azalan).
        /// </summary>
        public async Task<List<BaseStationUsageInfo>> GetBaseStationsForNumberAsync(string phoneNumber, string? fileName = null, string? projectName = null)
        {
            // The number's GSM, GPRS and WAP records, grouped by base number (ExcelExportService.BaseStationUsage.cs).
            return await GetAllBaseStationsWithUsageCountAsync(projectName, fileName, phoneNumber);
        }

        /// <summary>
        /// Base stations list Excel export.
        /// </summary>
        public static async Task<string> ExportBaseStationsAsync(
            List<BaseStationUsageInfo> stations,
            string outputPath)
        {
            return await Task.Run(() =>
            {
                // No runs 1 to n in the order of the stations list, so a caller wanting a
                // usage-sorted sheet must sort the list first.
                var records = stations.Select((s, i) => new
                {
                    No = i + 1,
                    s.BaseNumber,
                    s.City,
                    s.District,
                    s.Address,
                    s.UsageCount,
                    FirstDate = s.FirstUsageDate,
                    LastDate = s.LastUsageDate
                }).ToList();

                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add("BaseStationss");
                    var jsonToken = JToken.Parse(JsonConvert.SerializeObject(records));
                    ConvertJsonToExcel(jsonToken, worksheet);
                    worksheet.Columns().AdjustToContents();
                    worksheet.SheetView.FreezeRows(1);

                    // Same folder-plus-unique-name rule as the other folder-based exports; the
                    // saved path is returned.
                    outputPath = ReportFileNameHelper.GetUniqueFilePath(outputPath, $"Baz_Istasyonlari_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx");
                    workbook.SaveAs(outputPath);
                }

                Log.Information(AppResources.Status_BaseStationListExcelExport,
                    stations.Count, outputPath);

                return outputPath;
            });
        }

        /// <summary>
        /// Mutual Contact Analysis -- Excel export.
        /// </summary>
        public static async Task<string> ExportMutualContactAnalysisAsync(
            List<MatchedContactRecord> records,
            string phoneNumber1,
            string phoneNumber2,
            string outputPath,
            List<string>? columnHeaders = null)
        {
            // outputPath is a folder: the writer (ExcelExportService.ReportWriters.cs) names the file after both
            // numbers and keeps the grid's visible columns in their order.
            var writer = new ContactAnalysisExportWriter
            {
                SelectedColumns = columnHeaders,
                FirstSuffix = phoneNumber1,
                SecondSuffix = phoneNumber2,
                ContactRecords = records,
                ContactOutputDirectory = outputPath
            };
            // The writer's properties are all set on the calling thread before the method group is
            // queued. Task.Run then calls WriteContactAnalysisReport on a pool thread and returns
            // whatever path it produces.
            return await Task.Run(writer.WriteContactAnalysisReport);
        }

        /// <summary>
        /// Ortak nokta analizi -- Excel export.
        /// Normal sonuclar ana sekmeye, coklu abone sonuclari "Coklu Abone (Yerel)" sekmesine yazilir.
        /// </summary>
        public static async Task<string> ExportCoLocationResultsAsync(
            List<CoLocationResult> results,
            string outputPath)
        {
            return await Task.Run(() =>
            {
                using (var workbook = new XLWorkbook())
                {
                    // The two filters are complements on IsMultiSubscriber, so each result lands
                    // on exactly one of the two sheets.
                    var normalResults = results.Where(r => !r.IsMultiSubscriber).ToList();
                    var multiSubResults = results.Where(r => r.IsMultiSubscriber).ToList();
                    var exactMatchCount = normalResults.Count(r => r.IsExactMatch);

                    // --- Ana sheet: sadece normal sonuclar (Exact Match + Merkez Grup) ---
                    var worksheet = workbook.Worksheets.Add(AppResources.Sheet_CoLocation);

                    // Participant numbers are trimmed and joined with " | ", so each Number must
                    // be non-null. A blank location becomes the no-address text. Only this
                    // sheet carries the IsExactMatch column.
                    var recordsWithRelationship = normalResults.Select((r, i) => new
                    {
                        No = i + 1,
                        TimeSlot = r.TimeWindow,
                        Participants = string.Join(" | ", r.Participants.Select(p => p.Number.Trim())),
                        CellAddress = string.IsNullOrWhiteSpace(r.LocationSummary) ? AppResources.Status_ToponymicParserNoAddress : r.LocationSummary,
                        ParticipantCount = r.ParticipantCount,
                        IsExactMatch = r.IsExactMatch,
                        MatchType = r.IsExactMatch ? AppResources.App_ExactMatch : AppResources.UI_Label_GroupLocation
                    }).ToList();

                    // No restarts at 1 on each sheet. Trim strips only the ends of each number, so
                    // participants "0555 111 " and "0555 222" give "0555 111 | 0555 222".
                    var jsonToken = JToken.Parse(JsonConvert.SerializeObject(recordsWithRelationship));
                    ConvertJsonToExcel(jsonToken, worksheet);

                    worksheet.Columns().AdjustToContents();
                    worksheet.SheetView.FreezeRows(1);

                    // --- Coklu Abone (Yerel) sekmesi ---
                    if (multiSubResults.Count > 0)
                    {
                        // The second sheet is added only when at least one multi-subscriber result
                        // exists, so a run without any yields a one-sheet workbook.
                        var multiWorksheet = workbook.Worksheets.Add(AppResources.UI_Label_MultiSubscriberLocal);

                        // Multi-subscriber rows omit IsExactMatch, and their MatchType is always
                        // the multi-subscriber label, so this sheet has one column fewer than the
                        // main sheet.
                        var multiRecords = multiSubResults.Select((r, i) => new
                        {
                            No = i + 1,
                            TimeSlot = r.TimeWindow,
                            Participants = string.Join(" | ", r.Participants.Select(p => p.Number.Trim())),
                            CellAddress = string.IsNullOrWhiteSpace(r.LocationSummary) ? AppResources.Status_ToponymicParserNoAddress : r.LocationSummary,
                            ParticipantCount = r.ParticipantCount,
                            MatchType = AppResources.UI_Label_MultiSubscriberLocalName
                        }).ToList();

                        var multiToken = JToken.Parse(JsonConvert.SerializeObject(multiRecords));
                        ConvertJsonToExcel(multiToken, multiWorksheet);

                        multiWorksheet.Columns().AdjustToContents();
                        multiWorksheet.SheetView.FreezeRows(1);
                    }

                    // The caller hands the report folder; the file is named like the other
                    // co-location export (ExportConstants.FileNameFormat).
                    outputPath = ReportFileNameHelper.GetUniqueFilePath(outputPath, ExportConstants.FileNameFormat.Replace("{0}", DateTime.Now.ToString(ExportConstants.FileTimestampFormat)));
                    // Replace substitutes only the literal "{0}" text rather than using
                    // string.Format, so any other braces in the pattern stay as they are.
                    workbook.SaveAs(outputPath);
                }

                // The logged count covers normal and multi-subscriber results together.
                Log.Information(AppResources.Status_CoLocationAnalysis, results.Count, outputPath);
                return outputPath;
            });
        }

        /// <summary>
        /// Ortak noktalarda gorunen abone telefon numaralarini Excel'e aktarir.
        /// </summary>
        public static async Task<string> ExportCommonContactsAsync(
            IEnumerable<CommonContactDisplayItem> contacts,
            string filePath,
            string? analyzedSubscriberNames = null)
        {
            // filePath is the full target file here, and no unique-name step is applied before
            // saving.
            return await Task.Run(() =>
            {
                // Errors are logged and then rethrown with a bare throw, keeping the stack trace,
                // so the awaiting caller still receives the exception.
                try
                {
                    // The sequence is enumerated once, so the row count and the logged count agree
                    // even for a lazy source.
                    var list = contacts.ToList();

                    var records = list.Select((c, i) => new
                    {
                        No = i + 1,
                        PhoneNumber = c.PhoneNumber,
                        TotalUsageCount = c.TotalCalls,
                        c.TotalDurationHours
                    }).ToList();

                    using (var workbook = new XLWorkbook())
                    {
                        var worksheet = workbook.Worksheets.Add(AppResources.Ui_CommonContactAnalysis);
                        var jsonToken = JToken.Parse(JsonConvert.SerializeObject(records));
                        ConvertJsonToExcel(jsonToken, worksheet);

                        worksheet.Columns().AdjustToContents();
                        worksheet.SheetView.FreezeRows(1);

                        workbook.SaveAs(filePath);
                    }

                    Log.Information(AppResources.Status_CommonContacts, list.Count, filePath);
                    return filePath;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, AppResources.Status_CommonContactsExportFail);
                    throw;
                }
            });
        }

        /// <summary>
        /// Ortak baz istasyonu detaylarini Excel'e aktarir.
        /// </summary>
        public static async Task<string> ExportCommonBaseStationsAsync(
            IEnumerable<CommonBaseStationDisplayItem> stations,
            string filePath,
            string? analyzedSubscriberNames = null)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // The using declaration disposes the workbook when the lambda exits, after
                    // SaveAs or after an exception.
                    using var workbook = new XLWorkbook();
                    var worksheet = workbook.Worksheets.Add(AppResources.Ui_CommonBaseStationAnalysis);
                    // Set on the whole sheet before any cell is written, so every cell inherits
                    // this font unless a range overrides it.
                    worksheet.Style.Font.FontName = StringTable.ExcelFontName();
                    worksheet.Style.Font.FontSize = 10;

                    // Title
                    worksheet.Range(1, 1, 1, 8).Merge().Value = AppResources.Ui_CommonBaseStationAnalysis;
                    // The title is merged across columns A to H, the same eight columns as the
                    // header row below.
                    var titleRange = worksheet.Range(1, 1, 1, 8);
                    titleRange.Style.Font.Bold = true;
                    titleRange.Style.Font.FontSize = 16;
                    titleRange.Style.Font.FontColor = XLColor.White;
                    titleRange.Style.Fill.BackgroundColor = XLColor.FromHtml(StringTable.TitleBackgroundColor());
                    titleRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    titleRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    worksheet.Row(1).Height = 35;

                    // Info
                    worksheet.Cell("A2").Value = AppResources.UI_Info_ExportDate;
                    // The export time is written as a formatted string, so Excel treats it as
                    // text, not as a date.
                    worksheet.Cell("B2").Value = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                    worksheet.Cell("A3").Value = AppResources.UI_Info_SubscribersLabel;
                    // When no names are passed, B3 shows the not-selected text instead of an empty
                    // cell.
                    worksheet.Cell("B3").Value = analyzedSubscriberNames ?? AppResources.UI_Info_NotSelected;
                    worksheet.Cell("A4").Value = AppResources.UI_Info_TotalStationLabel;

                    // The stations are enumerated once; the count written to B4 equals the number
                    // of data rows.
                    var itemList = stations.ToList();
                    worksheet.Cell("B4").Value = itemList.Count;

                    // Styles the label cells A2 to A4 only; row 5 stays empty as a gap above the
                    // header at row 6.
                    var labelRange = worksheet.Range(2, 1, 4, 1);
                    labelRange.Style.Font.Bold = true;
                    labelRange.Style.Font.FontColor = XLColor.FromHtml(StringTable.LabelFontColor());

                    // Headers
                    var headers = new[] {
                        AppResources.Col_No,
                        AppResources.Col_BaseStation,
                        AppResources.Col_City,
                        AppResources.Col_District,
                        AppResources.Col_Address,
                        AppResources.UI_DataGrid_CommonContacted,
                        AppResources.Col_TotalUsage,
                        AppResources.Col_UsageDetails
                    };
                    // Header texts go into columns 1 to 8 in array order, and the data loop below
                    // must write its fields in the same order.
                    for (int i = 0; i < headers.Length; i++)
                    {
                        worksheet.Cell(6, i + 1).Value = headers[i];
                        worksheet.Cell(6, i + 1).Style.Font.Bold = true;
                        worksheet.Cell(6, i + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#1976D2");
                        worksheet.Cell(6, i + 1).Style.Font.FontColor = XLColor.White;
                        worksheet.Cell(6, i + 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        worksheet.Cell(6, i + 1).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        worksheet.Cell(6, i + 1).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        worksheet.Cell(6, i + 1).Style.Border.OutsideBorderColor = XLColor.FromHtml("#303030");
                    }
                    worksheet.Row(6).Height = 26;

                    // Data starts at row 7, directly under the header, and no counts rows
                    // independently, so no always equals row minus 6.
                    int row = 7;
                    int no = 1;
                    foreach (var s in itemList)
                    {
                        worksheet.Cell(row, 1).Value = no++;
                        worksheet.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        worksheet.Cell(row, 1).Style.Font.Bold = true;
                        worksheet.Cell(row, 2).Value = s.BaseNo;
                        worksheet.Cell(row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        worksheet.Cell(row, 2).Style.Font.Bold = true;

                        var city = s.BaseCity;
                        var district = s.BaseDistrict;
                        // City and district values for which IsCoordinateLike returns true are
                        // dropped. They then show the not-selected text, as a null value does.
                        if (GartaTro.UI.Services.Excel.BaseStationParser.IsCoordinateLike(city))
                            city = null;
                        if (GartaTro.UI.Services.Excel.BaseStationParser.IsCoordinateLike(district))
                            district = null;

                        worksheet.Cell(row, 3).Value = city ?? AppResources.UI_Info_NotSelected;
                        worksheet.Cell(row, 4).Value = district ?? AppResources.UI_Info_NotSelected;
                        // Address and usage details go through SetSafeValue with a 32000 limit,
                        // below Excel's 32,767-character cell maximum, and wrap inside their
                        // fixed-width columns.
                        ClosedXmlExtensions.SetSafeValue(worksheet.Cell(row, 5), s.BaseAddress, 32000);
                        worksheet.Cell(row, 5).Style.Alignment.WrapText = true;
                        worksheet.Cell(row, 6).Value = s.MatchingSubscriberCountDisplay;
                        worksheet.Cell(row, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        worksheet.Cell(row, 7).Value = s.TotalUsageCount;
                        worksheet.Cell(row, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        ClosedXmlExtensions.SetSafeValue(worksheet.Cell(row, 8), s.UsageDetails, 32000);
                        worksheet.Cell(row, 8).Style.Alignment.WrapText = true;

                        // Borders and shading are applied to the whole eight-cell row at once.
                        var rng = worksheet.Range(row, 1, row, 8);
                        ApplyBorderStyle(rng);

                        // Odd sheet rows get the light fill, so the first data row (7) is shaded,
                        // 8 is plain, 9 is shaded, and so on.
                        if (row % 2 == 1)
                        {
                            rng.Style.Fill.BackgroundColor = XLColor.FromHtml("#F0F7FF");
                        }
                        row++;
                    }

                    // The fixed widths set next replace the auto-fit widths for every column from
                    // A to H.
                    worksheet.Columns().AdjustToContents();
                    worksheet.Column(1).Width = 8;
                    worksheet.Column(2).Width = 16;
                    worksheet.Column(3).Width = 14;
                    worksheet.Column(4).Width = 16;
                    worksheet.Column(5).Width = 35;
                    worksheet.Column(6).Width = 16;
                    worksheet.Column(7).Width = 16;
                    worksheet.Column(8).Width = 50;

                    workbook.SaveAs(filePath);
                    // Unlike the JSON-based exports, this sheet is styled cell by cell, and
                    // success is logged with the path only.
                    Log.Information(AppResources.Status_CommonBaseStationExcelExport, filePath);
                    return filePath;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, AppResources.Status_CommonBaseStationExcelExportError);
                    throw;
                }
            });
        }

        /// <summary>
        /// Zaman cizelgesi (timeline) verilerini Excel'e aktarir.
        /// </summary>
        public static async Task<string> ExportTimelineAsync(
            IEnumerable<TimelineRecord> records,
            string filePath,
            string? analyzedSubscriberNames = null)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Records are sorted by subscriber name, then by time. Null names and null
                    // dates sort first within this ordering.
                    var recordList = records.OrderBy(r => r.SubscriberName).ThenBy(r => r.DateObj).ToList();

                    // Date is formatted to text, so the timeline sheet has no date-typed cells;
                    // Duration keeps whatever type the record carries.
                    var excelData = recordList.Select((r, i) => {
                        return new
                        {
                            No = i + 1,
                            BaseSubscriber = r.SubscriberName ?? "",
                            UsageType = r.RecordType,
                            PhoneNumber = r.PhoneNumber ?? "",
                            SecondParty = r.Description ?? "",
                            BaseNo = r.BaseStation ?? "",
                            BaseCity = r.City ?? "",
                            BaseDistrict = r.District ?? "",
                            BaseAddress = r.Location ?? "",
                            Date = r.DateObj?.ToString("dd.MM.yyyy HH:mm:ss") ?? "",
                            Duration = r.DurationOrSize
                        };
                    }).ToList();

                    // The workbook is disposed when the lambda exits, after both sheets are saved.
                    using var workbook = new XLWorkbook();
                    // Sheet 1: Timeline Verileri
                    var ws = workbook.Worksheets.Add(AppResources.UI_TimelineExport_SheetName);
                    var jsonToken = JToken.Parse(JsonConvert.SerializeObject(excelData));
                    ConvertJsonToExcel(jsonToken, ws);
                    ws.Columns().AdjustToContents();
                    ws.SheetView.FreezeRows(1);

                    // Sheet 2: Ozet
                    var totalRecords = recordList.Count;
                    // Only records with a non-blank BaseStation are counted. For stations "A",
                    // "A", "B" and "" this gives 3.
                    var totalWithBaseInfo = recordList.Count(r => !string.IsNullOrWhiteSpace(r.BaseStation));
                    // Distinctness is by exact string, so "A" and " A" count as two. For the
                    // example "A", "A", "B", "" the result is 2.
                    var uniqueBases = recordList.Where(r => !string.IsNullOrWhiteSpace(r.BaseStation)).Select(r => r.BaseStation).Distinct().Count();
                    // The earliest and latest times are taken only among dated records; if none
                    // has a date, both summary values stay empty.
                    var firstTime = recordList.Where(r => r.DateObj.HasValue).OrderBy(r => r.DateObj).FirstOrDefault()?.DateObj;
                    var lastTime = recordList.Where(r => r.DateObj.HasValue).OrderByDescending(r => r.DateObj).FirstOrDefault()?.DateObj;

                    var summaryData = new[]
                    {
                        new { Description = AppResources.UI_TimelineExport_Summary_TotalRecords, Value = totalRecords.ToString() },
                        new { Description = AppResources.UI_TimelineExport_Summary_RecordsWithBaseInfo, Value = totalWithBaseInfo.ToString() },
                        new { Description = AppResources.UI_TimelineExport_Summary_UniqueStations, Value = uniqueBases.ToString() },
                        new { Description = AppResources.UI_TimelineExport_Summary_FirstRecord, Value = firstTime?.ToString("dd.MM.yyyy HH:mm:ss") ?? "" },
                        new { Description = AppResources.UI_TimelineExport_Summary_LastRecord, Value = lastTime?.ToString("dd.MM.yyyy HH:mm:ss") ?? "" }
                    };
                    // Every summary Value is a string, so the counts are written as text cells,
                    // and no header row is frozen on this sheet.
                    var sumWs = workbook.Worksheets.Add(AppResources.UI_TimelineExport_SummarySheetName);
                    var sj = JToken.Parse(JsonConvert.SerializeObject(summaryData));
                    ConvertJsonToExcel(sj, sumWs);
                    sumWs.Columns().AdjustToContents();

                    // Success is not logged here; only failures are logged, in the catch.
                    workbook.SaveAs(filePath);
                    return filePath;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, AppResources.Status_TimelineExcelExportError);
                    throw;
                }
            });
        }

        /// <summary>
        /// Abonenin tum bilgilerini Excel'e aktarir: abone bilgileri, iletisimler, IMEI,
        /// baz istasyonlari ve ayni isimli aboneler ayri sayfalarda.
        /// </summary>
    #region Full detailed report
        public static async Task<string> ExportSubscriberFullDetailAsync(
            Models.Subscriber subscriber,
            IEnumerable<ContactDisplayItem> contacts,
            IEnumerable<BaseStationDisplayItem> baseStations,
            IEnumerable<ImeiDisplayItem> imeis,
            IEnumerable<SameNameSubscriber> sameNameSubscribers,
            string filePath)
        {
            // The subscriber may be null (a batch row without details); ExcelExportService.TimelineAndRoute.cs
            // writes its five sheets from the members the subscriber tabs fill.
            return await ExportReportAsync(subscriber, contacts, baseStations, imeis, sameNameSubscribers, filePath);
        }

        /// <summary>
        /// Draws bottom, left and right borders only. Between rows, the previous row's bottom
        /// border forms the line, and above the first data row, the header cells' outside border
        /// does.
        /// </summary>
        private static void ApplyBorderStyle(IXLRange range)
        {
            range.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            range.Style.Border.BottomBorderColor = XLColor.FromHtml(StringTable.CachedString649());
            range.Style.Border.LeftBorder = XLBorderStyleValues.Thin;
            range.Style.Border.LeftBorderColor = XLColor.FromHtml(StringTable.CachedString649());
            range.Style.Border.RightBorder = XLBorderStyleValues.Thin;
            range.Style.Border.RightBorderColor = XLColor.FromHtml(StringTable.CachedString649());
        }

        /// <summary>
        /// Writes a JSON array of flat objects as a table: the first object's keys become the bold
        /// header row 1, each object one row below it. Numbers, booleans and dates keep their type;
        /// everything else is written as text, and null leaves the cell empty.
        /// </summary>
        private static void ConvertJsonToExcel(JToken token, IXLWorksheet worksheet)
        {
            // Only object children are taken, so non-object elements of the array are skipped.
            var rows = token.Children<JObject>().ToList();
            // An empty array writes nothing, not even the header, leaving the sheet blank.
            if (rows.Count == 0)
                return;

            // Columns come from the first object only. A property missing in a later row leaves
            // its cell empty, and properties that only later rows have are ignored.
            var keys = rows[0].Properties().Select(p => p.Name).ToList();
            for (int c = 0; c < keys.Count; c++)
            {
                worksheet.Cell(1, c + 1).Value = keys[c];
            }
            // Bold is applied to the whole of row 1, beyond the header cells as well.
            worksheet.Row(1).Style.Font.Bold = true;

            // List item r goes to sheet row r + 2, because row 1 holds the headers.
            for (int r = 0; r < rows.Count; r++)
            {
                for (int c = 0; c < keys.Count; c++)
                {
                    var cell = worksheet.Cell(r + 2, c + 1);
                    // The indexer returns null for a missing property, which the null case below
                    // handles.
                    var value = rows[r][keys[c]];
                    switch (value?.Type)
                    {
                        case null:
                        case JTokenType.Null:
                            break;
                        case JTokenType.Integer:
                        case JTokenType.Float:
                            // Integers are stored as double, so values above 2^53 lose precision:
                            // 9007199254740993 becomes 9007199254740992. Numbers kept as strings
                            // stay exact text.
                            cell.Value = value.Value<double>();
                            break;
                        case JTokenType.Boolean:
                            cell.Value = value.Value<bool>();
                            break;
                        case JTokenType.Date:
                            // Date tokens appear because JToken.Parse recognizes ISO date strings
                            // by default, so DateTime properties become real date cells.
                            cell.Value = value.Value<DateTime>();
                            break;
                        default:
                            // A string token is written as its raw text without quotes; any other
                            // remaining token, such as a nested object, is written as its JSON
                            // text.
                            cell.Value = value.ToString();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Abone rota analizi — adım adım güzergah, mesafe, hız (Excel export).
        /// </summary>
        public static async Task<string> ExportSubscriberRouteAnalysisAsync(SubscriberRouteAnalysis analysis, string outputPath)
        {
            // outputPath is the folder; the route workbook (ExcelExportService.RouteAndContactWorkbooks.cs) picks its
            // own file name there and its full path is returned.
            return await Task.Run(() => ExportRouteAnalysisInternal(analysis, outputPath));
        }
    }
    #endregion
}
