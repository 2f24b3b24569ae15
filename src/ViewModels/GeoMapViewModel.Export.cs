/*
 * Exports the map view's analysis to an .xlsx file picked in a save dialog, choosing one of two
 * paths. If route mode is on and the route analysis has steps, the export service writes the route
 * report into the chosen folder, and the file is then moved to the chosen name. Otherwise,
 * GenerateCommonBaseExcelReport fills a ClosedXML workbook on a worker thread, which is saved
 * straight to the chosen path. Both paths set IsLoading and progress first, report success or
 * failure in a message box, and clear IsLoading afterwards.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services.Export;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace GartaTro.UI.ViewModels
{
    public partial class GeoMapViewModel
    {
        [RelayCommand]
        private async Task ExportToExcelAsync()
        {
            // Stops only when both sources are empty. If Results has rows but the route has no
            // steps, or route mode is off, the common-base export below runs.
            if (Results.Count == 0 && (CurrentRouteAnalysis == null || CurrentRouteAnalysis.Steps.Count == 0))
            {
                System.Windows.MessageBox.Show("Dışa aktarılacak veri bulunamadı.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (IsRouteMode && CurrentRouteAnalysis != null && CurrentRouteAnalysis.Steps.Count > 0)
            {
                // Removes invalid file-name characters, spaces and plus signs from the phone
                // number so it fits in the default name. For example, "+90 555" becomes "90555".
                var cleanPhone = string.Concat(CurrentRouteAnalysis.PhoneNumber.Split(System.IO.Path.GetInvalidFileNameChars())).Replace(" ", "").Replace("+", "");
                var sfdRoute = new SaveFileDialog
                {
                    Filter = "Excel Dosyası (*.xlsx)|*.xlsx",
                    FileName = $"Kronolojik_Guzergah_Analizi_{cleanPhone}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
                };

                if (sfdRoute.ShowDialog() == true)
                {
                    try
                    {
                        IsLoading = true;
                        UpdateProgress(35, "Güzergah analizi Excel raporu hazırlanıyor...", "Adım adım rota şablonuna yazılıyor...", false);

                        // GetDirectoryName returns null for a root path; the empty string is
                        // passed on in that case.
                        string dir = System.IO.Path.GetDirectoryName(sfdRoute.FileName) ?? "";
                        var tempFile = await GartaTro.UI.Services.Export.ExcelExportService.ExportSubscriberRouteAnalysisAsync(CurrentRouteAnalysis, dir);
                        
                        // The service picks its own file path. Any file already at the chosen name
                        // is deleted first, because File.Move without overwrite throws when the
                        // target exists. Paths that differ only by case count as the same, so no
                        // move happens.
                        if (!string.Equals(tempFile, sfdRoute.FileName, StringComparison.OrdinalIgnoreCase))
                        {
                            if (System.IO.File.Exists(sfdRoute.FileName))
                            {
                                System.IO.File.Delete(sfdRoute.FileName);
                            }
                            System.IO.File.Move(tempFile, sfdRoute.FileName);
                        }

                        System.Windows.MessageBox.Show("Kronolojik güzergah ve rota analizi başarıyla kaydedildi:\n" + sfdRoute.FileName, "Dışa Aktarma Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Güzergah analizi Excel dışa aktarımı sırasında hata oluştu");
                        System.Windows.MessageBox.Show("Dışa aktarma sırasında hata oluştu:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    finally
                    {
                        IsLoading = false;
                    }
                }
                // Returning here keeps a route export, including a cancelled dialog, from falling
                // into the common-base export.
                return;
            }

            var sfd = new SaveFileDialog
            {
                Filter = "Excel Dosyası (*.xlsx)|*.xlsx",
                FileName = $"Cografi_Ortak_Baz_Analizi_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
            };

            if (sfd.ShowDialog() == true)
            {
                try
                {
                    IsLoading = true;
                    UpdateProgress(40, "Excel raporu hazırlanıyor...", "Tablo oluşturuluyor...", false);

                    // Building and saving the workbook runs off the UI thread. The using statement
                    // disposes the workbook once SaveAs finishes or throws.
                    await Task.Run(() =>
                    {
                        using var workbook = new XLWorkbook();
                        GenerateCommonBaseExcelReport(workbook);
                        workbook.SaveAs(sfd.FileName);
                    });

                    System.Windows.MessageBox.Show("Analiz sonuçları başarıyla kaydedildi:\n" + sfd.FileName, "Dışa Aktarma Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Güzergah analizi Excel dışa aktarımı sırasında hata oluştu");
                    System.Windows.MessageBox.Show("Dışa aktarma sırasında hata oluştu:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Clears IsLoading on both success and failure.
                    IsLoading = false;
                }
            }
        }
    }
}
