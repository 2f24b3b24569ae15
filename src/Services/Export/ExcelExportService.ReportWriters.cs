/*
 * Builds Excel reports with ClosedXML: a base station usage sheet and a sheet of matched contact
 * records that compares two record sets side by side. Both writers follow the same path. Each
 * creates a workbook with one worksheet and writes a bold header row in row 1. It then writes one
 * data row per item from row 2 onward, auto-fits the columns, and saves the workbook under a
 * timestamped name in its own output directory. Finally it logs and returns the full path, and any
 * exception is logged and rethrown. The contact writer lets the caller choose and order columns
 * and labels the paired columns with two suffixes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Models.ContactAnalysis;
using Serilog;

namespace GartaTro.UI.Services.Export
{
    /// <summary>
    /// ExcelExportService - Excel raporları oluşturma
    /// </summary>
    public partial class ExcelExportService
    {
        private sealed partial class BaseStationExportWriter
        {
            /// <summary>
            /// Baz istasyonu kullanım raporu oluşturur
            /// </summary>
            internal string WriteBaseStationReport()
            {
                // Any failure while building or saving is logged and then rethrown with a bare
                // throw, which keeps the original stack trace, so the caller still receives the
                // exception and no path is returned.
                try
                {
                    // The using declaration disposes the workbook when the try block is left,
                    // after SaveAs on success or during the unwind when an exception is thrown.
                    using var workbook = new XLWorkbook();
                    var sheet = workbook.Worksheets.Add("Baz İstasyonu Kullanımı");

                    // Başlıklar
                    sheet.Cell(1, 1).Value = "Baz İstasyonu";
                    sheet.Cell(1, 2).Value = "Operatör";
                    sheet.Cell(1, 3).Value = "Şehir";
                    sheet.Cell(1, 4).Value = "İlçe";
                    sheet.Cell(1, 5).Value = "Adres";
                    sheet.Cell(1, 6).Value = "Kullanım Sayısı";
                    sheet.Cell(1, 7).Value = "İlk Kullanım";
                    sheet.Cell(1, 8).Value = "Son Kullanım";
                    sheet.Cell(1, 9).Value = "Enlem";
                    sheet.Cell(1, 10).Value = "Boylam";

                    // Başlık formatı
                    var headerRange = sheet.Range(1, 1, 1, 10);
                    // The range covers columns 1 to 10, which are exactly the ten header cells
                    // above it, so adding a column means changing both the header cells and this
                    // range.
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Fill.BackgroundColor = XLColor.LightBlue;
                    headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    // Veriler
                    int row = 2;
                    // Each usage becomes one row, starting directly under the header. An empty
                    // collection produces a sheet with only the header row. A null collection
                    // throws here, and the catch below logs and rethrows it.
                    foreach (var bs in BaseStationUsages)
                    {
                        sheet.Cell(row, 1).Value = bs.BaseNumber;
                        sheet.Cell(row, 2).Value = bs.Operator;
                        sheet.Cell(row, 3).Value = bs.City;
                        sheet.Cell(row, 4).Value = bs.District;
                        sheet.Cell(row, 5).Value = bs.Address;
                        sheet.Cell(row, 6).Value = bs.UsageCount;
                        sheet.Cell(row, 7).Value = bs.FirstUsageDate;
                        sheet.Cell(row, 8).Value = bs.LastUsageDate;
                        sheet.Cell(row, 9).Value = bs.Latitude;
                        sheet.Cell(row, 10).Value = bs.Longitude;

                        // Kullanım sayısına göre renklendirme
                        if (bs.UsageCount > 50)
                        {
                            // Only the usage count cell is coloured. Counts of 51 or more are red
                            // and 21 to 50 are orange, and 20 or less keeps no fill. For example,
                            // 50 fails the first test and passes the second, so it is orange.
                            sheet.Cell(row, 6).Style.Fill.BackgroundColor = XLColor.Red;
                        }
                        else if (bs.UsageCount > 20)
                        {
                            sheet.Cell(row, 6).Style.Fill.BackgroundColor = XLColor.Orange;
                        }

                        row++;
                    }

                    // Sütun genişliklerini otomatik ayarla
                    sheet.Columns().AdjustToContents();

                    // Dosyayı kaydet
                    var fileName = $"Baz_Istasyonu_Raporu_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
                    // The name carries the local time down to the second, so reports made in
                    // different seconds get different files in BaseStationOutputDirectory.
                    var filePath = Path.Combine(BaseStationOutputDirectory, fileName);
                    workbook.SaveAs(filePath);

                    Log.Information("Excel raporu oluşturuldu: {FilePath}", filePath);
                    return filePath;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Excel export hatası");
                    throw;
                }
            }
        }

        /// <summary>
        /// Holds the inputs for one contact report in public fields, which the caller must fill
        /// before calling WriteContactAnalysisReport. The method only reads them.
        /// </summary>
        private sealed class ContactAnalysisExportWriter
        {
            /// <summary>
            /// A null or empty list selects all 14 default columns in their default order.
            /// Otherwise the given names and their order decide the columns, and each name is
            /// matched either against a default name or against its already relabelled form.
            /// </summary>
            public List<string> SelectedColumns;
            /// <summary>
            /// FirstSuffix labels the "Leh" columns, which are filled from Record1, and
            /// SecondSuffix labels the "Aleyh" columns, which are filled from Record2. Both
            /// suffixes are also placed in the saved file name.
            /// </summary>
            public string FirstSuffix;
            public string SecondSuffix;
            /// <summary>
            /// Each record becomes one worksheet row. A missing Record1 or Record2 leaves that
            /// side's columns empty instead of failing.
            /// </summary>
            public List<MatchedContactRecord> ContactRecords;
            public string ContactOutputDirectory;

            /// <summary>
            /// Ortak kişi/IMEI analiz sonucunu Excel'e export eder
            /// </summary>
            internal string WriteContactAnalysisReport()
            {
                try
                {
                    using var workbook = new XLWorkbook();
                    var sheet = workbook.Worksheets.Add("Rehber Eşleştirme Analizi");

                    // Başlıkları belirle
                    var allDefaultHeaders = new List<string>
                    {
                        "Tarih-Saat",
                        "Leh Süre",
                        "Leh IMEI",
                        "Leh Baz",
                        "Leh Dosya",
                        "Leh Satır No",
                        "Leh Tipi",
                        "Etkileşim",
                        "Aleyh Tipi",
                        "Aleyh Satır No",
                        "Aleyh Dosya",
                        "Aleyh Baz",
                        "Aleyh IMEI",
                        "Aleyh Süre"
                    };

                    // Eğer selectedHeaders boş ise tüm başlıkları göster
                    var displayHeaders = (SelectedColumns != null && SelectedColumns.Count > 0) ? SelectedColumns : allDefaultHeaders;

                    // Başlıkları phone1/phone2 ile güncelle
                    var headers = new List<string>();
                    // This turns each selected name into its display label. For example, with
                    // FirstSuffix "A", "Leh Süre" becomes "Süre (A)". Any name containing
                    // "Tarih-Saat" or "Date" becomes plain "Tarih-Saat", and names that match
                    // nothing are kept unchanged.
                    foreach (var h in displayHeaders)
                    {
                        if (h.Contains("Tarih-Saat") || h.Contains("Date"))
                            headers.Add("Tarih-Saat");
                        else if (h == "Leh Süre")
                            headers.Add("Süre (" + FirstSuffix + ")");
                        else if (h == "Leh IMEI")
                            headers.Add("IMEI (" + FirstSuffix + ")");
                        else if (h == "Leh Baz")
                            headers.Add("Baz (" + FirstSuffix + ")");
                        else if (h == "Leh Dosya")
                            headers.Add("Dosya (" + FirstSuffix + ")");
                        else if (h == "Leh Satır No")
                            headers.Add("Satır No (" + FirstSuffix + ")");
                        else if (h == "Leh Tipi")
                            headers.Add("Tipi (" + FirstSuffix + ")");
                        else if (h == "Etkileşim")
                            headers.Add("Etkileşim");
                        else if (h == "Aleyh Tipi")
                            headers.Add("Tipi (" + SecondSuffix + ")");
                        else if (h == "Aleyh Satır No")
                            headers.Add("Satır No (" + SecondSuffix + ")");
                        else if (h == "Aleyh Dosya")
                            headers.Add("Dosya (" + SecondSuffix + ")");
                        else if (h == "Aleyh Baz")
                            headers.Add("Baz (" + SecondSuffix + ")");
                        else if (h == "Aleyh IMEI")
                            headers.Add("IMEI (" + SecondSuffix + ")");
                        else if (h == "Aleyh Süre")
                            headers.Add("Süre (" + SecondSuffix + ")");
                        else
                            headers.Add(h);
                    }

                    // Başlıkları yaz
                    for (int j = 0; j < headers.Count; j++)
                    {
                        // List index j goes to worksheet column j + 1 because ClosedXML cells are
                        // 1-based, so header j sits above the values written for
                        // displayHeaders[j].
                        sheet.Cell(1, j + 1).Value = headers[j];
                    }

                    // Başlık formatı
                    var headerRange = sheet.Range(1, 1, 1, headers.Count);
                    // headers always has at least one entry, since an empty selection falls back
                    // to the 14 defaults, so this range always spans one or more columns.
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#4472C4");
                    headerRange.Style.Font.FontColor = XLColor.White;
                    headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    // Veriler
                    int row = 2;
                    // Values are chosen by the original names in displayHeaders, not by the
                    // relabelled headers, so column j always matches its header. The StartsWith
                    // checks also accept names that were already relabelled. The branches are
                    // tested in order, so if both suffixes are equal, a relabelled name such as
                    // "Süre (X)" is caught by the first-phone branch and filled from Record1.
                    foreach (var match in ContactRecords)
                    {
                        for (int j = 0; j < displayHeaders.Count; j++)
                        {
                            var header = displayHeaders[j];
                            var cell = sheet.Cell(row, j + 1);

                            // Tarih-Saat
                            if (header.Contains("Tarih-Saat") || header.Contains("Date"))
                            {
                                // The cell keeps the date as a real date value, and the number
                                // format only changes how Excel shows it, as day.month.year
                                // followed by a 24-hour time.
                                cell.Value = match.CallDateTime;
                                cell.Style.NumberFormat.Format = "dd.MM.yyyy HH:mm:ss";
                            }
                            // Phone1 Süre
                            else if (header == "Leh Süre" || header.StartsWith("Süre (" + FirstSuffix))
                                cell.Value = match.Record1?.Duration ?? "";
                            // Phone1 IMEI
                            else if (header == "Leh IMEI" || header.StartsWith("IMEI (" + FirstSuffix))
                                cell.Value = match.Record1?.IMEI ?? "";
                            // Phone1 Baz
                            else if (header == "Leh Baz" || header.StartsWith("Baz (" + FirstSuffix))
                                cell.Value = match.Record1?.BaseNumber ?? "";
                            // Phone1 Dosya
                            else if (header == "Leh Dosya" || header.StartsWith("Dosya (" + FirstSuffix))
                                cell.Value = match.Record1?.FileName ?? "";
                            // Phone1 Satır No
                            else if (header == "Leh Satır No" || header.StartsWith("Satır No (" + FirstSuffix))
                            {
                                // The row number is written as a number only when Record1 and its
                                // ExcelRowNumber both exist. Otherwise the cell stays blank rather
                                // than getting the empty string that the text columns use.
                                if (match.Record1?.ExcelRowNumber != null)
                                    cell.Value = match.Record1.ExcelRowNumber.Value;
                            }
                            // Phone1 Tipi
                            else if (header == "Leh Tipi" || header.StartsWith("Tipi (" + FirstSuffix))
                                cell.Value = match.Record1?.Type ?? "";
                            // Etkileşim
                            else if (header == "Etkileşim")
                            {
                                // Every row shows the same fixed text in this column. Only rows
                                // where HasBothDirections is true are shown in bold green, which
                                // makes them visible at a glance.
                                cell.Value = "Etkileşim";
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                                if (match.HasBothDirections)
                                {
                                    cell.Style.Font.FontColor = XLColor.Green;
                                    cell.Style.Font.Bold = true;
                                }
                            }
                            // Phone2 Tipi
                            else if (header == "Aleyh Tipi" || header.StartsWith("Tipi (" + SecondSuffix))
                                cell.Value = match.Record2?.Type ?? "";
                            // Phone2 Satır No
                            else if (header == "Aleyh Satır No" || header.StartsWith("Satır No (" + SecondSuffix))
                            {
                                // Same rule as the first side: the number is written only when
                                // Record2 and its row number are present.
                                if (match.Record2?.ExcelRowNumber != null)
                                    cell.Value = match.Record2.ExcelRowNumber.Value;
                            }
                            // Phone2 Dosya
                            else if (header == "Aleyh Dosya" || header.StartsWith("Dosya (" + SecondSuffix))
                                cell.Value = match.Record2?.FileName ?? "";
                            // Phone2 Baz
                            else if (header == "Aleyh Baz" || header.StartsWith("Baz (" + SecondSuffix))
                                cell.Value = match.Record2?.BaseNumber ?? "";
                            // Phone2 IMEI
                            else if (header == "Aleyh IMEI" || header.StartsWith("IMEI (" + SecondSuffix))
                                cell.Value = match.Record2?.IMEI ?? "";
                            // Phone2 Süre
                            else if (header == "Aleyh Süre" || header.StartsWith("Süre (" + SecondSuffix))
                                cell.Value = match.Record2?.Duration ?? "";
                        }
                        // A selected name that matches no branch leaves its column blank in every
                        // row, while its header was still written unchanged.
                        row++;
                    }

                    // Sütun genişliklerini otomatik ayarla
                    sheet.Columns().AdjustToContents();

                    // Dosyayı kaydet
                    var fileName = $"Rehber_Eslestirme_Analizi_{FirstSuffix}_{SecondSuffix}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
                    // The file name combines both suffixes with the local timestamp and is saved
                    // into ContactOutputDirectory. The returned path is the one logged below.
                    var filePath = Path.Combine(ContactOutputDirectory, fileName);
                    workbook.SaveAs(filePath);

                    Log.Information("Ortak kimse/rehber analiz Excel raporu oluşturuldu: {FilePath}", filePath);
                    return filePath;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Excel export hatası");
                    throw;
                }
            }
        }

        private sealed partial class CoLocationExportData
        {
            /// <summary>
            /// This holds co-location results together with the directory their report should be
            /// written to.
            /// </summary>
            public List<CoLocationResult> CoLocationResults;
            public string CoLocationOutputDirectory;
        }
    }
}
