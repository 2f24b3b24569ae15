/*
 * Builds a two-sheet Excel report from the current analysis state (`Results`, `Subscribers`,
 * `OnlyCoLocations`, `StartDate`, `EndDate`) into a workbook the caller supplies, and updates the
 * progress properties shown while work runs. The first sheet holds a title, a four-row parameter
 * summary and a list with one block per result. Each block has one row per distinct phone number
 * among that result's activities, and the block-wide columns are merged vertically. The second
 * sheet lists every activity of every result in date order. Each activity row is tagged with a
 * number that matches the block's `Sıra` number on the first sheet, because both loops walk
 * `Results` in the same order. `UpdateProgress` stands on its own and only normalizes its inputs
 * before writing them to the progress properties.
 */
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models.Analysis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Microsoft.EntityFrameworkCore;

namespace GartaTro.UI.ViewModels
{
    public partial class GeoMapViewModel : ObservableObject
    {
        /// <summary>
        /// Coğrafi analiz sonuçlarını çok sayfalı olarak dışa aktarır.
        /// İlk sayfa mod bağlamına göre dinamik isimlendirilip sadeleştirilmiş listelemeye odaklanırken, 
        /// ikinci sayfa kesişim bazında gruplanmış ve tarihe göre sıralanmış ayrıntılı aktivite dökümlerini yansıtır.
        /// </summary>
        private void GenerateCommonBaseExcelReport(XLWorkbook workbook)
        {
            // =========================================================================
            // 1. SAYFA: ÖZET KESİŞİM LİSTESİ
            // =========================================================================
            string sheetName1 = OnlyCoLocations ? "Ortak Baz Kesişimleri" : "Baz İstasyonu Analizi";
            // The sheet name depends on the mode. Because sheet names must be unique within a
            // workbook, the workbook passed in must not already contain this sheet or `Kesişim
            // Detayları`.
            var worksheet = workbook.Worksheets.Add(sheetName1);

            // These sheet-level styles are the defaults for every cell, and the header and row
            // formatting below overrides them.
            worksheet.Style.Font.FontName = "Segoe UI";
            worksheet.Style.Font.FontSize = 10;
            worksheet.ShowGridLines = true;

            // Ana Rapor Başlığı (Mod Duyarlı)
            string reportTitle = OnlyCoLocations
                ? "COĞRAFİ ORTAK BAZ VE MEVKİ BİRLİKTELİĞİ RAPORU"
                : "COĞRAFİ BAZ İSTASYONU VE HAREKET ANALİZİ RAPORU";

            // The title is merged across columns 1 to 9, which is the width of the nine-column
            // list table. The same range is fetched again on the next line so it can be styled.
            worksheet.Range(1, 1, 1, 9).Merge().Value = reportTitle;
            var titleRange = worksheet.Range(1, 1, 1, 9);
            titleRange.Style.Font.Bold = true;
            titleRange.Style.Font.FontSize = 14;
            titleRange.Style.Font.FontColor = XLColor.White;
            titleRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#0284C7");
            titleRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            titleRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            worksheet.Row(1).Height = 32;

            // Analiz Parametreleri / Özeti
            int currentRow = 3;
            // Only selected subscribers are listed. A subscriber with a blank `FullName` appears
            // as just its phone number, and one with a name appears as "name (phone)".
            var selectedSubsNames = string.Join(", ", Subscribers.Where(s => s.IsSelected).Select(s => string.IsNullOrWhiteSpace(s.FullName) ? s.PhoneNumber : $"{s.FullName} ({s.PhoneNumber})"));
            if (string.IsNullOrWhiteSpace(selectedSubsNames))
            {
                // When nothing is selected, the joined string is empty, so a fixed label takes its
                // place.
                selectedSubsNames = "Tüm Seçili Aboneler";
            }

            int totalLocations = Results.Count;
            // The threshold of three distinct subscribers is the same one used later for the
            // yellow row fill and the bold type column, so these counts match the highlighted
            // rows.
            int criticalClusters = Results.Count(b => b.DistinctSubscribersCount >= 3);
            // A co-location with no distance, or one of at most 1.0 m, counts as the same base.
            // For example, 0.8 m is counted as identical and 1.5 m as near. Results that are not
            // co-locations fall into neither count.
            int identicalPairs = Results.Count(b => b.IsCoLocation && (b.DistanceMeters == null || b.DistanceMeters <= 1.0));
            int nearPairs = Results.Count(b => b.IsCoLocation && (b.DistanceMeters != null && b.DistanceMeters > 1.0));
            int totalActivitiesSum = Results.Sum(b => b.TotalActivitiesCount);

            // Each of the four rows holds a left label/value pair and a right label/value pair.
            // The write loop below places these in columns 1, 2–5, 6 and 7–9.
            var paramData = new string[,]
            {
                { "Analiz Modu:", OnlyCoLocations ? "Ortak Baz ve Yakın Konum Birliktelikleri" : "Tüm Baz İstasyonu Noktaları", "Toplam Lokasyon:", totalLocations.ToString("N0") },
                { "Tarih Aralığı:", $"{StartDate:dd.MM.yyyy HH:mm} - {EndDate:dd.MM.yyyy HH:mm}", "3+ Abone Kesişimi:", criticalClusters > 0 ? $"{criticalClusters:N0} adet (Kritik)" : "0 adet" },
                { "İncelenen Aboneler:", selectedSubsNames, "Aynı Baz (0m) / Yakın Konum:", $"{identicalPairs:N0} Aynı Baz / {nearPairs:N0} Yakın Konum" },
                { "Rapor Oluşturma:", DateTime.Now.ToString("dd.MM.yyyy HH:mm"), "Toplam Sinyal / İletişim:", $"{totalActivitiesSum:N0} hareket" }
            };

            // The parameter rows run from row 3 through row 6, which leaves row 7 blank above the
            // fixed list header at row 8. Adding a row here would collide with that header unless
            // `listHeaderRow` is moved too.
            for (int r = 0; r < paramData.GetLength(0); r++)
            {
                int paramRow = currentRow + r;
                worksheet.Cell(paramRow, 1).Value = paramData[r, 0];
                worksheet.Cell(paramRow, 1).Style.Font.Bold = true;
                worksheet.Cell(paramRow, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");

                // The left value spans columns 2 to 5 so that long text, such as the subscriber
                // list, has room.
                var valCell1 = worksheet.Range(paramRow, 2, paramRow, 5);
                valCell1.Merge();
                valCell1.SetSafeValue(paramData[r, 1]);

                worksheet.Cell(paramRow, 6).Value = paramData[r, 2];
                worksheet.Cell(paramRow, 6).Style.Font.Bold = true;
                worksheet.Cell(paramRow, 6).Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");

                var valCell2 = worksheet.Range(paramRow, 7, paramRow, 9);
                valCell2.Merge();
                valCell2.SetSafeValue(paramData[r, 3]);

                worksheet.Row(paramRow).Height = 22;
            }

            // The border block covers rows 3 through 6 and all nine columns. Its end row is
            // derived from the array length, so it follows the number of parameter rows.
            var paramBlockRange = worksheet.Range(currentRow, 1, currentRow + paramData.GetLength(0) - 1, 9);
            paramBlockRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            paramBlockRange.Style.Border.InsideBorderColor = XLColor.FromHtml("#CBD5E1");
            paramBlockRange.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
            paramBlockRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#0284C7");

            // Liste Tablo Başlıkları
            var listHeaders = new[] { "Sıra", "Kesişim Türü / Düzeyi", "Zaman Aralığı", "İl / İlçe / Mahalle", "Kesişen Abone (Adı Soyadı ve Tel)", "Bağlandığı Baz İstasyonu / Mevki", "Koordinat", "İşlem Sayısı", "Zaman Farkı" };
            // The value 8 is hard-coded: it is the start row 3, plus four parameter rows, plus one
            // blank row.
            int listHeaderRow = 8;
            for (int c = 0; c < listHeaders.Length; c++)
            {
                var cell = worksheet.Cell(listHeaderRow, c + 1);
                cell.Value = listHeaders[c];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#0284C7");
                cell.Style.Font.FontColor = XLColor.White;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                cell.Style.Border.OutsideBorderColor = XLColor.FromHtml("#000000");
            }
            worksheet.Row(listHeaderRow).Height = 28;

            // Liste Tablo Satırları
            int listRow = listHeaderRow + 1;
            int resultNo = 1;
            // Each result becomes a block of one or more rows, and `resultNo` numbers blocks, not
            // rows.
            foreach (var item in Results)
            {
                // The banding follows `resultNo` rather than the row, so every row of a block
                // shares one colour. A critical cluster overrides the same-base green, and either
                // of these overrides the banding.
                var fillColor = resultNo % 2 == 1 ? XLColor.FromHtml("#F8FAFC") : XLColor.White;
                if (item.DistinctSubscribersCount >= 3)
                {
                    fillColor = XLColor.FromHtml("#FEF3C7"); // Kritik Sarı Arka Plan
                }
                else if (item.IsCoLocation && (item.DistanceMeters == null || item.DistanceMeters <= 1.0))
                {
                    fillColor = XLColor.FromHtml("#F0FDF4"); // Ortak Baz Yeşil Arka Plan
                }

                // `GroupBy` keeps the order in which phone numbers first appear. Each subscriber's
                // name comes from the first activity in its group, and the phone number is used
                // when that name is blank.
                var groupedSubs = item.Activities
                    .GroupBy(a => a.PhoneNumber)
                    .Select(g =>
                    {
                        string phone = g.Key;
                        var firstActivity = g.First();
                        string name = !string.IsNullOrWhiteSpace(firstActivity.SubscriberName)
                            ? firstActivity.SubscriberName
                            : phone;
                        // When the name is just the phone number, the phone is shown alone instead
                        // of as "phone (phone)".
                        string subDisplay = (string.IsNullOrWhiteSpace(name) || name == phone)
                            ? phone
                            : $"{name} ({phone})";

                        // Cleaned base names are de-duplicated case-insensitively, so two names
                        // that differ only in case produce one entry. Blank names and "-" are
                        // dropped.
                        var bases = g.Select(a => GeoBaseStationItem.CleanSingleBaseStationName(a.BaseName))
                                     .Where(n => !string.IsNullOrWhiteSpace(n) && n != "-")
                                     .Distinct(StringComparer.OrdinalIgnoreCase)
                                     .ToList();
                        // If every base name was dropped, the result's own display base name is
                        // used so the cell is never empty.
                        if (bases.Count == 0)
                        {
                            bases.Add(item.DisplayBaseName);
                        }

                        // An activity whose latitude and longitude are both 0 is treated as having
                        // no position. The first activity with a position supplies the
                        // coordinates, and otherwise the result's coordinates are used.
                        var coords = g.Where(a => a.Latitude != 0 || a.Longitude != 0)
                                      .Select(a => a.CoordinatesDisplay)
                                      .FirstOrDefault() ?? item.CoordinatesDisplay;

                        // The fallback object added below must have exactly the same property
                        // names, types and order so that it is the same anonymous type and can be
                        // added to this list.
                        return new
                        {
                            PhoneNumber = phone,
                            SubscriberName = name,
                            DisplayNameAndPhone = subDisplay,
                            BaseDisplay = string.Join(" / ", bases),
                            Coordinates = coords,
                            Count = g.Count()
                        };
                    })
                    .ToList();

                // A result with no activities still gets one row, filled from its summary values,
                // with "-" as the phone number.
                if (groupedSubs.Count == 0)
                {
                    groupedSubs.Add(new
                    {
                        PhoneNumber = "-",
                        SubscriberName = item.SubscribersSummary,
                        DisplayNameAndPhone = item.SubscribersSummary,
                        BaseDisplay = item.DisplayBaseName,
                        Coordinates = item.CoordinatesDisplay,
                        Count = item.TotalActivitiesCount
                    });
                }

                // The group's rows run from groupStartRow to listRow - 1 and are filled one per
                // subscriber; listRow advances once per subscriber row.
                int groupStartRow = listRow;
                // Columns 1–4 and 9 are written on every row of the block even though they are
                // merged afterwards, while columns 5–8 hold the data for each subscriber.
                for (int g = 0; g < groupedSubs.Count; g++)
                {
                    var sub = groupedSubs[g];
                    int currentDataRow = listRow;

                    worksheet.Cell(currentDataRow, 1).Value = resultNo;
                    worksheet.Cell(currentDataRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    worksheet.Cell(currentDataRow, 1).Style.Font.Bold = true;

                    worksheet.Cell(currentDataRow, 2).Value = item.CoLocationTypeDisplay;
                    worksheet.Cell(currentDataRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    worksheet.Cell(currentDataRow, 2).Style.Font.Bold = item.DistinctSubscribersCount >= 3;

                    worksheet.Cell(currentDataRow, 3).Value = item.TimeRangeDisplay;
                    worksheet.Cell(currentDataRow, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    worksheet.Cell(currentDataRow, 4).Value = item.LocationSummary;
                    worksheet.Cell(currentDataRow, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                    worksheet.Cell(currentDataRow, 5).SetSafeValue(sub.DisplayNameAndPhone);
                    worksheet.Cell(currentDataRow, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                    worksheet.Cell(currentDataRow, 5).Style.Font.Bold = true;

                    worksheet.Cell(currentDataRow, 6).SetSafeValue(sub.BaseDisplay);
                    worksheet.Cell(currentDataRow, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                    worksheet.Cell(currentDataRow, 6).Style.Alignment.WrapText = true;

                    worksheet.Cell(currentDataRow, 7).SetSafeValue(sub.Coordinates);
                    worksheet.Cell(currentDataRow, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    worksheet.Cell(currentDataRow, 8).Value = $"{sub.Count} İşlem";
                    worksheet.Cell(currentDataRow, 8).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    worksheet.Cell(currentDataRow, 9).Value = item.TimeDifferenceDisplay;
                    worksheet.Cell(currentDataRow, 9).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    // The fill and borders are applied after the values, one row at a time, so
                    // merged blocks keep each row's borders.
                    var rowBorder = worksheet.Range(currentDataRow, 1, currentDataRow, 9);
                    rowBorder.Style.Fill.BackgroundColor = fillColor;
                    rowBorder.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    rowBorder.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    rowBorder.Style.Border.InsideBorderColor = XLColor.FromHtml("#E2E8F0");
                    rowBorder.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    rowBorder.Style.Border.OutsideBorderColor = XLColor.FromHtml("#CBD5E1");

                    listRow++;
                }

                int groupEndRow = listRow - 1;
                // A merge only happens for blocks of two or more rows, and Excel shows only the
                // top-left cell of a merged area. For example, three subscribers written to rows
                // 9–11 merge columns 1–4 and 9 over rows 9 to 11, with the shared values taken
                // from row 9.
                if (groupEndRow > groupStartRow)
                {
                    worksheet.Range(groupStartRow, 1, groupEndRow, 1).Merge();
                    worksheet.Range(groupStartRow, 2, groupEndRow, 2).Merge();
                    worksheet.Range(groupStartRow, 3, groupEndRow, 3).Merge();
                    worksheet.Range(groupStartRow, 4, groupEndRow, 4).Merge();
                    worksheet.Range(groupStartRow, 9, groupEndRow, 9).Merge();
                }

                // The counter advances once per result, so it matches the `Kesişim No` numbering
                // on the detail sheet.
                resultNo++;
            }

            // The widths are fixed rather than auto-fitted. Column 6 relies on the text wrapping
            // set earlier to show several base names joined with " / ".
            worksheet.Column(1).Width = 8;
            worksheet.Column(2).Width = 22.0;
            worksheet.Column(3).Width = 26.0;
            worksheet.Column(4).Width = 20;
            worksheet.Column(5).Width = 32;
            worksheet.Column(6).Width = 42.0;
            worksheet.Column(7).Width = 22;
            worksheet.Column(8).Width = 14;
            worksheet.Column(9).Width = 18;

            // =========================================================================
            // 2. SAYFA: KESİŞİMLERE GÖRE GRUPLANMIŞ DETAYLAR
            // =========================================================================
            var detailSheet = workbook.Worksheets.Add("Kesişim Detayları");
            // The detail sheet uses the same base font as the summary sheet. It has no title or
            // parameter block, so its header sits in row 1.
            detailSheet.Style.Font.FontName = "Segoe UI";
            detailSheet.Style.Font.FontSize = 10;
            detailSheet.ShowGridLines = true;

            // Detay Tablo Başlıkları
            var detailHeaders = new[] { "Kesişim No", "Tarih ve Saat", "Abone Adı", "Abone No", "İşlem Türü", "Görüşme Süresi", "Karşı Numara", "İl / İlçe / Mahalle", "Baz İstasyonu / Sektör", "Koordinat" };
            for (int c = 0; c < detailHeaders.Length; c++)
            {
                var cell = detailSheet.Cell(1, c + 1);
                cell.Value = detailHeaders[c];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#0284C7");
                cell.Style.Font.FontColor = XLColor.White;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                cell.Style.Border.OutsideBorderColor = XLColor.FromHtml("#000000");
            }
            detailSheet.Row(1).Height = 26;

            int detailRow = 2;
            // `groupIndex` starts at 1 and advances once per result, in the same order as the
            // summary loop, so each detail row can be traced back to its block.
            int groupIndex = 1;

            foreach (var item in Results)
            {
                int currentKesisimNo = groupIndex;
                groupIndex++;

                // The sort is by date only. `OrderBy` is stable, so activities with equal dates
                // keep the order in which they appear in `Activities`.
                var sortedActivities = item.Activities.OrderBy(a => a.ActivityDate).ToList();

                foreach (var act in sortedActivities)
                {
                    // Unlike the first sheet, the banding here follows the sheet row: row 2 is
                    // white and row 3 is light. The bands therefore run on without a break across
                    // results.
                    var rowFill = detailRow % 2 == 1 ? XLColor.FromHtml("#F8FAFC") : XLColor.White;

                    detailSheet.Cell(detailRow, 1).Value = currentKesisimNo;
                    detailSheet.Cell(detailRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    detailSheet.Cell(detailRow, 2).Value = act.ActivityDateStr;
                    detailSheet.Cell(detailRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    detailSheet.Cell(detailRow, 3).SetSafeValue(act.SubscriberName);
                    detailSheet.Cell(detailRow, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                    detailSheet.Cell(detailRow, 4).Value = act.PhoneNumber;
                    detailSheet.Cell(detailRow, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    detailSheet.Cell(detailRow, 5).Value = act.CommunicationType;
                    detailSheet.Cell(detailRow, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    detailSheet.Cell(detailRow, 6).Value = act.DurationDisplay;
                    detailSheet.Cell(detailRow, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    // A blank counterpart number is shown as "-" so the cell is never left empty.
                    detailSheet.Cell(detailRow, 7).Value = string.IsNullOrWhiteSpace(act.TargetNumber) ? "-" : act.TargetNumber;
                    detailSheet.Cell(detailRow, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    // When an activity has no location of its own, the result's location summary
                    // is used instead.
                    var locSum = !string.IsNullOrWhiteSpace(act.LocationSummary) ? act.LocationSummary : item.LocationSummary;
                    detailSheet.Cell(detailRow, 8).SetSafeValue(locSum);
                    detailSheet.Cell(detailRow, 8).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                    // The activity's base name is preferred, and the result's display base name is
                    // used when it is blank. Cleaning is applied to whichever of the two is
                    // chosen.
                    var cleanBase = GeoBaseStationItem.CleanSingleBaseStationName(!string.IsNullOrWhiteSpace(act.BaseName) ? act.BaseName : item.DisplayBaseName);
                    detailSheet.Cell(detailRow, 9).SetSafeValue(cleanBase);
                    detailSheet.Cell(detailRow, 9).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                    // Here only the "-" display text marks missing coordinates, whereas the first
                    // sheet checks for latitude and longitude both being 0.
                    var coords = act.CoordinatesDisplay != "-" ? act.CoordinatesDisplay : item.CoordinatesDisplay;
                    detailSheet.Cell(detailRow, 10).SetSafeValue(coords);
                    detailSheet.Cell(detailRow, 10).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    var rowBorder = detailSheet.Range(detailRow, 1, detailRow, 10);
                    rowBorder.Style.Fill.BackgroundColor = rowFill;
                    rowBorder.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    rowBorder.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    rowBorder.Style.Border.InsideBorderColor = XLColor.FromHtml("#E2E8F0");
                    rowBorder.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    rowBorder.Style.Border.OutsideBorderColor = XLColor.FromHtml("#CBD5E1");

                    detailRow++;
                }
            }

            // The fixed widths cover all ten detail columns, and column 9 is the widest to fit
            // base and sector names.
            detailSheet.Column(1).Width = 12;
            detailSheet.Column(2).Width = 20;
            detailSheet.Column(3).Width = 24;
            detailSheet.Column(4).Width = 16;
            detailSheet.Column(5).Width = 16;
            detailSheet.Column(6).Width = 16;
            detailSheet.Column(7).Width = 18;
            detailSheet.Column(8).Width = 20;
            detailSheet.Column(9).Width = 35;
            detailSheet.Column(10).Width = 22;
        }

        /// <summary>
        /// The percentage is clamped to the range 0–100, so 120 is stored as 100 and -5 as 0. A
        /// null detail text becomes an empty string, and all four progress properties are
        /// overwritten on every call.
        /// </summary>
        public void UpdateProgress(int percentage, string stageText, string? detailText = null, bool isIndeterminate = false)
        {
            ProgressPercentage = Math.Clamp(percentage, 0, 100);
            ProgressStageText = stageText;
            ProgressDetailText = detailText ?? string.Empty;
            IsProgressIndeterminate = isIndeterminate;
        }
    }
}
