/*
 * Builds Excel workbooks with ClosedXML from analysis data and saves them to the given path, with
 * each public method doing its work on a thread-pool task through Task.Run so the caller can await
 * it. The timeline export writes one styled sheet: a merged title, three metadata rows, a header
 * row, and one bordered, numbered row per record. The report export writes five sheets in a fixed
 * order: suspect details, contacts, base stations, IMEIs and same-name subscribers, each with a
 * styled header and zebra-shaded, bordered data rows. The route export hands its arguments to
 * RouteAnalysisInput.SaveRouteWorkbook. The timeline and report exports log success or failure
 * through Serilog and rethrow any error, so the awaited task faults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Strings;
using ClosedXML.Excel;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.ViewModels;
using Serilog;

namespace GartaTro.UI.Services.Export
{
    public partial class ExcelExportService
    {
        /// <summary>
        /// Returns filePath after the workbook is saved; the sheet layout is fixed at nine columns,
        /// and the title merge, header loop, row borders and widths below all assume that count.
        /// </summary>
        public async Task<string> ExportTimelineAsync(
            IEnumerable<TimelineRecord> records,
            string suspectPhone,
            string filePath,
            IProgress<double>? progress = null)
        {
            // The whole build and save runs inside Task.Run, so the records sequence is first
            // enumerated on a thread-pool thread rather than on the caller's thread.
            return await Task.Run(() =>
            {
                try
                {
                    // The using declaration disposes the workbook when the lambda exits, whether
                    // SaveAs succeeds or an exception is rethrown below.
                    using var workbook = new XLWorkbook();

                    var worksheet = workbook.Worksheets.Add(IletisimDogrula.Analysis.DosyaDisaAktarma.AdimIzlemeSayfasi);

                    // Set default font
                    worksheet.Style.Font.FontName = IletisimDogrula.Analysis.DosyaDisaAktarma.GenelYaziTipi;
                    // The sheet-wide font is set first, so every cell written later inherits it
                    // unless a style overrides it, as the 16-point title does.
                    worksheet.Style.Font.FontSize = 10;

                    // Title Row
                    worksheet.Range(1, 1, 1, 9).Merge().Value = IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikZamanCizelgesiRaporu;
                    // The merged span covers the same nine columns as the table, so the title is
                    // as wide as the data; the range is fetched again here to style it after the
                    // value is set.
                    var titleRange = worksheet.Range(1, 1, 1, 9);
                    titleRange.Style.Font.Bold = true;
                    titleRange.Style.Font.FontSize = 16;
                    titleRange.Style.Font.FontColor = XLColor.White;
                    titleRange.Style.Fill.BackgroundColor = XLColor.FromHtml(IletisimDogrula.Analysis.DosyaDisaAktarma.RenkBaslik);
                    titleRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    titleRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    worksheet.Row(1).Height = 35;

                    // Metadata
                    worksheet.Cell(2, 1).Value = IletisimDogrula.Analysis.DosyaDisaAktarma.EtiketAnalizTarihi;
                    // The export timestamp uses local time, formatted with the pattern string from
                    // StringTable.
                    worksheet.Cell(2, 2).Value = DateTime.Now.ToString(StringTable.CachedString622());
                    worksheet.Cell(3, 1).Value = IletisimDogrula.Analysis.DosyaDisaAktarma.EtiketHedefNumara;
                    // A null suspectPhone is replaced by the StringTable placeholder, so the cell
                    // is never left null.
                    worksheet.Cell(3, 2).Value = suspectPhone ?? StringTable.CachedString674();
                    worksheet.Cell(4, 1).Value = IletisimDogrula.Analysis.DosyaDisaAktarma.EtiketKayitSayisi;
                    // The records are materialized once so the count in row 4 and the loop below
                    // read the same items without enumerating the source twice.
                    var recordsList = records.ToList();
                    worksheet.Cell(4, 2).Value = recordsList.Count;

                    var metaRange = worksheet.Range(2, 1, 4, 1);
                    metaRange.Style.Font.Bold = true;
                    metaRange.Style.Font.FontColor = XLColor.FromHtml(IletisimDogrula.Analysis.DosyaDisaAktarma.RenkMetaEtiket);

                    // Headers (Row 6)
                    string[] headers = {
                        IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikSira,
                        IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikTarih,
                        IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikAbone,
                        IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikTelefon,
                        IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikKayitTipi,
                        IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikAciklama,
                        IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikSureBoyut,
                        IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikKonum,
                        IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikBazIstasyonu
                    };

                    // Row 5 stays empty as a gap between the metadata and the table. Header i goes
                    // to column i + 1, so this array's order must match the column numbers the
                    // record loop writes.
                    int headerRow = 6;
                    for (int i = 0; i < headers.Length; i++)
                    {
                        var cell = worksheet.Cell(headerRow, i + 1);
                        cell.Value = headers[i];
                        cell.Style.Font.Bold = true;
                        cell.Style.Fill.BackgroundColor = XLColor.FromHtml(IletisimDogrula.Analysis.DosyaDisaAktarma.RenkBaslikHucre);
                        cell.Style.Font.FontColor = XLColor.White;
                        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        cell.Style.Border.OutsideBorderColor = XLColor.FromHtml(IletisimDogrula.Analysis.DosyaDisaAktarma.RenkKenarlik);
                    }

                    // Set header height
                    worksheet.Row(headerRow).Height = 26;

                    // Data starts directly under the header at row 7, and index is a separate
                    // 1-based sequence number: the first record lands on row 7 with number 1, the
                    // second on row 8 with number 2.
                    int row = headerRow + 1;
                    int index = 1;

                    foreach (var record in recordsList)
                    {
                        worksheet.Cell(row, 1).Value = index++; worksheet.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                        var dateCell = worksheet.Cell(row, 2);
                        // A parsed date is stored as a real date value with a display format, so
                        // Excel can sort and filter it. Without one, the raw DateString text is
                        // written instead, so this column can mix dates and text.
                        if (record.DateObj.HasValue)
                        {
                            dateCell.Value = record.DateObj.Value;
                            dateCell.Style.NumberFormat.Format = IletisimDogrula.Analysis.DosyaDisaAktarma.FormatDdMmYyyyHhMmSs;
                        }
                        else
                        {
                            dateCell.Value = record.DateString;
                        }
                        dateCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                        worksheet.Cell(row, 3).Value = record.SubscriberName;
                        worksheet.Cell(row, 4).Value = record.PhoneNumber; worksheet.Cell(row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        worksheet.Cell(row, 5).Value = record.RecordType; worksheet.Cell(row, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        worksheet.Cell(row, 6).Value = record.Description;
                        worksheet.Cell(row, 7).Value = record.DurationOrSize; worksheet.Cell(row, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        worksheet.Cell(row, 8).Value = record.Location;
                        worksheet.Cell(row, 9).Value = record.BaseStation;

                        // Apply borders to all cells in row
                        var rowRange = worksheet.Range(row, 1, row, 9);
                        // Borders are applied across all nine columns of the row, including cells
                        // whose value is empty.
                        ApplyBorderStyle(rowRange);

                        // Alternate row colors
                        if (row % 2 == 1)
                        {
                            // Only odd sheet rows are shaded. Because data begins at row 7, the
                            // 1st, 3rd and 5th records (rows 7, 9, 11) get the fill, and the 2nd
                            // and 4th stay plain.
                            rowRange.Style.Fill.BackgroundColor = XLColor.FromHtml(IletisimDogrula.Analysis.DosyaDisaAktarma.RenkZebraSatir);
                        }

                        // Advances to the next sheet row; this is the only place row changes, so
                        // it also drives the shading parity above.
                        row++;
                    }

                    // Auto-fit columns after filling all data
                    worksheet.Columns().AdjustToContents();

                    // Set column widths
                    worksheet.Column(1).Width = 8;
                    // These widths are assigned after AdjustToContents, so for columns 1 to 9 they
                    // replace the auto-fitted widths and set the final layout.
                    worksheet.Column(2).Width = 20;
                    worksheet.Column(3).Width = 22;
                    worksheet.Column(4).Width = 15;
                    worksheet.Column(5).Width = 16;
                    worksheet.Column(6).Width = 30;
                    worksheet.Column(7).Width = 14;
                    worksheet.Column(8).Width = 18;
                    worksheet.Column(9).Width = 35;

                    // The file is written only here, after every row is filled, so an exception
                    // earlier in the lambda leaves no file from this call.
                    workbook.SaveAs(filePath);
                    // filePath is passed as an argument to the message template, so Serilog
                    // records it as a structured property.
                    Log.Information(IletisimDogrula.Analysis.DosyaDisaAktarma.LogExcelKaydedildi, filePath);
                    return filePath;
                }
                catch (Exception ex)
                {
                    // The exception is logged with its details, and the bare throw then rethrows
                    // it with its original stack trace, so the awaiting caller still sees the same
                    // exception.
                    Log.Error(ex, IletisimDogrula.Analysis.DosyaDisaAktarma.LogExcelDisaHata);
                    throw;
                }
            });
        }

        /// <summary>
        /// Static, unlike the timeline export, so it needs no service instance. suspect may be
        /// null; every detail row then falls back to a placeholder or an empty value, and the sheet
        /// is still written.
        /// </summary>
        public static async Task<string> ExportReportAsync(
            Models.Subscriber? suspect,
            IEnumerable<ContactDisplayItem> contacts,
            IEnumerable<BaseStationDisplayItem> baseStations,
            IEnumerable<ImeiDisplayItem> imeis,
            IEnumerable<SameNameSubscriber> sameNameSubscribers,
            string filePath,
            IProgress<double>? progress = null)
        {
            return await Task.Run(() =>
            {
                try
                {
                    using var workbook = new XLWorkbook();

                    var ws1 = workbook.Worksheets.Add(IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikAnalizOzeti);
                    ws1.Style.Font.FontName = IletisimDogrula.Analysis.DosyaDisaAktarma.GenelYaziTipi;
                    ws1.Style.Font.FontSize = 10;
                    ws1.ShowGridLines = true;

                    // The title merges four columns, although the detail rows below use only
                    // columns 1 and 2.
                    ws1.Range(1, 1, 1, 4).Merge().Value = IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikSupheliBilgileri;
                    var wsHeaderRange = ws1.Range(1, 1, 1, 4);
                    wsHeaderRange.Style.Font.Bold = true;
                    wsHeaderRange.Style.Font.FontSize = 14;
                    wsHeaderRange.Style.Font.FontColor = XLColor.White;
                    wsHeaderRange.Style.Fill.BackgroundColor = XLColor.FromHtml(IletisimDogrula.Analysis.DosyaDisaAktarma.RenkBaslikHucre);
                    wsHeaderRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws1.Row(1).Height = 30;

                    // Each row pairs a label with a value. A null suspect or null field gives the
                    // StringTable placeholder, except the name row: with suspect null, the text is
                    // a single space, which Trim turns into an empty string; with Name "Ali" and
                    // Surname null, it becomes "Ali". City and District fall back separately, so
                    // one missing part still shows the other, for example "X / " followed by the
                    // placeholder.
                    string[,] suspectInfo = new string[,]
                    {
                        { IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikTelefon, suspect?.PhoneNumber ?? StringTable.CachedString674() },
                        { IletisimDogrula.Analysis.DosyaDisaAktarma.ZSupAdSoyad, $"{suspect?.Name} {suspect?.Surname}".Trim() },
                        { IletisimDogrula.Analysis.DosyaDisaAktarma.ZSupTc, suspect?.IdentityNo ?? StringTable.CachedString674() },
                        { IletisimDogrula.Analysis.DosyaDisaAktarma.ZSupDogTar, suspect?.BirthDate ?? StringTable.CachedString674() },
                        { IletisimDogrula.Analysis.DosyaDisaAktarma.ZSupDogYer, suspect?.BirthPlace ?? StringTable.CachedString674() },
                        { IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikIl, $"{suspect?.City ?? StringTable.CachedString674()} / {suspect?.District ?? StringTable.CachedString674()}" },
                        { IletisimDogrula.Analysis.DosyaDisaAktarma.ZSupAdres, suspect?.Address ?? StringTable.CachedString674() },
                        { IletisimDogrula.Analysis.DosyaDisaAktarma.ZSupOperator, suspect?.Operator ?? StringTable.CachedString674() },
                        { IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikDurum, suspect?.Status ?? StringTable.CachedString674() }
                    };

                    // Row 2 is left blank under the title. GetLength(0) is the number of
                    // label/value pairs, so the nine pairs fill rows 3 to 11.
                    int infoRow = 3;
                    for (int i = 0; i < suspectInfo.GetLength(0); i++)
                    {
                        ws1.Cell(infoRow, 1).Value = suspectInfo[i, 0];
                        ws1.Cell(infoRow, 1).Style.Font.Bold = true;
                        // The label fill colour is a StringTable value parsed as an HTML colour
                        // string.
                        ws1.Cell(infoRow, 1).Style.Fill.BackgroundColor = XLColor.FromHtml(StringTable.CachedString649());
                        ws1.Cell(infoRow, 2).SetValue(suspectInfo[i, 1]);
                        // The border is drawn around the label and value as one two-cell range,
                        // not around each cell.
                        ws1.Range(infoRow, 1, infoRow, 2).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        ws1.Range(infoRow, 1, infoRow, 2).Style.Border.OutsideBorderColor = XLColor.FromHtml(IletisimDogrula.Analysis.DosyaDisaAktarma.RenkKenarlik);
                        infoRow++;
                    }
                    // Only the two used columns are auto-fitted, after all pairs are written, so
                    // the widths reflect the longest label and value.
                    ws1.Columns(1, 2).AdjustToContents();

                    var ws2 = workbook.Worksheets.Add(IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikTumKisiler);
                    ws2.Style.Font.FontName = IletisimDogrula.Analysis.DosyaDisaAktarma.GenelYaziTipi;
                    ws2.Style.Font.FontSize = 10;
                    ws2.ShowGridLines = true;
                    ws2.Cell(1, 1).Value = IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikAdSoyad;
                    ws2.Cell(1, 2).Value = IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikTelefon;
                    ws2.Cell(1, 3).Value = IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikKayitSayisi;
                    var ws2HeaderRange = ws2.Range(1, 1, 1, 3);
                    ws2HeaderRange.Style.Font.Bold = true;
                    ws2HeaderRange.Style.Fill.BackgroundColor = XLColor.FromHtml(IletisimDogrula.Analysis.DosyaDisaAktarma.RenkBaslikHucre);
                    ws2HeaderRange.Style.Font.FontColor = XLColor.White;
                    ws2.Row(1).Height = 25;

                    // Contact data begins at row 2, right under the header, so the odd-row shading
                    // hits rows 3, 5 and so on: the 2nd, 4th and later even-numbered contacts.
                    // This is the opposite phase from the timeline sheet.
                    int ws2Row = 2;
                    foreach (var c in contacts)
                    {
                        ws2.Cell(ws2Row, 1).SetValue(c.Name);
                        ws2.Cell(ws2Row, 2).SetValue(c.PhoneNumber);
                        // The count is written with SetValue as a number, not as text.
                        ws2.Cell(ws2Row, 3).SetValue(c.ContactCount);

                        if (ws2Row % 2 == 1)
                        {
                            ws2.Range(ws2Row, 1, ws2Row, 3).Style.Fill.BackgroundColor = XLColor.FromHtml(IletisimDogrula.Analysis.DosyaDisaAktarma.RenkZebraSatir);
                        }
                        ApplyBorderStyle(ws2.Range(ws2Row, 1, ws2Row, 3));
                        ws2Row++;
                    }
                    // Auto-fit runs after the loop so widths fit the data; with no contacts, it
                    // fits the header row alone.
                    ws2.Columns().AdjustToContents();

                    var ws3 = workbook.Worksheets.Add(IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikBazIstasyonlari);
                    ws3.Style.Font.FontName = IletisimDogrula.Analysis.DosyaDisaAktarma.GenelYaziTipi;
                    ws3.Style.Font.FontSize = 10;
                    ws3.ShowGridLines = true;
                    ws3.Cell(1, 1).Value = IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikBaz;
                    ws3.Cell(1, 2).Value = IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikKullanimSayisi;
                    var ws3HeaderRange = ws3.Range(1, 1, 1, 2);
                    ws3HeaderRange.Style.Font.Bold = true;
                    ws3HeaderRange.Style.Fill.BackgroundColor = XLColor.FromHtml(IletisimDogrula.Analysis.DosyaDisaAktarma.RenkBaslikHucre);
                    ws3HeaderRange.Style.Font.FontColor = XLColor.White;
                    ws3.Row(1).Height = 25;

                    // The base station sheet follows the contacts pattern with two columns: data
                    // from row 2, shading on odd rows.
                    int ws3Row = 2;
                    foreach (var b in baseStations)
                    {
                        ws3.Cell(ws3Row, 1).SetValue(b.BaseNumber);
                        ws3.Cell(ws3Row, 2).SetValue(b.UsageCount);

                        if (ws3Row % 2 == 1)
                        {
                            ws3.Range(ws3Row, 1, ws3Row, 2).Style.Fill.BackgroundColor = XLColor.FromHtml(IletisimDogrula.Analysis.DosyaDisaAktarma.RenkZebraSatir);
                        }
                        ApplyBorderStyle(ws3.Range(ws3Row, 1, ws3Row, 2));
                        ws3Row++;
                    }
                    // Auto-fit runs after all base station rows are written, so widths fit the
                    // longest value in each column.
                    ws3.Columns().AdjustToContents();

                    var ws4 = workbook.Worksheets.Add(IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikImeiBilgileri);
                    ws4.Style.Font.FontName = IletisimDogrula.Analysis.DosyaDisaAktarma.GenelYaziTipi;
                    ws4.Style.Font.FontSize = 10;
                    ws4.ShowGridLines = true;
                    ws4.Cell(1, 1).Value = IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikImei;
                    ws4.Cell(1, 2).Value = IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikKullanimSayisi;
                    var ws4HeaderRange = ws4.Range(1, 1, 1, 2);
                    ws4HeaderRange.Style.Font.Bold = true;
                    ws4HeaderRange.Style.Fill.BackgroundColor = XLColor.FromHtml(IletisimDogrula.Analysis.DosyaDisaAktarma.RenkBaslikHucre);
                    ws4HeaderRange.Style.Font.FontColor = XLColor.White;
                    ws4.Row(1).Height = 25;

                    // The IMEI sheet uses the same row start and odd-row shading as the two sheets
                    // before it.
                    int ws4Row = 2;
                    foreach (var i in imeis)
                    {
                        ws4.Cell(ws4Row, 1).SetValue(i.IMEI);
                        ws4.Cell(ws4Row, 2).SetValue(i.UsageCount);

                        if (ws4Row % 2 == 1)
                        {
                            ws4.Range(ws4Row, 1, ws4Row, 2).Style.Fill.BackgroundColor = XLColor.FromHtml(IletisimDogrula.Analysis.DosyaDisaAktarma.RenkZebraSatir);
                        }
                        ApplyBorderStyle(ws4.Range(ws4Row, 1, ws4Row, 2));
                        ws4Row++;
                    }
                    ws4.Columns().AdjustToContents();

                    var ws5 = workbook.Worksheets.Add(IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikAyniIsimli);
                    ws5.Style.Font.FontName = IletisimDogrula.Analysis.DosyaDisaAktarma.GenelYaziTipi;
                    ws5.Style.Font.FontSize = 10;
                    ws5.ShowGridLines = true;
                    ws5.Cell(1, 1).Value = IletisimDogrula.Analysis.DosyaDisaAktarma.BaslikTelefon;
                    // This header text comes from StringTable rather than from the
                    // DosyaDisaAktarma values used for the other headers.
                    ws5.Cell(1, 2).Value = StringTable.CachedString695();
                    var ws5HeaderRange = ws5.Range(1, 1, 1, 2);
                    ws5HeaderRange.Style.Font.Bold = true;
                    ws5HeaderRange.Style.Fill.BackgroundColor = XLColor.FromHtml(IletisimDogrula.Analysis.DosyaDisaAktarma.RenkBaslikHucre);
                    ws5HeaderRange.Style.Font.FontColor = XLColor.White;
                    ws5.Row(1).Height = 25;

                    // Same-name subscriber rows start at row 2, with shading on odd rows like the
                    // other list sheets.
                    int ws5Row = 2;
                    foreach (var s in sameNameSubscribers)
                    {
                        ws5.Cell(ws5Row, 1).SetValue(s.PhoneNumber);
                        ws5.Cell(ws5Row, 2).SetValue(s.FileName);

                        if (ws5Row % 2 == 1)
                        {
                            ws5.Range(ws5Row, 1, ws5Row, 2).Style.Fill.BackgroundColor = XLColor.FromHtml(IletisimDogrula.Analysis.DosyaDisaAktarma.RenkZebraSatir);
                        }
                        ApplyBorderStyle(ws5.Range(ws5Row, 1, ws5Row, 2));
                        ws5Row++;
                    }
                    ws5.Columns().AdjustToContents();

                    // The workbook is saved once, after all five sheets are built, so a failure on
                    // any sheet leaves no file from this call.
                    workbook.SaveAs(filePath);
                    // filePath is logged as a structured property of the success message.
                    Log.Information(IletisimDogrula.Analysis.DosyaDisaAktarma.LogExcelRaporKaydedildi, filePath);
                    return filePath;
                }
                catch (Exception ex)
                {
                    // The report error is logged before the rethrow, so the failure is recorded
                    // even if the caller handles the exception silently.
                    Log.Error(ex, IletisimDogrula.Analysis.DosyaDisaAktarma.LogExcelRaporHata);
                    throw;
                }
            });
        }

        /// <summary>
        /// Adds no try/catch or logging, so any exception from the internal method surfaces to the
        /// caller only through the returned task.
        /// </summary>
        public async Task<string> ExportRouteAnalysisAsync(SubscriberRouteAnalysis analysis, string filePath)
        {
            return await Task.Run(() => ExportRouteAnalysisInternal(analysis, filePath));
        }

        /// <summary>
        /// Writes the step-by-step route workbook into the filePath folder and returns the saved
        /// file's path.
        /// </summary>
        private static string ExportRouteAnalysisInternal(SubscriberRouteAnalysis analysis, string filePath)
        {
            // Both arguments are carried in a RouteAnalysisInput initializer, and the method
            // returns whatever SaveRouteWorkbook returns.
            return new RouteAnalysisInput { Analysis = analysis, FilePath = filePath }.SaveRouteWorkbook();
        }
    }
}
