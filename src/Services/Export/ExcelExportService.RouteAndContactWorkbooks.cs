/*
 * Builds two kinds of Excel workbook with ClosedXML: a styled route report for one subscriber, and
 * a two-sheet contact report. RouteAnalysisInput.SaveRouteWorkbook lays out a merged title, a
 * four-row summary card, a ten-column header and one colour-coded row per route step. For each
 * step it calls StepContext.HasSameBaseName to find an earlier step at the same base.
 * ContactReportContext.SaveContactReport writes a metric summary sheet and a per-contact detail
 * sheet. Both methods need their fields set before the call, return the full saved path, and log
 * then rethrow any failure; the other nested classes here only declare fields.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using Serilog;

namespace GartaTro.UI.Services.Export
{
    public partial class ExcelExportService
    {
        private sealed partial class RouteAnalysisInput
        {
            /// <summary>
            /// Must be set before SaveRouteWorkbook runs, with non-null Steps, PhoneNumber and step
            /// MovementType values, because the method dereferences them without checks.
            /// </summary>
            public SubscriberRouteAnalysis Analysis;
            /// <summary>
            /// Target folder; the generated file name is joined to it with Path.Combine, so the
            /// folder must already exist for SaveAs to succeed.
            /// </summary>
            public string FilePath;

            internal string SaveRouteWorkbook()
            {
                try
                {
                    // The using declaration disposes the workbook both after the save and when an
                    // exception leaves the try block.
                    using var workbook = new ClosedXML.Excel.XLWorkbook();
                    var worksheet = workbook.Worksheets.Add("Abone Güzergah Analizi");
                    worksheet.Style.Font.SetFontName("Morpheus");
                    worksheet.Style.Font.FontSize = 10;

                    // ==========================================
                    // 1. ANA BAŞLIK (Rapor Başlığı)
                    // ==========================================
                    var titleRange = worksheet.Range(1, 1, 1, 10); // A1'den J1'e kadar
                    // The merged A1:J1 title spans the same ten columns as the step table below,
                    // so both line up.
                    titleRange.Merge().Value = "ABONE GÜZERGAH VE HAREKET TAHLİLİ RAPORU";
                    titleRange.Style.Font.Bold = true;
                    titleRange.Style.Font.FontSize = 15;
                    titleRange.Style.Font.FontColor = XLColor.White;
                    titleRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#2C3E50"); // Koyu Lacivert
                    titleRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    titleRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    worksheet.Row(1).Height = 36;

                    // ==========================================
                    // 2. ÖZET BİLGİ KARTI (Birleştirilmiş Hücreler)
                    // ==========================================
                    var longestDuration = Analysis.LongestStayDuration;
                    // Picks the shortest readable form: under one minute gives "-", under one hour
                    // gives minutes only (45 min gives "45 Dk"), otherwise whole hours plus
                    // leftover minutes (2 h 5 min gives "2 Sa 5 Dk").
                    string longestStayStr = longestDuration.TotalMinutes < 1 ? "-" :
                                           longestDuration.TotalHours < 1 ? $"{longestDuration.Minutes} Dk" : $"{(int)longestDuration.TotalHours} Sa {longestDuration.Minutes} Dk";

                    // Each tuple is (left label, left value, right label, right value); the loop
                    // places the labels in columns A and F and merges B–E and G–J for the values.
                    var summaryRows = new[]
                    {
                        ("Abone:", $"{Analysis.SubscriberName}\r\n({Analysis.PhoneNumber})", "Tarih:", $"{Analysis.StartDate:dd/MM/yyyy HH:mm} - {Analysis.EndDate:dd/MM/yyyy HH:mm}"),
                        ("Başlangıç:", Analysis.StartLocation, "Bitiş:", Analysis.EndLocation),
                        ("Toplam:", $"{Analysis.TotalSteps} Hareket, {Analysis.TotalSignals} Sinyal, {Analysis.TotalDistanceKm:F2} Km", "Ort. Hız:", $"{Analysis.AvgSpeedKmH:F1} Km/h (Max: {Analysis.MaxSpeedKmH:F1} Km/h)"),
                        ("Öne Çıkan:", $"{Analysis.LongestStayLocation} ({longestStayStr})", "Anomali:", Analysis.AnomalyCount > 0 ? $"{Analysis.AnomalyCount} Tespit Edildi" : "Tespit Edilmedi")
                    };

                    // Row 2 stays empty as a gap under the title; with four tuples the card fills
                    // rows 3 to 6 and currentRow ends at 7.
                    int currentRow = 3;
                    foreach (var (l1, v1, l2, v2) in summaryRows)
                    {
                        worksheet.Cell(currentRow, 1).Value = l1;
                        worksheet.Cell(currentRow, 1).Style.Font.Bold = true;
                        worksheet.Cell(currentRow, 1).Style.Font.FontColor = XLColor.FromHtml("#41475E");
                        worksheet.Cell(currentRow, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#F8F9FA");
                        
                        var rngLeft = worksheet.Range(currentRow, 2, currentRow, 5);
                        rngLeft.Merge().Value = v1;
                        // Only the first tuple, which sits on row 3, is the subscriber line, so
                        // only its value is bold.
                        rngLeft.Style.Font.Bold = currentRow == 3; // Abone satırını kalın yap

                        worksheet.Cell(currentRow, 6).Value = l2;
                        worksheet.Cell(currentRow, 6).Style.Font.Bold = true;
                        worksheet.Cell(currentRow, 6).Style.Font.FontColor = XLColor.FromHtml("#41475E");
                        worksheet.Cell(currentRow, 6).Style.Fill.BackgroundColor = XLColor.FromHtml("#F8F9FA");

                        var rngRight = worksheet.Range(currentRow, 7, currentRow, 10);
                        rngRight.Merge().Value = v2;
                        
                        worksheet.Row(currentRow).Height = 22;
                        currentRow++;
                    }

                    // Özet Bilgi Kutusunun Kenarlıkları
                    var summaryRange = worksheet.Range(3, 1, currentRow - 1, 10);
                    // The range runs from row 3 to currentRow - 1, so it follows the number of
                    // summary tuples if rows are added or removed.
                    summaryRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    summaryRange.Style.Border.InsideBorderColor = XLColor.FromHtml("#DDDDDD");
                    summaryRange.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
                    summaryRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#2C3E50");

                    // ==========================================
                    // 3. TABLO BAŞLIKLARI
                    // ==========================================
                    var headers = new[] { "ADIM", "TARİH & SAAT", "KONUM SÜRESİ", "TAHMİNİ KONUM", "BAŞLANGIÇ / BİTİŞ (GİDEN YER)", "YAPTIĞI İŞLEM", "BEKLEME", "MESAFE", "HIZ", "HAREKET TÜRÜ" };
                    // Adding one leaves a blank row after the card; with the four summary rows the
                    // header lands on row 8 and the first step on row 9.
                    int headerRow = currentRow + 1;
                    for (int i = 0; i < headers.Length; i++)
                    {
                        var cell = worksheet.Cell(headerRow, i + 1);
                        cell.Value = headers[i];
                        cell.Style.Font.Bold = true;
                        cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#2C3E50");
                        cell.Style.Font.FontColor = XLColor.White;
                        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        cell.Style.Border.OutsideBorderColor = XLColor.FromHtml("#1A252F");
                    }
                    worksheet.Row(headerRow).Height = 28;

                    // ==========================================
                    // 4. DETAYLI ADIM VERİLERİ
                    // ==========================================
                    int dataRow = headerRow + 1;
                    // Rows are written in list order, and the base lookup further down takes
                    // earlier steps by position, so Steps must be ordered so that StepNumber n
                    // sits at index n - 1.
                    foreach (var step in Analysis.Steps)
                    {
                        // Odd sheet rows get the grey stripe; since data starts on row 9 the first
                        // step is grey. The checks below replace the stripe, and the yellow dwell
                        // test runs first, so a step that is both "Sabit" and "Araç" ends up
                        // yellow.
                        var rowBgColor = (dataRow % 2 == 1) ? XLColor.FromHtml("#F4F6F9") : XLColor.White; // Zebra desen
                        
                        // Duraklama ve Hareket renklendirmesi
                        if (step.MovementType.Contains("Sabit") || (step.DwellDuration.TotalMinutes >= 15 && step.SignalCount > 1))
                        {
                            // Yellow applies when the type text contains "Sabit", or when the
                            // dwell is at least 15 minutes and backed by more than one signal; a
                            // 20-minute dwell with a single signal stays striped unless its type
                            // matches.
                            rowBgColor = XLColor.FromHtml("#FEF3C7"); // Sarı (Bekleme)
                        }
                        else if (step.MovementType.Contains("Araç") || step.MovementType.Contains("Uçuş"))
                        {
                            // Reached only when the yellow test failed; any type text containing
                            // "Araç" or "Uçuş" marks the row green.
                            rowBgColor = XLColor.FromHtml("#D1FAE5"); // Yeşil (Gidiş)
                        }

                        worksheet.Cell(dataRow, 1).Value = step.StepNumber;
                        worksheet.Cell(dataRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        worksheet.Cell(dataRow, 1).Style.Font.Bold = true;

                        worksheet.Cell(dataRow, 2).Value = step.TimeString;
                        worksheet.Cell(dataRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                        worksheet.Cell(dataRow, 3).Value = step.DwellDurationDisplay;
                        worksheet.Cell(dataRow, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                        worksheet.Cell(dataRow, 4).Value = step.LocationSummary;
                        worksheet.Cell(dataRow, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                        // Kök Hücre (Base Tower) Tespiti: Önce Target_MSC_Name'den çekilen veriyi önceliklendir
                        string baseTowerInfo = !string.IsNullOrWhiteSpace(step.BaseNumber) ? step.BaseNumber :
                                               !string.IsNullOrWhiteSpace(step.BaseName) && step.BaseName != "-" ? step.BaseName :
                                               !string.IsNullOrWhiteSpace(step.BaseNo) ? step.BaseNo :
                                               step.DisplayBaseName;

                        // Eğer temiz isim yoksa '-' bas
                        if (string.IsNullOrWhiteSpace(baseTowerInfo))
                        {
                            // The chain above tries BaseNumber, then BaseName unless it is "-",
                            // then BaseNo, then DisplayBaseName; when all of them are blank the
                            // cell falls back to "-".
                            baseTowerInfo = "-";
                        }

                        if (step.HasCoordinates)
                        {
                            // Koordinatı aynı hücre şablonunda alttan parantezle göster
                            if (!baseTowerInfo.Contains(step.Latitude.ToString("F5", System.Globalization.CultureInfo.InvariantCulture)))
                            {
                                // The coordinates are appended only when the text does not already
                                // contain the latitude formatted to five decimals with invariant
                                // culture, so a base label that already carries the coordinates is
                                // not repeated.
                                baseTowerInfo = $"{baseTowerInfo}\r\n({step.CleanCoordinates})";
                            }
                        }

                        // Scans only the steps before this one and returns the first, meaning the
                        // earliest, whose DisplayBaseName matches case-insensitively; with no
                        // match FirstOrDefault yields null and the id below becomes 0.
                        var previousStep = Analysis.Steps.Take(step.StepNumber - 1).FirstOrDefault(new StepContext { Step = step }.HasSameBaseName);
                        int previousMahalleId = previousStep?.StepNumber ?? 0;
                        // The prefix is skipped when there is no earlier match (id 0) and when the
                        // match is the immediately preceding step, so only a return to a base seen
                        // further back is marked.
                        if (previousMahalleId > 0 && previousMahalleId != (step.StepNumber - 1))
                        {
                            // Example: step 7 shares its base name with steps 3 and 6; the first
                            // match is step 3, so the cell starts with "[Anten ID: 3]" on its own
                            // line.
                            baseTowerInfo = $"[Anten ID: {previousMahalleId}]\r\n{baseTowerInfo}";
                        }
                        
                        // The 32000 argument stays below Excel's 32,767-character cell limit;
                        // wrapping is turned on because the text can hold several lines.
                        worksheet.Cell(dataRow, 5).SetSafeValue(baseTowerInfo, 32000);
                        worksheet.Cell(dataRow, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                        worksheet.Cell(dataRow, 5).Style.Alignment.WrapText = true;

                        // İŞLEM detay alanı
                        worksheet.Cell(dataRow, 6).SetSafeValue(step.ActivitySummary, 32000);
                        worksheet.Cell(dataRow, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                        worksheet.Cell(dataRow, 6).Style.Alignment.WrapText = true;

                        worksheet.Cell(dataRow, 7).Value = step.TimeFromPreviousDisplay;
                        worksheet.Cell(dataRow, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                        worksheet.Cell(dataRow, 8).Value = step.DistanceDisplay;
                        worksheet.Cell(dataRow, 8).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                        worksheet.Cell(dataRow, 9).Value = step.SpeedDisplay;
                        worksheet.Cell(dataRow, 9).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                        worksheet.Cell(dataRow, 10).Value = step.MovementType;
                        worksheet.Cell(dataRow, 10).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                        // The type text is bold for "Anormal" and "Araç" steps; "Uçuş" rows are
                        // coloured green but not bolded.
                        worksheet.Cell(dataRow, 10).Style.Font.Bold = step.MovementType.Contains("Anormal") || step.MovementType.Contains("Araç");

                        // The chosen colour is applied to the whole A:J row at once, after the
                        // per-cell values and alignment, together with thin inner and outer
                        // borders.
                        var otvRange = worksheet.Range(dataRow, 1, dataRow, 10);
                        otvRange.Style.Fill.BackgroundColor = rowBgColor;
                        otvRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        otvRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                        otvRange.Style.Border.InsideBorderColor = XLColor.FromHtml("#DDDDDD");
                        otvRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        otvRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#1A252F");

                        // Each step moves one row down, which also drives the odd/even stripe test
                        // at the top of the loop.
                        dataRow++;
                    }

                    // Görünüş
                    worksheet.ShowGridLines = true;

                    // Sütun genişlikleri
                    worksheet.Column(1).Width = 8;   // ADIM
                    // Column E is the widest because it holds the multi-line base text with
                    // coordinates and the optional id prefix.
                    worksheet.Column(2).Width = 26;  // TARİH & SAAT
                    worksheet.Column(3).Width = 16;  // KONUM SÜRESİ
                    worksheet.Column(4).Width = 20;  // TAHMİNİ KONUM
                    worksheet.Column(5).Width = 45;  // BAŞLANGIÇ / BİTİŞ
                    worksheet.Column(6).Width = 28;  // YAPTIĞI İŞLEM
                    worksheet.Column(7).Width = 16;  // BEKLEME
                    worksheet.Column(8).Width = 14;  // MESAFE
                    worksheet.Column(9).Width = 14;  // HIZ
                    worksheet.Column(10).Width = 36; // HAREKET TÜRÜ
                    
                    // Dosya Güvenli Kaydetme
                    string safeNumValue = string.Concat(Analysis.PhoneNumber.Split(Path.GetInvalidFileNameChars()))
                        .Replace(" ", "")
                        .Replace("+", "");

                    // The number is stripped of characters invalid in file names, spaces and "+",
                    // so "+12 345" becomes "12345"; the local timestamp to the second sets apart
                    // exports of the same number.
                    string fileName = $"Rota_{safeNumValue}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
                    string fullPath = Path.Combine(FilePath, fileName);
                    workbook.SaveAs(fullPath);
                    Log.Information("Abone rota raporu oluşturuldu: {FilePath}", fullPath);
                    return fullPath;
                }
                catch (Exception ex)
                {
                    // Logs with the exception attached and rethrows unchanged, so the caller still
                    // sees the failure while the log keeps the context.
                    Log.Error(ex, "Abone rota Excel dışa aktarım hatası");
                    throw;
                }
            }
        }

        /// <summary>
        /// Holds the current step so that HasSameBaseName can be passed as a predicate to
        /// FirstOrDefault; the comparison uses DisplayBaseName only, ignoring case, while the cell
        /// text may come from other base fields.
        /// </summary>
        private sealed class StepContext
        {
            public SubscriberRouteStep Step;

            internal bool HasSameBaseName(SubscriberRouteStep other)
            {
                return string.Equals(other.DisplayBaseName, Step.DisplayBaseName, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ExportFilter
        {
            public string Title;
        }

        private sealed class ExportCriteria
        {
            public string Primary;
            public string Secondary;
        }

        /// <summary>
        /// Holds labels and counts as two separate lists; nothing here keeps their lengths equal.
        /// </summary>
        private sealed class ListContext
        {
            public List<string> Labels;
            public List<int> Counts;
        }

        private sealed class ContactReportContext
        {
            /// <summary>
            /// Statistics, Relations and OutputFolder must all be set before SaveContactReport; it
            /// reads them without null checks.
            /// </summary>
            public Services.Graph.ContactStatistics Statistics;
            public List<ContactRelation> Relations;
            public string OutputFolder;

            /// <summary>
            /// İletişim analiz sonuçlarını Excel'e aktar
            /// </summary>
            internal string SaveContactReport()
            {
                try
                {
                    // One workbook with two sheets, "Özet" first and the detail sheet second,
                    // disposed by the using declaration.
                    using var workbook = new XLWorkbook();

                    // Özet sayfası
                    var summarySheet = workbook.Worksheets.Add("Özet");
                    // Row 1 is a two-column header and rows 2 to 10 hold one metric each, with the
                    // label in column A and the value in column B.
                    summarySheet.Cell(1, 1).Value = "Metrik";
                    summarySheet.Cell(1, 2).Value = "Değer";
                    summarySheet.Range(1, 1, 1, 2).Style.Font.Bold = true;
                    summarySheet.Range(1, 1, 1, 2).Style.Fill.BackgroundColor = XLColor.LightBlue;

                    summarySheet.Cell(2, 1).Value = "Abone Numarası";
                    summarySheet.Cell(2, 2).Value = Statistics.PhoneNumber;
                    summarySheet.Cell(3, 1).Value = "Toplam Benzersiz Numara";
                    summarySheet.Cell(3, 2).Value = Statistics.TotalUniqueContacts;
                    summarySheet.Cell(4, 1).Value = "Toplam Aktivite";
                    summarySheet.Cell(4, 2).Value = Statistics.TotalCalls;
                    summarySheet.Cell(5, 1).Value = "Gelen Arama";
                    summarySheet.Cell(5, 2).Value = Statistics.TotalIncomingCalls;
                    summarySheet.Cell(6, 1).Value = "Giden Arama";
                    summarySheet.Cell(6, 2).Value = Statistics.TotalOutgoingCalls;
                    summarySheet.Cell(7, 1).Value = "SMS";
                    summarySheet.Cell(7, 2).Value = Statistics.TotalSms;
                    summarySheet.Cell(8, 1).Value = "Toplam Süre";
                    summarySheet.Cell(8, 2).Value = Statistics.TotalDurationFormatted;
                    summarySheet.Cell(9, 1).Value = "En Çok İletişim (Numara)";
                    summarySheet.Cell(9, 2).Value = Statistics.MostContactedNumber;
                    summarySheet.Cell(10, 1).Value = "En Çok İletişim (Ad)";
                    summarySheet.Cell(10, 2).Value = Statistics.MostContactedName;

                    // Runs after all values are written, so widths fit the final contents.
                    summarySheet.Columns().AdjustToContents();

                    // İletişim detay sayfası
                    var detailSheet = workbook.Worksheets.Add("İletişim Detayları");
                    detailSheet.Cell(1, 1).Value = "Numara";
                    detailSheet.Cell(1, 2).Value = "Ad Soyad";
                    detailSheet.Cell(1, 3).Value = "TC Kimlik";
                    detailSheet.Cell(1, 4).Value = "Toplam Aktivite";
                    detailSheet.Cell(1, 5).Value = "Gelen";
                    detailSheet.Cell(1, 6).Value = "Giden";
                    detailSheet.Cell(1, 7).Value = "SMS";
                    detailSheet.Cell(1, 8).Value = "Süre (sn)";
                    detailSheet.Cell(1, 9).Value = "İlk Kontak";
                    detailSheet.Cell(1, 10).Value = "Son Kontak";
                    detailSheet.Cell(1, 11).Value = "Yoğunluk Skoru";

                    // Styles the same eleven header cells that were filled above; a new column
                    // needs its header cell and this range both widened.
                    var headerRange = detailSheet.Range(1, 1, 1, 11);
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Fill.BackgroundColor = XLColor.LightGreen;
                    headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    int row = 2;
                    // One row per relation in list order, from row 2 on; an empty list leaves only
                    // the header.
                    foreach (var contact in Relations)
                    {
                        detailSheet.Cell(row, 1).Value = contact.TargetPhoneNumber;
                        detailSheet.Cell(row, 2).Value = contact.TargetFullName;
                        detailSheet.Cell(row, 3).Value = contact.TargetIdentityNo;
                        detailSheet.Cell(row, 4).Value = contact.TotalCallCount;
                        detailSheet.Cell(row, 5).Value = contact.IncomingCallCount;
                        detailSheet.Cell(row, 6).Value = contact.OutgoingCallCount;
                        detailSheet.Cell(row, 7).Value = contact.SmsCount;
                        detailSheet.Cell(row, 8).Value = contact.TotalDurationSeconds;
                        // The dates are nullable, so the format runs only when a date is present.
                        detailSheet.Cell(row, 9).Value = contact.FirstContactDate?.ToString("dd/MM/yyyy HH:mm");
                        detailSheet.Cell(row, 10).Value = contact.LastContactDate?.ToString("dd/MM/yyyy HH:mm");
                        // Colour bands: above 70 red, above 40 orange, otherwise yellow, so 70 is
                        // orange, 40 is yellow, and 0 or a negative score is also yellow.
                        detailSheet.Cell(row, 11).Value = contact.IntensityScore;

                        // Yüksek yoğunluk renklendirmesi
                        if (contact.IntensityScore > 70)
                            detailSheet.Cell(row, 11).Style.Fill.BackgroundColor = XLColor.Red;
                        else if (contact.IntensityScore > 40)
                            detailSheet.Cell(row, 11).Style.Fill.BackgroundColor = XLColor.Orange;
                        else
                            detailSheet.Cell(row, 11).Style.Fill.BackgroundColor = XLColor.Yellow;

                        row++;
                    }

                    // Sized after every detail row exists, so the longest value in each column
                    // sets its width.
                    detailSheet.Columns().AdjustToContents();

                    // Unlike the route report, the phone number goes into the file name as it is,
                    // with no character stripping.
                    string fileName = $"IletisimAnaliz_{Statistics.PhoneNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
                    string filePath = Path.Combine(OutputFolder, fileName);
                    workbook.SaveAs(filePath);

                    Log.Information("İletişim raporu oluşturuldu: {FilePath}", filePath);
                    return filePath;
                }
                catch (Exception ex)
                {
                    // Same log-and-rethrow pattern as the route export, with a message naming the
                    // contact export.
                    Log.Error(ex, "İletişim Excel dışa aktarım hatası");
                    throw;
                }
            }
        }

        /// <summary>
        /// Only declares fields; no member of this class reads them in this file.
        /// </summary>
        private sealed class BaseStationUsageHelper
        {
            public string FileTitle;
            public List<string> Names;
            public ExcelExportService Owner;
            public string Folder;
            public List<int> Indexes;
        }

        private sealed partial class BaseStationExportWriter
        {
            /// <summary>
            /// Usage list and output folder for base station export; only these field declarations
            /// appear in this file.
            /// </summary>
            public List<BaseStationUsageInfo> BaseStationUsages;
            public string BaseStationOutputDirectory;
        }
    }
}
