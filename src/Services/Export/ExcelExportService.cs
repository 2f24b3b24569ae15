using App.Strings;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using EFCore.BulkExtensions;
using ExcelDataReader;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Models.ContactAnalysis;
using GartaTro.UI.Models.Data;
using GartaTro.UI.Models.Dto;
using GartaTro.UI.Services.Database;
using GartaTro.UI.Services.Excel;
using GartaTro.UI.Services.Graph;
using GartaTro.UI.Services.Helpers;
using GartaTro.UI.Services.Parsers;
using GartaTro.UI.Strings;
using GartaTro.UI.Windows;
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
        private readonly HtsDbContext _dbContext;

        /// <summary>
        /// Instance exports use this context from a pool thread via Task.Run. A DbContext does not
        /// support concurrent operations, so one instance should run only one export at a time.
        /// </summary>
        public ExcelExportService(HtsDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Writes all subscribers to one sheet on a pool thread and returns outputPath once the
        /// file is saved.
        /// </summary>
        public async Task<string> ExportSubscribersAsync(string fileName, string outputPath)
        {
            return await Task.Run(() =>
            {
                // Every subscriber is loaded without a filter. The ordering by No runs in SQL.
                var subscribers = _dbContext.Subscribers
                    .OrderBy(s => s.No)
                    .ToList();

                // No is renumbered 1-based in the order loaded, so it runs 1 to n even if stored
                // No values have gaps. FatherName and IMEI turn null into "", while Address and
                // KimlikNo pass null through to the JSON.
                var data = subscribers.Select((s, i) => new
                {
                    No = i + 1,
                    s.FullName,
                    s.GsmNo,
                    BirthDate = s.BirthDate?.ToString("dd.MM.yyyy"),
                    FatherName = s.FatherName ?? "",
                    s.Address,
                    s.KimlikNo,
                    IMEI = s.IMEI ?? ""
                }).ToList();

                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add("Subscribers");
                    // The JSON round trip hands ConvertJsonToExcel a JToken whose keys are the
                    // anonymous type's property names, in declaration order. Renaming a member
                    // renames its key. Dates pre-formatted as "dd.MM.yyyy" stay strings, since
                    // JToken.Parse by default turns only ISO-style date text into date tokens.
                    var jsonToken = JToken.Parse(JsonConvert.SerializeObject(data));
                    ConvertJsonToExcel(jsonToken, worksheet);

                    worksheet.Columns().AdjustToContents();
                    // Freeze header row so headers stay visible when scrolling
                    worksheet.SheetView.FreezeRows(1);

                    workbook.SaveAs(outputPath);
                }

                Log.Information(AppResources.Status_DataExportedToExcel, fileName, outputPath);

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
                var query = _dbContext.CdrRecords
                    .Where(r => r.AParty == phoneNumber || r.BParty == phoneNumber);

                // Rows are filtered in SQL but ordered only after ToList, because
                // GetChronologicalKey is a .NET helper that the database query cannot run. With
                // null as the fallback, a row keyed null sorts before every dated row, since null
                // compares lowest for DateTime?. ThenBy then orders rows that share a key,
                // null-keyed ones included, by the raw CallDate text.
                var records = query
                    .ToList()
                    .OrderBy(r => ProjectDateHelper.GetChronologicalKey(r.CallDate, (DateTime?)null))
                    .ThenBy(r => r.CallDate)
                    .ToList();

                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add("CDR");
                    // Entities are serialized whole, so every serialized property of the record
                    // becomes a key. Adding a property to the model adds it to this export.
                    var jsonToken = JToken.Parse(JsonConvert.SerializeObject(records));
                    ConvertJsonToExcel(jsonToken, worksheet);

                    worksheet.Columns().AdjustToContents();
                    worksheet.SheetView.FreezeRows(1);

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
            // Static and works only from the passed lists. No follows list order. The average is
            // formatted with F1 in the current culture, so 3.456 gives "3.5" or "3,5".
            return await Task.Run(() =>
            {
                // CSV-12: Iletisim listesi
                var records = contacts.Select((c, i) => new
                {
                    No = i + 1,
                    SubscriberName = c.SubscriberName ?? "",
                    SubscriberNumber = c.SubscriberNumber ?? "",
                    LinkedNumber = c.LinkedNumber ?? "",
                    c.InteractionCount,
                    DurationSeconds = c.TotalDuration,
                    FirstContact = c.FirstContact?.ToString("dd.MM.yyyy HH:mm") ?? "",
                    LastContact = c.LastContact?.ToString("dd.MM.yyyy HH:mm") ?? "",
                    Direction = c.UserStatus ?? ""
                }).ToList();

                // CSV-12.2: Istatistikler
                var stats = new[]
                {
                    new { Metric = "Iletisim | Restrictions", Value = statistics.TotalUniqueContacts },
                    new { Metric = "Toplam Iletisim", Value = statistics.TotalInteractions },
                    new { Metric = "Aktif Gun Sayisi", Value = statistics.ActiveDaysCount },
                    new { Metric = "Orta Iletisim Sayisi", Value = $"{statistics.AverageInteractionsPerContact:F1}" },
                    new { Metric = "Toplam Sure (sn)", Value = statistics.TotalCommunicationDuration }
                };

                using (var workbook = new XLWorkbook())
                {
                    // CSV-12.3: Iletisim sheet
                    var worksheet = workbook.Worksheets.Add("Iletisim Analizi");
                    var jsonToken = JToken.Parse(JsonConvert.SerializeObject(records));
                    ConvertJsonToExcel(jsonToken, worksheet);
                    worksheet.Columns().AdjustToContents();
                    worksheet.SheetView.FreezeRows(1);

                    // CSV-12.4: Istatistik sheet
                    var statsSheet = workbook.Worksheets.Add("Istatistikler");
                    var statsJsonToken = JToken.Parse(JsonConvert.SerializeObject(stats));
                    ConvertJsonToExcel(statsJsonToken, statsSheet);
                    statsSheet.Columns().AdjustToContents();
                    statsSheet.SheetView.FreezeRows(1);

                    workbook.SaveAs(outputPath);
                }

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
            return await Task.Run(() =>
            {
                // Stays empty unless the whole pipeline completes, so a failure never returns a
                // partial list.
                var stations = new List<BaseStationUsageInfo>();

                try
                {
                    var baseRecords = _dbContext.BaseStations
                        .Where(s => s.BaseNumber != null)
                        .Select(s => new
                        {
                            s.BaseNumber,
                            BaseCity = s.City,
                            BaseDistrict = s.District,
                            BaseAddress = s.Address,
                            s.Date,
                            s.Latitude,
                            s.Longitude
                        })
                        .ToList();

                    // Grouping runs in memory on the loaded rows. Rows with an empty Date are left
                    // out of the first and last picks but still count toward UsageCount. The
                    // fallbacks are mirrored: MaxValue when sorting ascending and MinValue when
                    // sorting descending. So a row keyed by its fallback sorts to the far end in
                    // both cases, and is picked only when its group has nothing earlier or later.
                    // City, district, address and each coordinate come from the first row in load
                    // order that has a value, so one station's fields can come from different
                    // rows. The stable OrderByDescending keeps equal-count stations in group
                    // order.
                    stations = baseRecords
                        .GroupBy(x => x.BaseNumber)
                        .Select(g => new BaseStationUsageInfo
                        {
                            BaseNumber = g.Key,
                            City = g.FirstOrDefault(x => !string.IsNullOrEmpty(x.BaseCity))?.BaseCity,
                            District = g.FirstOrDefault(x => !string.IsNullOrEmpty(x.BaseDistrict))?.BaseDistrict,
                            Address = g.FirstOrDefault(x => !string.IsNullOrEmpty(x.BaseAddress))?.BaseAddress,
                            UsageCount = g.Count(),
                            FirstUsageDate = g.Where(x => !string.IsNullOrEmpty(x.Date))
                                .OrderBy(x => ProjectDateHelper.GetChronologicalKey(x.Date, DateTime.MaxValue))
                                .FirstOrDefault()?.Date,
                            LastUsageDate = g.Where(x => !string.IsNullOrEmpty(x.Date))
                                .OrderByDescending(x => ProjectDateHelper.GetChronologicalKey(x.Date, DateTime.MinValue))
                                .FirstOrDefault()?.Date,
                            Latitude = g.FirstOrDefault(x => x.Latitude.HasValue)?.Latitude,
                            Longitude = g.FirstOrDefault(x => x.Longitude.HasValue)?.Longitude
                        })
                        .OrderByDescending(s => s.UsageCount)
                        .ToList();
                }
                catch (Exception ex)
                {
                    // A failure is logged and yields an empty list rather than an exception, so
                    // callers see it as "no stations".
                    Log.Error(ex, AppResources.Log_GetBaseStationsError);
                }

                return stations;
            });
        }

        /// <summary>
        /// CSV-13: Base stations list Excel export.
        /// </summary>
        public static async Task<string> ExportBaseStationsAsync(
            List<BaseStationUsageInfo> stations,
            string outputPath)
        {
            return await Task.Run(() =>
            {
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

                    workbook.SaveAs(outputPath);
                }

                Log.Information(AppResources.Status_BaseStationListExcelExport,
                    stations.Count, outputPath);

                return outputPath;
            });
        }

        /// <summary>
        /// CSV-7: Mutual Contact Analysis -- Excel export.
        /// </summary>
        public static async Task<string> ExportMutualContactAnalysisAsync(
            List<MatchedContactRecord> records,
            string phoneNumber1,
            string phoneNumber2,
            string outputPath,
            List<string>? columnHeaders = null)
        {
            return await Task.Run(() =>
            {
                // CSV-7.2: Her record'a sira numarasi ekle
                var recordsWithIndex = records.Select((r, i) => new
                {
                    No = i + 1,
                    r.Number,
                    r.Direction,
                    r.Date,
                    r.Duration,
                    r.BaseLocation,
                    r.MatchingSubscriber
                }).ToList();

                using (var workbook = new XLWorkbook())
                {
                    // CSV-7.3: Ana sheet -- eslesen kayitlar
                    var worksheet = workbook.Worksheets.Add(AppResources.Sheet_MutualContact);

                    var jsonToken = JToken.Parse(JsonConvert.SerializeObject(recordsWithIndex));
                    ConvertJsonToExcel(jsonToken, worksheet);

                    worksheet.Columns().AdjustToContents();
                    worksheet.SheetView.FreezeRows(1);

                    // CSV-7.4: Summary sheet
                    var summary = new[]
                    {
                        new { Metric = AppResources.Ui_FieldNumber1, Value = phoneNumber1 },
                        new { Metric = AppResources.Ui_FieldNumber2, Value = phoneNumber2 },
                        new { Metric = AppResources.Status_ExportTotalRecords, Value = records.Count }
                    };

                    var summarySheet = workbook.Worksheets.Add(AppResources.Status_SummarySheetName);
                    var summaryJsonToken = JToken.Parse(JsonConvert.SerializeObject(summary));
                    ConvertJsonToExcel(summaryJsonToken, summarySheet);

                    workbook.SaveAs(outputPath);
                }

                Log.Information(AppResources.Status_MutualContactExcelExport,
                    phoneNumber1, phoneNumber2, records.Count, outputPath);

                return outputPath;
            });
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
                    // Each result goes to exactly one sheet according to IsMultiSubscriber, and No
                    // restarts at 1 on each sheet. The multi-subscriber sheet exists only when
                    // such results exist, but the main sheet is always written, even with no rows.
                    var normalResults = results.Where(r => !r.IsMultiSubscriber).ToList();
                    var multiSubResults = results.Where(r => r.IsMultiSubscriber).ToList();
                    var exactMatchCount = normalResults.Count(r => r.IsExactMatch);

                    // --- Ana sheet: sadece normal sonuclar (Exact Match + Merkez Grup) ---
                    var worksheet = workbook.Worksheets.Add(AppResources.Sheet_CoLocation);

                    // Participant numbers are trimmed and joined with " | ", so each Number must
                    // be non-null. A blank cell address becomes the no-address text. Only this
                    // sheet carries the IsExactMatch column.
                    var recordsWithRelationship = normalResults.Select((r, i) => new
                    {
                        No = i + 1,
                        TimeSlot = GetTimestampDisplay(r.Timestamp),
                        Latitude = r.Latitude,
                        Longitude = r.Longitude,
                        Participants = string.Join(" | ", r.Participants.Select(p => p.Number.Trim())),
                        CellAddress = string.IsNullOrWhiteSpace(r.CellAddress) ? AppResources.Status_ToponymicParserNoAddress : r.CellAddress,
                        ParticipantCount = r.ParticipantCount,
                        IsExactMatch = r.IsExactMatch,
                        MatchType = r.IsExactMatch ? AppResources.App_ExactMatch : AppResources.UI_Label_GroupLocation
                    }).ToList();

                    var jsonToken = JToken.Parse(JsonConvert.SerializeObject(recordsWithRelationship));
                    ConvertJsonToExcel(jsonToken, worksheet);

                    worksheet.Columns().AdjustToContents();
                    worksheet.SheetView.FreezeRows(1);

                    // --- Coklu Abone (Yerel) sekmesi ---
                    if (multiSubResults.Count > 0)
                    {
                        var multiWorksheet = workbook.Worksheets.Add(AppResources.UI_Label_MultiSubscriberLocal);

                        var multiRecords = multiSubResults.Select((r, i) => new
                        {
                            No = i + 1,
                            TimeSlot = GetTimestampDisplay(r.Timestamp),
                            Latitude = r.Latitude,
                            Longitude = r.Longitude,
                            Participants = string.Join(" | ", r.Participants.Select(p => p.Number.Trim())),
                            CellAddress = string.IsNullOrWhiteSpace(r.CellAddress) ? AppResources.Status_ToponymicParserNoAddress : r.CellAddress,
                            ParticipantCount = r.ParticipantCount,
                            MatchType = AppResources.UI_Label_MultiSubscriberLocalName
                        }).ToList();

                        var multiToken = JToken.Parse(JsonConvert.SerializeObject(multiRecords));
                        ConvertJsonToExcel(multiToken, multiWorksheet);

                        multiWorksheet.Columns().AdjustToContents();
                        multiWorksheet.SheetView.FreezeRows(1);
                    }

                    workbook.SaveAs(outputPath);
                }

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
            return await Task.Run(() =>
            {
                try
                {
                    // The input is enumerated once, so the logged count matches the rows written.
                    var list = contacts.ToList();

                    var records = list.Select((c, i) => new
                    {
                        No = i + 1,
                        PhoneNumber = c.PhoneNumber,
                        c.TotalUsageCount,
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
                    // The error is logged here and rethrown with throw;, which keeps the original
                    // stack trace for the caller.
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
                    using var workbook = new XLWorkbook();
                    var worksheet = workbook.Worksheets.Add(AppResources.Ui_CommonBaseStationAnalysis);
                    worksheet.Style.Font.FontName = StringTable.ExcelFontName();
                    worksheet.Style.Font.FontSize = 10;

                    // Title
                    worksheet.Range(1, 1, 1, 8).Merge().Value = AppResources.Ui_CommonBaseStationAnalysis;
                    // Layout: row 1 is the title merged across the eight data columns, rows 2 to 4
                    // hold the info, row 5 is blank, row 6 is the header and data starts at row 7.
                    // The column count 8 also appears in the row range, the border range and the
                    // widths, so all must change together.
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
                    // Local time at export, formatted as text.
                    worksheet.Cell("B2").Value = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                    worksheet.Cell("A3").Value = AppResources.UI_Info_SubscribersLabel;
                    worksheet.Cell("B3").Value = analyzedSubscriberNames ?? AppResources.UI_Info_NotSelected;
                    worksheet.Cell("A4").Value = AppResources.UI_Info_TotalStationLabel;

                    // The sequence is materialized once, so the count in B4 equals the number of
                    // data rows written.
                    var itemList = stations.ToList();
                    worksheet.Cell("B4").Value = itemList.Count;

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
                        // City and district values that the parser classes as coordinate-like are
                        // shown as the not-selected placeholder instead.
                        if (GartaTro.UI.Services.Excel.BaseStationParser.IsCoordinateLike(city))
                            city = null;
                        if (GartaTro.UI.Services.Excel.BaseStationParser.IsCoordinateLike(district))
                            district = null;

                        worksheet.Cell(row, 3).Value = city ?? AppResources.UI_Info_NotSelected;
                        worksheet.Cell(row, 4).Value = district ?? AppResources.UI_Info_NotSelected;
                        // The 32000 passed here is below Excel's limit of 32,767 characters per
                        // cell.
                        ClosedXmlExtensions.SetSafeValue(worksheet.Cell(row, 5), s.BaseAddress, 32000);
                        worksheet.Cell(row, 5).Style.Alignment.WrapText = true;
                        worksheet.Cell(row, 6).Value = s.MatchingSubscriberCountDisplay;
                        worksheet.Cell(row, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        worksheet.Cell(row, 7).Value = s.TotalUsageCount;
                        worksheet.Cell(row, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        ClosedXmlExtensions.SetSafeValue(worksheet.Cell(row, 8), s.UsageDetails, 32000);
                        worksheet.Cell(row, 8).Style.Alignment.WrapText = true;

                        var rng = worksheet.Range(row, 1, row, 8);
                        ApplyBorderStyle(rng);

                        // row % 2 == 1 shades odd sheet rows, starting with the first data row at
                        // 7.
                        if (row % 2 == 1)
                        {
                            rng.Style.Fill.BackgroundColor = XLColor.FromHtml("#F0F7FF");
                        }
                        row++;
                    }

                    worksheet.Columns().AdjustToContents();
                    // These fixed widths must come after AdjustToContents, which would otherwise
                    // replace them. All eight columns are set, so the auto-fit above has no
                    // lasting effect on them.
                    worksheet.Column(1).Width = 8;
                    worksheet.Column(2).Width = 16;
                    worksheet.Column(3).Width = 14;
                    worksheet.Column(4).Width = 16;
                    worksheet.Column(5).Width = 35;
                    worksheet.Column(6).Width = 16;
                    worksheet.Column(7).Width = 16;
                    worksheet.Column(8).Width = 50;

                    workbook.SaveAs(filePath);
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
                    // Records are grouped by subscriber name, then time. Null names and null
                    // timestamps sort first, since null compares lowest. No numbers rows in this
                    // order.
                    var recordList = records.OrderBy(r => r.AnalyzedSubscriberName).ThenBy(r => r.Timestamp).ToList();

                    var excelData = recordList.Select((r, i) => {
                        return new
                        {
                            No = i + 1,
                            BaseSubscriber = r.AnalyzedSubscriberName ?? "",
                            r.UsageType,
                            PhoneNumber = r.PhoneNumber ?? "",
                            SecondParty = r.SecondParty ?? "",
                            BaseNo = r.BaseNumber ?? "",
                            BaseCity = r.BaseCity ?? "",
                            BaseDistrict = r.BaseDistrict ?? "",
                            BaseAddress = r.BaseAddress ?? "",
                            Date = r.Timestamp?.ToString("dd.MM.yyyy HH:mm:ss") ?? "",
                            IMEI = r.IMEI ?? "",
                            CellID = r.CellID ?? "",
                            Operator = r.Operator ?? "",
                            r.Direction,
                            r.Duration
                        };
                    }).ToList();

                    using var workbook = new XLWorkbook();
                    // Sheet 1: Timeline Verileri
                    var ws = workbook.Worksheets.Add(AppResources.UI_TimelineExport_SheetName);
                    var jsonToken = JToken.Parse(JsonConvert.SerializeObject(excelData));
                    ConvertJsonToExcel(jsonToken, ws);
                    ws.Columns().AdjustToContents();
                    ws.SheetView.FreezeRows(1);

                    // Sheet 2: Ozet
                    var totalRecords = recordList.Count;
                    var totalWithBaseInfo = recordList.Count(r => r.HasBaseStationInfo);
                    // A null BaseNumber among these rows counts as one distinct value.
                    var uniqueBases = recordList.Where(r => r.HasBaseStationInfo).Select(r => r.BaseNumber).Distinct().Count();
                    // First and last times span all subscribers together. With no timestamps at
                    // all, both are null and their summary cells stay empty.
                    var firstTime = recordList.Where(r => r.Timestamp.HasValue).OrderBy(r => r.Timestamp).FirstOrDefault()?.Timestamp;
                    var lastTime = recordList.Where(r => r.Timestamp.HasValue).OrderByDescending(r => r.Timestamp).FirstOrDefault()?.Timestamp;

                    // Every Value is a string because an implicitly typed array needs one
                    // anonymous type for all its elements.
                    var summaryData = new[]
                    {
                        new { Description = AppResources.UI_TimelineExport_Summary_TotalRecords, Value = totalRecords.ToString() },
                        new { Description = AppResources.UI_TimelineExport_Summary_RecordsWithBaseInfo, Value = totalWithBaseInfo.ToString() },
                        new { Description = AppResources.UI_TimelineExport_Summary_UniqueStations, Value = uniqueBases.ToString() },
                        new { Description = AppResources.UI_TimelineExport_Summary_FirstRecord, Value = firstTime?.ToString("dd.MM.yyyy HH:mm:ss") ?? "" },
                        new { Description = AppResources.UI_TimelineExport_Summary_LastRecord, Value = lastTime?.ToString("dd.MM.yyyy HH:mm:ss") ?? "" }
                    };
                    var sumWs = workbook.Worksheets.Add(AppResources.UI_TimelineExport_SummarySheetName);
                    var sj = JToken.Parse(JsonConvert.SerializeObject(summaryData));
                    ConvertJsonToExcel(sj, sumWs);
                    sumWs.Columns().AdjustToContents();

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
            return await Task.Run(() =>
            {
                try
                {
                    // Sheets after the first are added only when their list is non-empty, so the
                    // workbook holds one to five sheets. Sheet names come from resources. Excel
                    // allows at most 31 characters and no [ ] : * ? / \, and ClosedXML rejects a
                    // name already used in the workbook. The five names must therefore stay
                    // distinct and within those limits.
                    using var workbook = new XLWorkbook();

                    // Sheet 1: Abone Bilgileri
                    var infoSheet = workbook.Worksheets.Add(AppResources.Ui_SubscriberFullDetail);

                    // Title
                    infoSheet.Cell("A1").Value = AppResources.Ui_SubscriberFullDetail.ToUpper(new System.Globalization.CultureInfo("tr-TR"));
                    infoSheet.Cell("A1").Style.Font.Bold = true;
                    infoSheet.Cell("A1").Style.Font.FontSize = 16;
                    infoSheet.Cell("A1").Style.Font.FontColor = XLColor.White;
                    infoSheet.Cell("A1").Style.Fill.BackgroundColor = XLColor.FromHtml("#1565C0");
                    infoSheet.Cell("A1").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    infoSheet.Cell("A1").Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    // A1 is styled before the merge. Centering is applied again to the merged
                    // A1:C1 so the title centers across all three columns.
                    infoSheet.Range("A1:C1").Merge();
                    infoSheet.Range("A1:C1").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    infoSheet.Row(1).Height = 40;

                    infoSheet.Cell("A2").Value = AppResources.Ui_CreatedDateTime;
                    infoSheet.Cell("B2").Value = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                    infoSheet.Cell("B2").Style.Font.Bold = true;
                    infoSheet.Cell("B2").Style.Font.FontColor = XLColor.FromHtml("#5C6BC0");
                    infoSheet.Cell("A3").Value = AppResources.Att_GSM;
                    infoSheet.Cell("B3").Value = subscriber.GsmNo ?? AppResources.UI_Info_NotAvailable;
                    infoSheet.Cell("B3").Style.Font.Bold = true;
                    infoSheet.Cell("B3").Style.Font.FontColor = XLColor.FromHtml("#5C6BC0");

                    // Info rows
                    var infoRows = new[]
                    {
                        (AppResources.Ui_NameSurname, subscriber.FullName),
                        (AppResources.Ui_IdentityNumber, subscriber.KimlikNo ?? AppResources.UI_Info_NotAvailable),
                        (AppResources.Att_BirthDate, subscriber.BirthDate?.ToString("dd.MM.yyyy") ?? AppResources.UI_Info_NotAvailable),
                        (AppResources.Ui_FatherName, subscriber.FatherName ?? AppResources.UI_Info_NotAvailable),
                        (AppResources.Ui_Address, subscriber.Address ?? AppResources.UI_Info_NotAvailable),
                        (AppResources.Ui_RegistrationDate, subscriber.RegDate?.ToString(AppResources.Ui_Format_DateTime) ?? AppResources.UI_Info_NotAvailable),
                        (AppResources.Ui_BillingAddress, subscriber.BillAddress ?? AppResources.UI_Info_NotAvailable),
                        (AppResources.UI_ColHeader_SubscriptionStatus, subscriber.SubscriptionStatus ?? AppResources.UI_Info_NotAvailable),
                        (AppResources.UI_ColHeader_Mernis, subscriber.Mernis ?? AppResources.UI_Info_NotAvailable),
                        (AppResources.Ui_SubscribeDate, subscriber.SubscribeDate?.ToString(AppResources.Ui_Format_DateTime) ?? AppResources.UI_Info_NotAvailable),
                        (AppResources.UI_ColHeader_UnsubscribeDate, subscriber.UnsubscribeDate?.ToString(AppResources.Ui_Format_DateTime) ?? AppResources.UI_Info_NotAvailable),
                        (AppResources.Ui_PrepaidPostpaid, subscriber.PrepaidPostpaid ?? AppResources.UI_Info_NotAvailable),
                        (AppResources.Ui_Text_2412, subscriber.Operator ?? AppResources.UI_Info_NotAvailable),
                        (AppResources.Ui_ResellerInfo, subscriber.ResellerInfo ?? AppResources.UI_Info_NotAvailable)
                    };

                    // Section header: Bilgiler
                    var secRow1 = 4;
                    infoSheet.Cell(secRow1, 1).Value = AppResources.Ui_FullDetail_SectionInfo;
                    infoSheet.Cell(secRow1, 1).Style.Font.Bold = true;
                    infoSheet.Cell(secRow1, 1).Style.Font.FontColor = XLColor.White;
                    infoSheet.Cell(secRow1, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#1976D2");
                    var secRange1 = infoSheet.Range(secRow1, 1, secRow1, 3);
                    secRange1.Merge();
                    secRange1.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                    // Info rows start at i + 5, directly under the section header on row 4. i % 2
                    // == 0 shades rows 5, 7, 9 and so on.
                    for (int i = 0; i < infoRows.Length; i++)
                    {
                        infoSheet.Cell(i + 5, 1).Value = infoRows[i].Item1;
                        infoSheet.Cell(i + 5, 2).Value = infoRows[i].Item2;
                        var rowRange = infoSheet.Range(i + 5, 1, i + 5, 2);
                        ApplyBorderStyle(rowRange);
                        if (i % 2 == 0)
                        {
                            rowRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#F8FAFD");
                        }
                    }

                    // Notes section
                    if (subscriber.HasBookmark || !string.IsNullOrEmpty(subscriber.NotesJson))
                    {
                        // The 14 info rows fill rows 5 to 18. The +6 leaves row 19 blank, so the
                        // notes start at row 20. Adding or removing an info row moves the notes
                        // block with it.
                        var notesStart = infoRows.Length + 6;
                        infoSheet.Cell(notesStart, 1).Value = AppResources.UI_SubscriberExport_NotesSection;
                        infoSheet.Cell(notesStart, 1).Style.Font.Bold = true;
                        infoSheet.Cell(notesStart, 1).Style.Font.FontColor = XLColor.White;
                        infoSheet.Cell(notesStart, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#1976D2");
                        var notesRange = infoSheet.Range(notesStart, 1, notesStart, 4);
                        notesRange.Merge();
                        notesRange.Style.Font.Bold = true;
                        notesRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                        notesRange.Style.Alignment.WrapText = true;
                        notesRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        notesRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#303030");

                        infoSheet.Cell(notesStart + 1, 1).Value = AppResources.UI_SubscriberExport_BookmarkStatus;
                        infoSheet.Cell(notesStart + 1, 2).Value = subscriber.HasBookmark ? AppResources.UI_SubscriberExport_BookmarkTagged : AppResources.UI_SubscriberExport_BookmarkUntagged;

                        // NotesJson is written as its raw text in a single wrapped cell.
                        if (!string.IsNullOrEmpty(subscriber.NotesJson))
                        {
                            infoSheet.Cell(notesStart + 2, 1).Value = AppResources.UI_SubscriberExport_NotesList;
                            infoSheet.Cell(notesStart + 2, 2).Value = subscriber.NotesJson;
                            infoSheet.Cell(notesStart + 2, 2).Style.Alignment.WrapText = true;
                        }
                    }

                    // Sheet 2: Iletisim Kisileri
                    if (contacts.Any())
                    {
                        // Any() and this ToList() each enumerate contacts, so a lazily built
                        // sequence runs twice. The other sections materialize once and test Count
                        // instead.
                        var contactList = contacts.ToList();
                        var contactData = contactList.Select((c, i) => new
                        {
                            No = i + 1,
                            NameSurname = c.ContactNameSurname ?? "",
                            SubscriberNumber = c.SubscriberNumber ?? "",
                            LinkedNumber = c.LinkedNumber ?? "",
                            c.InteractionCount,
                            c.TotalDuration,
                            FirstInteraction = c.FirstInteraction?.ToString("dd.MM.yyyy HH:mm:ss") ?? "",
                            LastInteraction = c.LastInteraction?.ToString("dd.MM.yyyy HH:mm:ss") ?? ""
                        }).ToList();

                        var contactsSheet = workbook.Worksheets.Add(AppResources.Ui_SubscriberFullContacts);
                        var contactJson = JToken.Parse(JsonConvert.SerializeObject(contactData));
                        ConvertJsonToExcel(contactJson, contactsSheet);
                        contactsSheet.Columns().AdjustToContents();
                        contactsSheet.SheetView.FreezeRows(1);
                    }

                    // Sheet 3: IMEI
                    var imeiList = imeis.ToList();
                    if (imeiList.Count > 0)
                    {
                        var imeiData = imeiList.Select((imei, i) => new
                        {
                            No = i + 1,
                            NameSurname = imei.AnalyzedSubscriberName ?? "",
                            IMEI = imei.ImeiNumber ?? "",
                            Date = imei.RecordDate
                        }).ToList();

                        var imeiSheet = workbook.Worksheets.Add(AppResources.Ui_SubscriberFullImei);
                        var imeiJson = JToken.Parse(JsonConvert.SerializeObject(imeiData));
                        ConvertJsonToExcel(imeiJson, imeiSheet);
                        imeiSheet.Columns().AdjustToContents();
                        imeiSheet.SheetView.FreezeRows(1);
                    }

                    // Sheet 4: Baz Istasyonlari
                    var baseList = baseStations.ToList();
                    if (baseList.Count > 0)
                    {
                        var baseData = baseList.Select((bs, i) => new
                        {
                            No = i + 1,
                            NameSurname = bs.AnalyzedSubscriberName ?? "",
                            BaseStation = bs.BaseNo ?? "",
                            Date = bs.RecordDate
                        }).ToList();

                        var baseSheet = workbook.Worksheets.Add(AppResources.Ui_SubscriberFullBases);
                        var baseJson = JToken.Parse(JsonConvert.SerializeObject(baseData));
                        ConvertJsonToExcel(baseJson, baseSheet);
                        baseSheet.Columns().AdjustToContents();
                        baseSheet.SheetView.FreezeRows(1);
                    }

                    // Sheet 5: Ayni Isimli Abonelere ait sonuclar
                    var sameList = sameNameSubscribers.ToList();
                    if (sameList.Count > 0)
                    {
                        var sameData = sameList.Select((s, i) => new
                        {
                            No = i + 1,
                            s.FullName,
                            s.GsmNo,
                            BirthDate = s.BirthDate?.ToString("dd.MM.yyyy"),
                            FatherName = s.FatherName ?? "",
                            s.KimlikNo,
                            s.Address
                        }).ToList();

                        var sameSheet = workbook.Worksheets.Add(AppResources.Ui_SubscriberFullSameName);
                        var sameJson = JToken.Parse(JsonConvert.SerializeObject(sameData));
                        ConvertJsonToExcel(sameJson, sameSheet);
                        sameSheet.Columns().AdjustToContents();
                        sameSheet.SheetView.FreezeRows(1);
                    }

                    workbook.SaveAs(filePath);
                    return filePath;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, AppResources.Status_SubscriberFullExportError);
                    throw;
                }
            });
        }

        /// <summary>
        /// Only bottom, left and right edges are drawn. In stacked rows the bottom edge of one row
        /// separates it from the next, but the top edge of the first row stays undrawn unless
        /// something else sets it, such as the outlined header cells on row 6.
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
        /// Abone rota analizi — mesafe, hız (Excel export) + CDR konum + rakip mesafeleri.
        /// </summary>
        public static async Task<string> ExportSubscriberRouteAnalysisAsync(SubscriberRouteAnalysis analysis, string outputPath)
        {
            return await Task.Run(() =>
            {
                // All sections are stacked on one sheet, with r as the running row cursor. Each
                // optional section writes one blank row before its title, and an empty section
                // writes nothing at all.
                var wb = new XLWorkbook();

                // --- Özet ---
                var ws1 = wb.Worksheets.Add(AppResources.Sheet_TargetSubscriber);
                int r = 1;
                // The title includes the target phone so the sheet identifies itself when printed.
                ws1.Cell(r, 1).Value = $"{AppResources.Sheet_TargetSubscriber} ({analysis.TargetPhone})"; ws1.Cell(r, 1).Style.Font.Bold = true; ws1.Cell(r, 1).Style.Font.FontSize = 14; r++;
                ws1.Cell(r, 1).Value = $"{AppResources.Status_ExportTotalTrip}:"; ws1.Cell(r, 2).Value = $"{analysis.TotalDistanceKm} {AppResources.UI_Route_Km}"; r++;

                r++;
                // --- Adım özeti ---
                ws1.Cell(r, 1).Value = AppResources.Status_RouteStepSummary; ws1.Cell(r, 1).Style.Font.Bold = true; r++;
                ws1.Cell(r, 1).Value = "#"; ws1.Cell(r, 2).Value = AppResources.Att_Direction; ws1.Cell(r, 3).Value = "Km"; ws1.Cell(r, 4).Value = "km/s"; ws1.Cell(r, 5).Value = AppResources.Col_StartTime; ws1.Cell(r, 6).Value = AppResources.UI_Info_FromBase; ws1.Cell(r, 7).Value = AppResources.UI_Info_ToBase; ws1.Cell(r, 8).Value = AppResources.Status_RouteMatchingRecords;
                for (int c = 1; c <= 8; c++) { ws1.Cell(r, c).Style.Font.Bold = true; ws1.Cell(r, c).Style.Fill.BackgroundColor = XLColor.FromHtml("#1976D2"); }
                ws1.Cell(r, 1).Style.Font.FontColor = XLColor.White;
                ws1.Cell(r, 2).Style.Font.FontColor = XLColor.White;
                ws1.Cell(r, 3).Style.Font.FontColor = XLColor.White;
                ws1.Cell(r, 4).Style.Font.FontColor = XLColor.White;
                ws1.Cell(r, 5).Style.Font.FontColor = XLColor.White;
                ws1.Cell(r, 6).Style.Font.FontColor = XLColor.White;
                ws1.Cell(r, 7).Style.Font.FontColor = XLColor.White;
                ws1.Cell(r, 8).Style.Font.FontColor = XLColor.White;
                r++;

                foreach (var s in analysis.Steps)
                {
                    ws1.Cell(r, 1).Value = s.StepNumber;
                    ws1.Cell(r, 2).Value = s.DirectionDisplay;
                    ws1.Cell(r, 3).Value = s.DistanceKm;
                    // A missing speed is written as 0, so the cell reads the same as a measured
                    // zero. Math.Round uses banker's rounding by default: 57.46 becomes 57.5 and
                    // 2.25 becomes 2.2.
                    ws1.Cell(r, 4).Value = s.SpeedKmH.HasValue ? Math.Round((double)s.SpeedKmH.Value, 1) : 0;
                    ws1.Cell(r, 5).Value = s.StartTime?.ToString("dd.MM.yyyy HH:mm:ss") ?? "";
                    ws1.Cell(r, 6).Value = s.FromBase ?? "";
                    ws1.Cell(r, 7).Value = s.ToBase ?? "";
                    ws1.Cell(r, 8).Value = s.MatchingRecords;
                    ApplyBorderStyle(ws1.Range(r, 1, r, 8));

                    // Shading is keyed to the sheet row r, not the step index. Which step gets the
                    // first shaded row therefore depends on where the section starts. The same
                    // holds for the two sections below.
                    if (r % 2 == 0)
                        ws1.Range(r, 1, r, 8).Style.Fill.BackgroundColor = XLColor.FromHtml("#F0F7FF");

                    r++;
                }

                // --- Hedef CDR Konumları ---
                if (analysis.TargetCdrLocations.Count > 0)
                {
                    r++;
                    ws1.Cell(r, 1).Value = $"{AppResources.Status_TargetCdrLocs} ({analysis.TargetCdrLocations.Count} {AppResources.Col_Records})";
                    ws1.Cell(r, 1).Style.Font.Bold = true;
                    r++;

                    ws1.Cell(r, 1).Value = "#"; ws1.Cell(r, 2).Value = AppResources.Att_DateTime; ws1.Cell(r, 3).Value = AppResources.Att_BaseNo; ws1.Cell(r, 4).Value = AppResources.Col_Operator; ws1.Cell(r, 5).Value = AppResources.Col_Latitude; ws1.Cell(r, 6).Value = AppResources.Col_Longitude;
                    for (int c = 1; c <= 6; c++) { ws1.Cell(r, c).Style.Font.Bold = true; ws1.Cell(r, c).Style.Fill.BackgroundColor = XLColor.FromHtml("#FF8C42"); ws1.Cell(r, c).Style.Font.FontColor = XLColor.White; }
                    ws1.Cell(r, 1).Style.Font.FontColor = XLColor.White;
                    ws1.Cell(r, 2).Style.Font.FontColor = XLColor.White;
                    ws1.Cell(r, 3).Style.Font.FontColor = XLColor.White;
                    ws1.Cell(r, 4).Style.Font.FontColor = XLColor.White;
                    ws1.Cell(r, 5).Style.Font.FontColor = XLColor.White;
                    ws1.Cell(r, 6).Style.Font.FontColor = XLColor.White;
                    r++;

                    foreach (var loc in analysis.TargetCdrLocations)
                    {
                        ws1.Cell(r, 1).Value = loc.SeqNo;
                        ws1.Cell(r, 2).Value = loc.Time?.ToString("dd.MM.yyyy HH:mm:ss") ?? "";
                        ws1.Cell(r, 3).Value = loc.BaseNumber ?? "";
                        ws1.Cell(r, 4).Value = loc.Operator ?? "";
                        // Coordinates are written as six-decimal text, so 41.0082 becomes
                        // "41.008200" with the culture's separator. A missing value leaves the
                        // cell empty.
                        ws1.Cell(r, 5).Value = loc.Latitude.HasValue ? $"{loc.Latitude.Value:F6}" : "";
                        ws1.Cell(r, 6).Value = loc.Longitude.HasValue ? $"{loc.Longitude.Value:F6}" : "";
                        ApplyBorderStyle(ws1.Range(r, 1, r, 6));
                        if (r % 2 == 0)
                            ws1.Range(r, 1, r, 6).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF3E9");
                        r++;
                    }
                }

                // --- Rakip Konumları ---
                if (analysis.DistanceToOpponents.Count > 0)
                {
                    r++;
                    ws1.Cell(r, 1).Value = $"{AppResources.Status_CompetitorAccuracy} ({analysis.DistanceToOpponents.Count} {AppResources.Col_Records})";
                    ws1.Cell(r, 1).Style.Font.Bold = true;
                    r++;

                    ws1.Cell(r, 1).Value = "#"; ws1.Cell(r, 2).Value = AppResources.Att_DateTime; ws1.Cell(r, 3).Value = AppResources.UI_TrackMap_Competitor; ws1.Cell(r, 4).Value = AppResources.App_Base; ws1.Cell(r, 5).Value = AppResources.UI_TrackMap_Competitor_Dist; ws1.Cell(r, 6).Value = $"{AppResources.Col_SaniyeFarki} (s)"; ws1.Cell(r, 7).Value = AppResources.UI_Speed_Kmh; ws1.Cell(r, 8).Value = AppResources.Col_Operator;
                    for (int c = 1; c <= 8; c++) { ws1.Cell(r, c).Style.Font.Bold = true; ws1.Cell(r, c).Style.Fill.BackgroundColor = XLColor.FromHtml("#FF4444"); ws1.Cell(r, c).Style.Font.FontColor = XLColor.White; }
                    for (int c = 1; c <= 8; c++)
                        ws1.Cell(r, c).Style.Font.FontColor = XLColor.White;
                    r++;

                    // seq numbers opponents from 1 on its own, independent of the sheet row.
                    int seq = 0;
                    foreach (var opp in analysis.DistanceToOpponents)
                    {
                        seq++;
                        ws1.Cell(r, 1).Value = seq;
                        ws1.Cell(r, 2).Value = opp.Time?.ToString("dd.MM.yyyy HH:mm:ss") ?? "";
                        // Only the last four characters of the opponent number are shown, so
                        // "123456789" becomes "...6789". A number of four characters or fewer is
                        // shown whole behind the "...". Number must be non-null, since Substring
                        // is called on it directly.
                        ws1.Cell(r, 3).Value = $"...{opp.Number.Substring((opp.Number.Length > 4 ? opp.Number.Length - 4 : 0))}";
                        ws1.Cell(r, 4).Value = opp.BaseNumber ?? "";
                        // The distance is interpolated with its unit, so the cell is text and
                        // cannot be summed. Its decimal separator follows the current culture.
                        ws1.Cell(r, 5).Value = $"{opp.DistanceKm} {AppResources.UI_Route_Km}";
                        // The value is rounded to whole seconds with banker's rounding, so 12.5
                        // gives "12s" and 13.5 gives "14s". The "s" suffix makes the cell text
                        // rather than a number.
                        ws1.Cell(r, 6).Value = $"{Math.Round((double)opp.TimeDiffSec, 0)}s";
                        ws1.Cell(r, 7).Value = opp.EstSpeedKmH;
                        // CDR kayıtlarından operatör bilgisi
                        var oppCdr = analysis.OpponentRecords.FirstOrDefault(o => o.Number == opp.Number);
                        ws1.Cell(r, 8).Value = oppCdr?.Operator ?? "—";
                        ApplyBorderStyle(ws1.Range(r, 1, r, 8));
                        if (r % 2 == 0)
                            ws1.Range(r, 1, r, 8).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF0E6");
                        r++;
                    }
                }

                // The auto-fit runs once after every section is written, so each column fits its
                // widest value from any section.
                ws1.Columns().AdjustToContents();
                wb.SaveAs(outputPath);
                return outputPath;
            });
        }
    }
    #endregion
}
