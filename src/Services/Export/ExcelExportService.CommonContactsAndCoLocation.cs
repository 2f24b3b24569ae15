/*
 * Three exports build a one-sheet ClosedXML workbook, each with the same layout: a merged title in
 * row 1, bold label/value summary pairs from row 2, column headers in row 6 and data rows from row
 * 7. The common-contact export writes one shaded-or-plain row per contact and saves to the exact
 * path it is given. The base-station export does its work inside a thread-pool task and saves into
 * the given folder under a timestamped file name. The co-location export writes one row per
 * participant and groups each result's rows by merging the shared columns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using GartaTro.UI.Constants;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services.Excel;
using GartaTro.UI.ViewModels;
using Serilog;

namespace GartaTro.UI.Services.Export
{
    /// <summary>
    /// Excel export servisi - ClosedXML ile analiz raporlarını Excel formatında dışa aktarır
    /// </summary>
    public partial class ExcelExportService
    {
        /// <summary>
        /// Builds the common-contacts report. The sequence is materialised once, and that list
        /// feeds both the total in row 4 and the data loop. Returns the same savePath it received
        /// after saving. Any exception is logged and rethrown unchanged.
        /// </summary>
        public string ExportCommonContactsToExcel(
        IEnumerable<CommonContactDisplayItem> commonContacts,
        string? associatedPhoneNumber,
        string savePath)
        {
            // The catch only adds a log entry. Callers still receive the original exception, with
            // its stack trace kept by the bare throw.
            try
            {
                // The workbook is disposed when the block exits, which comes after SaveAs, so
                // nothing written to it is lost.
                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add(ExportConstants.CommonContactsSheetName);

                    // Excel Font Ayarları
                    worksheet.Style.Font.FontName = ExportConstants.ExcelFontName;
                    worksheet.Style.Font.FontSize = 10;

                    // ✅ Başlık
                    worksheet.Range(1, 1, 1, 6).Merge().Value = ExportConstants.CommonContactsReportTitle;
                    // The merged range is fetched again so that font, fill and alignment apply
                    // across all six title cells, not only the top-left one that holds the value.
                    var headerRange = worksheet.Range(1, 1, 1, 6);
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Font.FontSize = 16;
                    headerRange.Style.Font.FontColor = XLColor.White;
                    // This title uses white text on a fill taken from HeaderFontColor. The other
                    // two reports instead use HeaderFontColor as the text colour and set no fill.
                    headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml(ExportConstants.HeaderFontColor);
                    headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    worksheet.Row(1).Height = 35;

                    // Bilgi satırları
                    worksheet.Cell(2, 1).Value = ExportConstants.ReportDate;
                    // The stamp uses local machine time, formatted by DateTimeFormat.
                    worksheet.Cell(2, 2).Value = DateTime.Now.ToString(ExportConstants.DateTimeFormat);

                    worksheet.Cell(3, 1).Value = ExportConstants.AssociatedPhoneNumber;
                    // A null associated number is shown as the NotSpecified text rather than left
                    // as an empty cell.
                    worksheet.Cell(3, 2).Value = associatedPhoneNumber ?? UIConstants.UI.NotSpecified;

                    worksheet.Cell(4, 1).Value = ExportConstants.TotalCommonContacts;
                    // ToList means the input is enumerated exactly once. A lazy query passed in is
                    // therefore not re-run between counting and writing rows.
                    var commonContactsList = commonContacts.ToList();
                    // An empty input still produces a valid file, with 0 here and only the header
                    // row below.
                    worksheet.Cell(4, 2).Value = commonContactsList.Count;

                    // ✅ Bilgi satırları modern renk
                    var infoRange = worksheet.Range(2, 1, 4, 1);
                    infoRange.Style.Font.Bold = true;
                    infoRange.Style.Font.FontColor = XLColor.FromHtml(ExportConstants.ModernHeaderColor);

                    // ✅ Tablo başlıkları (Modern 6 column)
                    string[] headers =
                    {
                        UIConstants.UI.OrderNumberHeader,
                        UIConstants.TableHeaders.NameSurname,
                        ExportConstants.PhoneNumber,
                        ExportConstants.MatchingTimesCount,
                        ExportConstants.TotalCallsCount,
                        ExportConstants.CallDetails
                    };

                    // Row 5 stays blank as a spacer between the summary block and the table.
                    var tableHeaderRow = 6;
                    // The header count and the six-column title merge must agree. Adding a header
                    // means widening the title range, the row range and the width list as well.
                    for (int i = 0; i < headers.Length; i++)
                    {
                        var cell = worksheet.Cell(tableHeaderRow, i + 1);
                        cell.Value = headers[i];
                        cell.Style.Font.Bold = true;
                        cell.Style.Fill.BackgroundColor = XLColor.FromHtml(ExportConstants.ModernHeaderColor);
                        cell.Style.Font.FontColor = XLColor.White;
                        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        cell.Style.Border.OutsideBorderColor = XLColor.FromHtml(ExportConstants.ModernBorderColor);
                    }
                    // Header height is set once, after all six header cells are styled.
                    worksheet.Row(tableHeaderRow).Height = 26;

                    // Data starts directly under the header, and counter gives the 1-based serial
                    // number shown in column 1.
                    int dataRow = tableHeaderRow + 1;
                    int counter = 1;

                    // ✅ Data rows modern alternating colors
                    foreach (var contact in commonContactsList)
                    {
                        // Sıra No
                        worksheet.Cell(dataRow, 1).Value = counter++;
                        // Serial numbers are centred and bold so each row's index stands out next
                        // to the bold name.
                        worksheet.Cell(dataRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        worksheet.Cell(dataRow, 1).Style.Font.Bold = true;

                        // Ad Soyad
                        worksheet.Cell(dataRow, 2).Value = contact.FullName;
                        // Names are bold to make them the visual key of each row. The phone number
                        // follows, centred.
                        worksheet.Cell(dataRow, 2).Style.Font.Bold = true;

                        // Telefon Numarası
                        worksheet.Cell(dataRow, 3).Value = contact.PhoneNumber;
                        worksheet.Cell(dataRow, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                        // Eşleşme Sayısı
                        worksheet.Cell(dataRow, 4).Value = contact.MatchingSubscriberCountDisplay;
                        // This column shows the display string prepared on the item, not a raw
                        // number. Column 5 holds the raw TotalCalls value.
                        worksheet.Cell(dataRow, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                        // Toplam Çağrı
                        worksheet.Cell(dataRow, 5).Value = contact.TotalCalls;
                        worksheet.Cell(dataRow, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                        // Çağrı Detayları
                        worksheet.Cell(dataRow, 6).Value = contact.CallDetails;
                        // Call details can be long, so wrapping keeps the 50-wide column readable
                        // instead of spilling text into neighbouring cells.
                        worksheet.Cell(dataRow, 6).Style.Alignment.WrapText = true;

                        // The row range spans exactly the six table columns, so borders and
                        // shading stop at the table edge.
                        var modernRowRange = worksheet.Range(dataRow, 1, dataRow, 6);
                        // Borders are applied per row before shading. Rows therefore keep their
                        // outline whether or not they are filled.
                        ApplyBorders(modernRowRange);

                        // ✅ Alternatif satır renkleri
                        if (dataRow % 2 == 1)
                        {
                            // Shading keys off the sheet row number, not the contact index. With
                            // data starting at row 7 (odd), the 1st, 3rd and 5th contacts are
                            // shaded and the 2nd and 4th are not.
                            modernRowRange.Style.Fill.BackgroundColor = XLColor.FromHtml(ExportConstants.VeryLightGray);
                        }

                        // Advances exactly one row per contact, since no cell in this method spans
                        // rows.
                        dataRow++;
                    }

                    // The explicit widths set just after this call apply to each of the six table
                    // columns.
                    worksheet.Columns().AdjustToContents();

                    // ✅ Kolon genişlikleri
                    worksheet.Column(1).Width = 8;
                    // Column 6 gets the widest setting because it holds the wrapped call details.
                    worksheet.Column(2).Width = 25;
                    worksheet.Column(3).Width = 16;
                    worksheet.Column(4).Width = 16;
                    worksheet.Column(5).Width = 16;
                    worksheet.Column(6).Width = 50;

                    // Here savePath is the full file path passed to SaveAs. The two other exports
                    // treat their savePath as a folder and add a generated file name.
                    workbook.SaveAs(savePath);
                    // The log message template receives the saved path as its single argument.
                    Log.Information(ExportConstants.CommonContactsExportCompletedMessage, savePath);
                    // Returned only after SaveAs has finished without throwing.
                    return savePath;
                }
            }
            catch (Exception ex)
            {
                // Logging happens before the rethrow, so a failure is recorded even if the caller
                // swallows the exception.
                Log.Error(ex, ExportConstants.CommonContactsExportErrorMessage);
                throw;
            }
        }

        // ✅ Base Station Location Excel Export
        public async Task<string> ExportBaseStationLocationsToExcelAsync(
          List<BaseStationUsageInfo> stations,
          string savePath)
        {
            // Logs a start message, then builds and saves the base-station report on a thread-pool
            // thread. The awaited result is the full path of the created file. This method has no
            // catch, so exceptions from the task surface when the caller awaits it.
            Log.Information(ExportConstants.BaseStationExcelStartingMessage);

            // Task.Run moves workbook building and disk writing off the caller's thread. The
            // lambda's return value becomes the awaited string.
            return await Task.Run(() =>
            {
                // The workbook is created and disposed entirely inside the task, so no ClosedXML
                // object crosses threads.
                using (var workbook = new XLWorkbook())
                {
                    var ws = workbook.Worksheets.Add(ExportConstants.BaseStationSheetName);

                    // Excel Font Ayarları
                    ws.Style.Font.FontName = ExportConstants.ExcelFontName;
                    // The base font size comes from ExcelFontSize here, while the other two
                    // exports hard-code 10.
                    ws.Style.Font.FontSize = ExportConstants.ExcelFontSize;

                    // ✅ Modern Header (Merge edildi: 7 kolon)
                    ws.Range(1, 1, 1, 7).Merge().Value = ExportConstants.BaseStationLocationReport;

                    // The seven-column merge matches the seven headers below. The title gets
                    // coloured text with no background fill.
                    var headerRange = ws.Range(1, 1, 1, 7);
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Font.FontSize = 16;
                    headerRange.Style.Font.FontColor = XLColor.FromHtml(ExportConstants.HeaderFontColor);
                    headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    ws.Row(1).Height = 40;

                    // Bilgi satırları
                    ws.Cell(2, 1).Value = ExportConstants.ReportDate;
                    ws.Cell(2, 2).Value = DateTime.Now.ToString(ExportConstants.DateTimeFormat);

                    ws.Cell(3, 1).Value = UIConstants.TableHeaders.BaseStation;
                    // Only stations with a non-blank CellId count toward the summary figures. The
                    // table below still loops over the full stations list.
                    var nonNullStations = stations.Where(x => !string.IsNullOrWhiteSpace(x.CellId)).ToList();
                    // Raw interaction total. Example: stations with Count 5 and Count 2 give 7.
                    int totalInteractions = nonNullStations.Sum(x => x.Count);
                    // Each station adds its BaseNumber when that parses as an int, and otherwise
                    // falls back to its Count. Example: (Count 5, BaseNumber "3") and (Count 2,
                    // BaseNumber "abc") give 3 + 2 = 5.
                    var displayedCount = nonNullStations.Sum(x => int.TryParse(x.BaseNumber, out var numCount) ? numCount : x.Count);

                    // With the two stations above, this cell reads "2 (iletişim: 7, gösterilen:
                    // 5)".
                    ws.Cell(3, 2).Value = $"{nonNullStations.Count} (iletişim: {totalInteractions}, gösterilen: {displayedCount})";

                    var infoRange = ws.Range(2, 1, 3, 1);
                    infoRange.Style.Font.Bold = true;
                    infoRange.Style.Font.FontColor = XLColor.FromHtml(ExportConstants.ModernHeaderColor);

                    string[] headers =
                    {
                        ExportConstants.CellIdColumn,
                        ExportConstants.OperatorColumn,
                        ExportConstants.CitySubscriberColumn,
                        ExportConstants.InteractionCountColumn,
                        ExportConstants.LocationQualityColumn,
                        ExportConstants.AddressColumn,
                        ExportConstants.LocationCoordinatesColumn
                    };

                    // As in the other reports, the table header sits in row 6, leaving rows 4 and
                    // 5 empty under the two summary rows.
                    var tableHeaderRow = 6;

                    // Headers are placed cell by cell instead of in a loop because columns 4 and 5
                    // get special handling.
                    ws.Cell(tableHeaderRow, 1).Value = headers[0];
                    ws.Cell(tableHeaderRow, 2).Value = headers[1];
                    ws.Cell(tableHeaderRow, 3).Value = headers[2];
                    ws.Cell(tableHeaderRow, 4).Value = ExportConstants.UsageInformation; // Interactions
                    // Columns 4 and 5 of the header row are merged next. Excel then displays only
                    // the top-left cell's label across both columns.
                    ws.Cell(tableHeaderRow, 4).Style.Font.FontColor = XLColor.White;
                    ws.Range(tableHeaderRow, 4, tableHeaderRow, 5).Merge(); // 4-5 = interaction + location
                    ws.Cell(tableHeaderRow, 5).Style.Font.FontColor = XLColor.White;
                    ws.Cell(tableHeaderRow, 5).Value = headers[4];
                    ws.Cell(tableHeaderRow, 5).SetValue(ExportConstants.InteractionCountColumn);

                    ws.Cell(tableHeaderRow, 6).Value = headers[5];
                    ws.Cell(tableHeaderRow, 7).Value = headers[6];
                    ws.Row(tableHeaderRow).Height = 26;

                    // ✅ Modern header styling row 6
                    for (int i = 0; i < 7; i++)
                    {
                        // Styling covers all seven header cells, merged ones included, so the fill
                        // and border run unbroken across the row.
                        var cell = ws.Cell(tableHeaderRow, i + 1);
                        cell.Style.Font.Bold = true;
                        cell.Style.Fill.BackgroundColor = XLColor.FromHtml(ExportConstants.ModernHeaderColor);
                        cell.Style.Font.FontColor = XLColor.White;
                        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        // Header cells get a medium outline, heavier than the thin borders on the
                        // data rows.
                        cell.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
                        cell.Style.Border.OutsideBorderColor = XLColor.FromHtml(ExportConstants.BorderColor);
                    }

                    // ✅ Data rows with modern styling
                    int cdrRow = tableHeaderRow + 1;
                    // Rows are written in list order with no sorting or filtering.
                    foreach (var s in stations)
                    {
                        // Null CellId and Operator values become empty strings, so a missing value
                        // leaves the cell blank instead of failing.
                        ws.Cell(cdrRow, 1).Value = s.CellId ?? "";                         // CellID
                        ws.Cell(cdrRow, 2).Value = s.Operator ?? "";                       // Operatör
                        // A missing city code is shown as "-" inside the CitySubscriberFormat
                        // pattern, followed by the station number.
                        ws.Cell(cdrRow, 3).Value = string.Format(ExportConstants.CitySubscriberFormat, s.CityCode ?? "-", s.Number);
                        ws.Cell(cdrRow, 4).Value = s.Count;                                 // İletişim
                        // Quality, address and coordinates are all written as empty text when
                        // blank or whitespace. A whitespace-only value therefore never appears in
                        // the sheet.
                        ws.Cell(cdrRow, 5).Value = string.IsNullOrWhiteSpace(s.BaseLocationQuality) ? "" : s.BaseLocationQuality; // ✅ Kalite - Empty if none
                        ws.Cell(cdrRow, 6).Value = string.IsNullOrWhiteSpace(s.FormattedAddress) ? "" : s.FormattedAddress; // Adres - Empty if none
                        ws.Cell(cdrRow, 7).Value = string.IsNullOrWhiteSpace(s.BaseLocation) ? "" : s.BaseLocation; // ✅ Koord - Empty if none

                        // Each data row gets thin inner and outer borders across its seven cells.
                        // Unlike the common-contacts table, there is no alternate shading.
                        var modernDataRange = ws.Range(cdrRow, 1, cdrRow, 7);
                        modernDataRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                        modernDataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        modernDataRange.Style.Border.OutsideBorderColor = XLColor.FromHtml(ExportConstants.BorderColor);

                        cdrRow++;
                    }

                    // The fixed widths that follow replace the auto-fit result for each of the
                    // seven table columns.
                    ws.Columns().AdjustToContents();

                    // ✅ Kolon genişlikleri - Perfect sizing for modern table
                    ws.Column(1).Width = 22;  // CellID
                    ws.Column(2).Width = 24;  // Operatör
                    ws.Column(3).Width = 28;  // Şehir / Abone No
                    ws.Column(4).Width = 14; // İletişim
                    ws.Column(5).Width = 18;  // Konum Kalitesi
                    ws.Column(6).Width = 55;  // Adres
                    ws.Column(7).Width = 30;  // Koordinat

                    // Dosyayı kaydet
                    var safeTimestamp = DateTime.Now.ToString(ExportConstants.FileTimestampFormat);
                    // The timestamp replaces the "{0}" placeholder in FileNameFormat, producing a
                    // file name that changes with the export time.
                    var filename = ExportConstants.FileNameFormat.Replace("{0}", safeTimestamp);
                    // savePath is treated as a folder here, and the generated name is appended to
                    // it.
                    var filePath = Path.Combine(savePath, filename);

                    // SaveAs writes inside the task, so the file exists by the time the awaited
                    // path is returned.
                    workbook.SaveAs(filePath);
                    Log.Information(ExportConstants.BaseStationExcelRecordCountMessage, filePath);

                    // This value becomes the result of the awaited Task<string>.
                    return filePath;
                }
            });
        }

        /// <summary>
        /// Writes each co-location result as a block of rows, one per participant. Time window and
        /// distance are merged down the block. Location and base numbers are merged too when the
        /// participants share one location, and are written per row otherwise. Saves into the
        /// savePath folder under a timestamped name, logs, and rethrows any failure.
        /// </summary>
        public string ExportCoLocationResultsToExcel(
List<CoLocationResult> results,
string fileName,
string savePath)
        {
            // The same log-then-rethrow pattern as the common-contacts export.
            try
            {
                // The workbook lives only for this block and is disposed after saving.
                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add(ExportConstants.CoLocationSheetName);

                    // Excel Font Ayarları
                    worksheet.Style.Font.FontName = ExportConstants.ExcelFontName;
                    worksheet.Style.Font.FontSize = 10;

                    // Ana Başlık
                    worksheet.Range(1, 1, 1, 7).Merge().Value = ExportConstants.CoLocationReportTitle;
                    var headerRange = worksheet.Range(1, 1, 1, 7);
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Font.FontSize = 16;
                    headerRange.Style.Font.FontColor = XLColor.FromHtml(ExportConstants.HeaderFontColor);
                    headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    worksheet.Row(1).Height = 40;

                    // Bilgi Satırları
                    worksheet.Cell(2, 1).Value = ExportConstants.ReportDate;
                    worksheet.Cell(2, 2).Value = DateTime.Now.ToString(ExportConstants.DateTimeFormat);

                    worksheet.Cell(3, 1).Value = ExportConstants.CoLocationTotalMatches;
                    // Exact matches are counted directly.
                    var exactMatchCount = results.Count(r => r.IsExactMatch);
                    // Every non-exact result counts as brief. Example: 10 results with 4 exact
                    // give Brief 6.
                    var briefMatchCount = results.Count - exactMatchCount;
                    var multiSubscriberCount = results.Count(r => r.IsMultiSubscriber);
                    // The multi-subscriber part is appended only when at least one result is
                    // flagged. With none, the text ends after the brief count.
                    var multiSubscriberInfo = multiSubscriberCount > 0 ? $", Çoklu Abone: {multiSubscriberCount}" : "";
                    // With the example numbers and 2 multi-subscriber results, the text reads "10
                    // (SpRED: 4, Brief: 6, Çoklu Abone: 2)".
                    worksheet.Cell(3, 2).Value = $"{results.Count} (SpRED: {exactMatchCount}, Brief: {briefMatchCount}{multiSubscriberInfo})";

                    worksheet.Cell(4, 1).Value = ExportConstants.CoLocationUniqueParticipants;
                    // Participants from all results are flattened, blank numbers dropped and the
                    // rest deduplicated by exact string equality. Example: {A, B} and {B, C, ""}
                    // give 3.
                    var uniqueParticipants = results.SelectMany(r => r.Participants).Select(p => p.Number).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().Count();
                    worksheet.Cell(4, 2).Value = $"{uniqueParticipants} (Benzersiz)";

                    var infoRange = worksheet.Range(2, 1, 4, 1);
                    infoRange.Style.Font.Bold = true;
                    infoRange.Style.Font.FontColor = XLColor.FromHtml(ExportConstants.ModernHeaderColor);

                    // ✅ TEK TABLO - Grup başlığı yok!
                    string[] headers = {
                        ExportConstants.CoLocationTimeHeader,
                        ExportConstants.CoLocationNameHeader,
                        ExportConstants.CoLocationNumberHeader,
                        ExportConstants.CoLocationStayTimeHeader,
                        ExportConstants.CoLocationDistanceHeader,
                        ExportConstants.CoLocationLocationHeader,
                        ExportConstants.CoLocationBaseNumberHeader
                    };

                    // currentRow marks the header row. Data starts one row below it.
                    int currentRow = 6;
                    for (int i = 0; i < headers.Length; i++)
                    {
                        var cell = worksheet.Cell(currentRow, i + 1);
                        cell.Value = headers[i];
                        cell.Style.Font.Bold = true;
                        cell.Style.Fill.BackgroundColor = XLColor.FromHtml(ExportConstants.ModernHeaderColor);
                        cell.Style.Font.FontColor = XLColor.White;
                        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        cell.Style.Border.OutsideBorderColor = XLColor.FromHtml(ExportConstants.BorderColor);
                    }
                    worksheet.Row(currentRow).Height = 26;

                    // dataRow moves down one row per participant across all results, so groups
                    // stack with no gap.
                    int dataRow = currentRow + 1;

                    // Tüm sonuçları tek tek yaz
                    foreach (var result in results)
                    {
                        // startRow records where this result's block begins. The merges after the
                        // participant loop use it.
                        var startRow = dataRow;
                        // The participant count decides how many rows this result takes and
                        // whether the merge step has anything to combine.
                        var participantCount = result.Participants.Count;

                        // Tek konum kontrolü: tüm katılımcılar aynı baz numarasındaysa birleşik yazılır
                        var isSharedLocation = result.IsExactMatch;
                        // A result that is not an exact match can still count as shared when it
                        // has more than one participant and they all report the same base number.
                        if (!isSharedLocation && participantCount > 1)
                        {
                            // Base numbers are trimmed, and empty ones ignored, before the
                            // distinct check. " 123" and "123 " count as one value, and a
                            // participant with no base number does not block sharing. Example:
                            // {"123", null} still counts as shared.
                            var distinctBaseNumbers = result.Participants
                                .Select(p => p.BaseNumber?.Trim())
                                .Where(n => !string.IsNullOrEmpty(n))
                                .Distinct()
                                .ToList();

                            // Exactly one distinct value means one common base. Zero values (all
                            // blank) or two or more leave the location per participant.
                            if (distinctBaseNumbers.Count == 1)
                            {
                                isSharedLocation = true;
                            }
                        }

                        // Name, number and signal times are written per participant on every path.
                        // Columns 6 and 7 depend on isSharedLocation.
                        foreach (var participant in result.Participants)
                        {
                            // currentDataRow is fixed for this participant before dataRow advances
                            // at the end of the iteration.
                            var currentDataRow = dataRow;

                            // Katılımcı bilgileri
                            var nameCell = worksheet.Cell(currentDataRow, 2);
                            nameCell.Value = participant.Name;
                            nameCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                            nameCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                            nameCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                            nameCell.Style.Border.OutsideBorderColor = XLColor.FromHtml(ExportConstants.BorderColor);

                            var numberCell = worksheet.Cell(currentDataRow, 3);
                            // The number is set with SetValue, while the name just above uses
                            // Value.
                            numberCell.SetValue(participant.Number);
                            numberCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                            numberCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                            numberCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                            numberCell.Style.Border.OutsideBorderColor = XLColor.FromHtml(ExportConstants.BorderColor);

                            var signalCell = worksheet.Cell(currentDataRow, 4);
                            signalCell.SetSafeValue(participant.FormattedSignalTimes); // ✅ Use safe value method
                            signalCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                            signalCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                            signalCell.Style.Alignment.WrapText = true;
                            signalCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                            signalCell.Style.Border.OutsideBorderColor = XLColor.FromHtml(ExportConstants.BorderColor);

                            // Farklı konumdaki katılımcılar için ek sütunları doldur
                            if (!isSharedLocation)
                            {
                                // Each location part falls back to the result's value on its own.
                                // A participant with no City but its own District uses the
                                // result's City together with its own District.
                                string cityDistrictMahalle = BaseStationParser.FormatCityDistrictMahalle(
                                    participant.City ?? result.City,
                                    participant.District ?? result.District,
                                    participant.Mahalle ?? result.Mahalle);

                                var locationCell = worksheet.Cell(currentDataRow, 6);
                                locationCell.SetSafeValue(cityDistrictMahalle); // ✅ Use safe value method
                                locationCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                                locationCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                                locationCell.Style.Alignment.WrapText = true;
                                locationCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                                locationCell.Style.Border.OutsideBorderColor = XLColor.FromHtml(ExportConstants.BorderColor);

                                // ✅ Baz Numaralarını Katılımcı Bazında Al - Use SafeValue
                                var baseNumberCell = worksheet.Cell(currentDataRow, 7);
                                // A participant without a base number shows the result-level
                                // DisplayBaseNumber. Otherwise the participant's own
                                // DisplayBaseNumber is shown.
                                string baseNumbers = string.IsNullOrWhiteSpace(participant.BaseNumber) ? result.DisplayBaseNumber : participant.DisplayBaseNumber;
                                baseNumberCell.SetSafeValue(baseNumbers); // ✅ Safe value prevents Excel cell length issues
                                baseNumberCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                                baseNumberCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                                baseNumberCell.Style.Alignment.WrapText = true;
                                baseNumberCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                                baseNumberCell.Style.Border.OutsideBorderColor = XLColor.FromHtml(ExportConstants.BorderColor);
                            }

                            // One row per participant. After the loop, dataRow points to the row
                            // after this result's block.
                            dataRow++;
                        }

                        // endRow is the last row written for this result. For a single participant
                        // it equals startRow.
                        var endRow = dataRow - 1;

                        // Zaman Aralığı - Merge işlemi
                        var timeCell = worksheet.Range(startRow, 1, endRow, 1);
                        // Merging happens only when the block spans more than one row. A
                        // single-participant result keeps a plain cell.
                        if (endRow > startRow) timeCell.Merge();
                        timeCell.Value = result.TimeWindow;
                        timeCell.Style.Font.Bold = true;
                        timeCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        timeCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        timeCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        timeCell.Style.Border.OutsideBorderColor = XLColor.FromHtml(ExportConstants.BorderColor);

                        // Mesafe - Merge işlemi
                        var distanceCell = worksheet.Range(startRow, 5, endRow, 5);
                        if (endRow > startRow) distanceCell.Merge();
                        // Distance is written once for the whole block, like the time window,
                        // because it belongs to the result rather than to a participant.
                        distanceCell.Value = result.DistanceDisplay;
                        distanceCell.Style.Font.Bold = true;
                        distanceCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        distanceCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        distanceCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        distanceCell.Style.Border.OutsideBorderColor = XLColor.FromHtml(ExportConstants.BorderColor);

                        // Ortak konumdaki kayıtlar için Konum ve Baz Numara - Merge işlemi
                        if (isSharedLocation)
                        {
                            // Konum - Merge işlemi
                            var locationMergedCell = worksheet.Range(startRow, 6, endRow, 6);
                            // In the shared case, columns 6 and 7 were left empty in the
                            // participant loop. They are merged here and filled once from
                            // result-level values.
                            if (endRow > startRow) locationMergedCell.Merge();

                            // ✅ Konum bilgisini SafeValue ile set et
                            locationMergedCell.SetSafeValue(result.LocationSummary);

                            locationMergedCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                            locationMergedCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                            locationMergedCell.Style.Alignment.WrapText = true;
                            locationMergedCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                            locationMergedCell.Style.Border.OutsideBorderColor = XLColor.FromHtml(ExportConstants.BorderColor);

                            // Baz Numaraları - Use SafeValue
                            var baseNumberMergedCell = worksheet.Range(startRow, 7, endRow, 7);
                            // The same single-row guard applies to the base-number column.
                            if (endRow > startRow) baseNumberMergedCell.Merge();

                            // ✅ Baz numaralarını SafeValue ile set et
                            baseNumberMergedCell.SetSafeValue(result.DisplayBaseNumber);

                            baseNumberMergedCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                            baseNumberMergedCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                            baseNumberMergedCell.Style.Alignment.WrapText = true;
                            baseNumberMergedCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                            baseNumberMergedCell.Style.Border.OutsideBorderColor = XLColor.FromHtml(ExportConstants.BorderColor);
                        }

                        // Grup çizgileri
                        var groupRange = worksheet.Range(startRow, 1, endRow, 7);
                        // Group borders are applied last, so every cell in the block gets thin
                        // inner lines even where earlier steps styled only some cells.
                        groupRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                        groupRange.Style.Border.InsideBorderColor = XLColor.FromHtml(ExportConstants.BorderColor);
                        groupRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        groupRange.Style.Border.OutsideBorderColor = XLColor.FromHtml(ExportConstants.BorderColor);
                    }

                    // Görünüm ayarları
                    worksheet.ShowGridLines = true;

                    // Kolon genişlikleri
                    worksheet.Column(1).Width = 22;   // Zaman Aralığı
                    // Widths are set explicitly without auto-fit. Base numbers get the widest
                    // column because they can be long lists and wrap.
                    worksheet.Column(2).Width = 24;   // Ad Soyad
                    worksheet.Column(3).Width = 16;   // Numara
                    worksheet.Column(4).Width = 20;   // Sinyal Zamanları
                    worksheet.Column(5).Width = 15;   // Mesafe
                    worksheet.Column(6).Width = 28;   // İl/İlçe/Mah
                    worksheet.Column(7).Width = 70;   // ✅ Baz Numaraları

                    // ✅ Dosyayı kaydet - safe filename format
                    var safeTimestamp = DateTime.Now.ToString(ExportConstants.FileTimestampFormat);
                    // The file name comes from FileNameFormat with the timestamp in place of
                    // "{0}", and savePath is treated as a folder.
                    var filename = ExportConstants.FileNameFormat.Replace("{0}", safeTimestamp);
                    var filePath = Path.Combine(savePath, filename);

                    // The completion message is logged only after SaveAs succeeds.
                    workbook.SaveAs(filePath);
                    Log.Information(ExportConstants.CoLocationExportCompletedMessage, filePath);

                    // The full path of the new file is returned, not the folder that was passed
                    // in.
                    return filePath;
                }
            }
            catch (Exception ex)
            {
                // The error is logged with its exception, then rethrown so the caller still sees
                // the failure.
                Log.Error(ex, ExportConstants.CoLocationExportErrorMessage);
                throw;
            }
        }

    }
}
