/*
 * Loads, exports and deletes the report templates that ReportTemplateService keeps as JSON files
 * in templatesDirectory. Loading reads each JSON file except two fixed system names, keeps the
 * first template for each case-insensitive name, and returns them newest first. Both exports
 * follow the same path: report progress, call EnsureDefaultSections, build a file name from court
 * name and case number, resolve a target path under savePath, then hand a fresh document to
 * GenerateWord or RenderReport. Deletion removes the file named after the template.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Office2010.Word;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Models.ContactAnalysis;
using GartaTro.UI.Models.Reporting;
using GartaTro.UI.Services.ContactAnalysis;
using GartaTro.UI.Services.Excel;
using Serilog;
using WordParagraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using WordTable = DocumentFormat.OpenXml.Wordprocessing.Table;
using WordTableRow = DocumentFormat.OpenXml.Wordprocessing.TableRow;
using WordTableCell = DocumentFormat.OpenXml.Wordprocessing.TableCell;
using WordText = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace GartaTro.UI.Services.Export
{
    /// <summary>
    /// Sihirbazdan oluşturulen şablonların PDF/Word dosyalarına dönüştürülmesini sağlar.
    /// </summary>
    public partial class ReportTemplateService
    {
        /// <summary>
        /// Raporlama şablon verilerini bir JSON dosyasından diskten okuyarak belleğe yükler.
        /// </summary>
        public async Task<List<ReportTemplate>> LoadReportTemplatesAsync()
        {
            try
            {
                // A missing folder is not treated as an error; callers simply get an empty list.
                if (!Directory.Exists(templatesDirectory))
                {
                    Serilog.Log.Information("[ReportService] Şablon klasörü bulunamadı: {Folder}", templatesDirectory);
                    return new List<ReportTemplate>();
                }

                var files = Directory.GetFiles(templatesDirectory, "*.json");
                var templates = new List<ReportTemplate>();
                // Names seen so far. Because the comparison ignores case, "Rapor" and "rapor"
                // collide, and the file that GetFiles returns first is the one kept.
                var excludedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var filePath in files)
                {
                    var fileName = Path.GetFileName(filePath);
                    
                    // Sistem dosyalarını ve test kalıntılarını filtrele ("template_catalog.json", "debug_test.json" vb.)
                    if (fileName.Equals("template_catalog.json", StringComparison.OrdinalIgnoreCase) || 
                        fileName.Equals("debug_test.json", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Per-file guard: a file that cannot be read or parsed is logged and skipped,
                    // so the remaining files still load.
                    try
                    {
                        var jsonString = await File.ReadAllTextAsync(filePath);
                        var template = System.Text.Json.JsonSerializer.Deserialize<ReportTemplate>(jsonString);
                        if (template != null)
                        {
                            // A blank name falls back to the file name without its extension, so
                            // "ornek.json" becomes "ornek". This happens before the duplicate
                            // check, so fallback names are deduplicated too.
                            if (string.IsNullOrWhiteSpace(template.Name))
                            {
                                template.Name = Path.GetFileNameWithoutExtension(filePath);
                            }

                            // Dosya isminden gelen isimleri kontrol edip mükerrer (duplicate) olanları ele (case-insensitive)
                            if (excludedIds.Add(template.Name))
                            {
                                // Default sections are only applied to templates that are kept.
                                template.EnsureDefaultSections();
                                templates.Add(template);
                            }
                            else
                            {
                                Serilog.Log.Information("[ReportService] Mükerrer isim ({TemplateName}) atlandı: {FilePath}", template.Name, filePath);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning(ex, "[ReportService] Bozuk şablon dosyası atlandı: {FilePath}", filePath);
                    }
                }

                // Newest CreatedDate comes first.
                return templates.OrderByDescending(t => t.CreatedDate).ToList();
            }
            catch (Exception ex)
            {
                // Failures outside the per-file loop, such as enumerating the folder, are logged
                // and turned into an empty list. The export and delete methods rethrow instead.
                Serilog.Log.Error(ex, "{Message}", "[ReportService] Şablonlar yüklenirken genel hata oluştu");
                return new List<ReportTemplate>();
            }
        }

        public async Task ExportEditableTemplateAsync(string savePath, ReportTemplate template, CollectiveReportData data, IProgress<(string Message, int Percentage)>? progress = null)
        {
            try
            {
                progress?.Report(("Veriler doğrulanıyor ve şablon hazırlanıyor...", 10));
                // EnsureDefaultSections runs off the calling thread here. It is called again on
                // the template just before the document is generated.
                await Task.Run(() =>
                {
                    template.EnsureDefaultSections();
                });

                // This 60% step is reported before the background work starts; the only later
                // steps are 95% and 100%.
                progress?.Report(("Belgede LibreOffice tarzında birebir stiller oluşturuluyor...", 60));
                string finalPath = await Task.Run(() =>
                {
                    progress?.Report(("Word belgesi diske yazılıyor...", 95));
                    // The template's court name and case number win unless they are null or
                    // whitespace; otherwise the values from data are used.
                    string fileName = ReportFileNameHelper.GenerateFileName(
                        string.IsNullOrWhiteSpace(template.CourtName) ? data.CourtName : template.CourtName,
                        string.IsNullOrWhiteSpace(template.CaseNo) ? data.CaseNo : template.CaseNo,
                        "");
                    // targetPath, not savePath combined with fileName, is what gets written,
                    // logged and returned.
                    string targetPath = ReportFileNameHelper.GetUniqueFilePath(savePath, fileName);
                    // Disposing the package at the end of the using block is what writes the
                    // .docx, which is why the success log comes after the block.
                    using (var document = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(targetPath, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                    {
                        var mainPart = document.AddMainDocumentPart();
                        mainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document();
                        // The body must exist before GenerateWord fills it with the template
                        // content.
                        var body = mainPart.Document.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Body());

                        template.EnsureDefaultSections();
                        GenerateWord(body, template, data);
                    }
                    Serilog.Log.Information("[ReportService] Word (.docx) editör şablonu hazırlanıp diske başarıyla persist edildi: {SavePath}", targetPath);
                    progress?.Report(("Word raporunuz indirme dizininize başarıyla oluşturuldu.", 100));
                    return targetPath;
                });
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "{Message}", "[ReportService] Word (.docx) editör persist işlemi sırasında hata oluştu");
                // After logging, the exception is rethrown so the caller still sees the failure.
                throw;
            }
        }

        public async Task ExportEditablePdfAsync(string savePath, ReportTemplate template, CollectiveReportData data, IProgress<(string Message, int Percentage)>? progress = null)
        {
            try
            {
                progress?.Report(("Veriler doğrulanıyor ve şablon hazırlanıyor...", 10));
                await Task.Run(() =>
                {
                    template.EnsureDefaultSections();
                });

                progress?.Report(("Belgede LibreOffice tarzında birebir stiller oluşturuluyor...", 60));
                string finalPath = await Task.Run(() =>
                {
                    progress?.Report(("PDF belgesi diske yazılıyor...", 95));
                    // Same fallback as the Word export: a template value is used unless it is
                    // blank.
                    string courtName = !string.IsNullOrWhiteSpace(template.CourtName) ? template.CourtName : data.CourtName;
                    string caseNo = !string.IsNullOrWhiteSpace(template.CaseNo) ? template.CaseNo : data.CaseNo;
                    string fileName = ReportFileNameHelper.GenerateFileName(courtName, caseNo, "");

                    string targetPath = ReportFileNameHelper.GetUniqueFilePath(savePath, fileName);

                    using (var document = new PdfSharpCore.Pdf.PdfDocument())
                    {
                        template.EnsureDefaultSections();
                        RenderReport(document, template, data);
                        // Save must happen inside the using block, while the PdfDocument is still
                        // alive.
                        document.Save(targetPath);
                    }
                    Serilog.Log.Information("[ReportService] PDF editör şablonu hazırlanıp diske başarıyla persist edildi: {SavePath}", targetPath);
                    progress?.Report(("PDF raporunuz indirme dizininize başarıyla oluşturuldu.", 100));
                    return targetPath;
                });
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "{Message}", "[ReportService] PDF editör persist işlemi sırasında hata oluştu");
                throw;
            }
        }

        /// <summary>
        /// Kayıtlı rapor şablonunu diskten siler.
        /// </summary>
        public async Task DeleteTemplateAsync(string templateName)
        {
            try
            {
                // The file is found by name alone. A template whose Name differs from its file
                // name, for example one named by a field inside the JSON, is not matched here.
                var templatePath = Path.Combine(templatesDirectory, templateName + ".json");
                // When no file has that name, nothing is deleted and nothing is logged.
                if (File.Exists(templatePath))
                {
                    await Task.Run(() => File.Delete(templatePath));
                    Serilog.Log.Information("[ReportService] Rapor şablonu silindi: {TemplateName}", templateName);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[ReportService] Rapor şablonu silinirken hata oluştu: {TemplateName}", templateName);
                // Errors are rethrown after logging, unlike the loader, so the caller can report
                // the failed delete.
                throw;
            }
        }

    }
}
