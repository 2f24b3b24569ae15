/*
 * Imports every Excel workbook under a folder tree into a named project, one file at a time
 * through ImportFileAsync. Each file's counts and its successful, skipped and warning entries are
 * folded into a single ImportResult, and a file that throws is recorded as failed without stopping
 * the loop. After the loop, a fresh database context enriches unregistered subscribers once for
 * the whole project. A separate helper decides whether a project's data is "Baz" or "Karşı Baz"
 * from project flags, the subscriber count, the first GSM call and message rows compared with the
 * subscriber's normalized number, and finally the file title, falling back to "Bilinmiyor".
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GartaTro.UI.Models;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace GartaTro.UI.Services.Excel
{
    public partial class ExcelImportService
    {
        // ==================================================================================
        // KLASÖR IMPORT
        // ==================================================================================

        /// <summary>
        /// Klasördeki (alt klasörler dahil) tüm Excel dosyalarını sırayla import eder,
        /// sonunda kayıtsız aboneleri zenginleştirir.
        /// </summary>
        public async Task<ImportResult> ImportFolderAsync(
            string folderPath,
            string projectName,
            IProgress<ImportProgressReport>? progress = null,
            CancellationToken cancellationToken = default)
        {
            Log.Information("Klasör import başlatıldı: {FolderPath}, Proje: {ProjectName}", folderPath, projectName);

            var result = new ImportResult();
            // The search is recursive and keeps .xlsx and .xls by case-insensitive suffix, so
            // "A.XLSX" matches. Any file name starting with "~" is excluded. No sorting is
            // applied, so processing order is whatever Directory.GetFiles returns.
            var files = Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories)
                .Where(f => (f.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".xls", StringComparison.OrdinalIgnoreCase))
                            && !Path.GetFileName(f).StartsWith("~"))
                .ToArray();

            // TotalFiles counts the matched paths before any import, so it includes files that
            // later fail or are skipped.
            result.TotalFiles = files.Length;

            foreach (var file in files)
            {
                // This check sits outside the try block, so a cancellation seen here leaves the
                // method instead of being recorded as a failed file. Files already imported stay
                // imported.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    Log.Information("Dosya işleniyor: {FileName}", Path.GetFileName(file));

                    // ProcessedFiles here is the total before the current file, so the first
                    // report for the first file shows 0.
                    progress?.Report(new ImportProgressReport
                    {
                        CurrentFile = Path.GetFileName(file),
                        TotalFiles = result.TotalFiles,
                        ProcessedFiles = result.ProcessedFiles,
                        Status = "Dosya okunuyor: " + Path.GetFileName(file)
                    });

                    // Per-file progress is forwarded unchanged, so the caller receives both these
                    // folder-level reports and the file's own reports.
                    var fileResult = await ImportFileAsync(file, projectName, progress, cancellationToken, false);

                    // ProcessedFiles and TotalRecordsImported are added from the file result
                    // rather than incremented by one, so the totals reflect what ImportFileAsync
                    // itself reports.
                    result.ProcessedFiles += fileResult.ProcessedFiles;
                    result.TotalRecordsImported += fileResult.TotalRecordsImported;

                    foreach (var successful in fileResult.SuccessfulFiles)
                        result.SuccessfulFiles.Add(successful);

                    foreach (var skipped in fileResult.SkippedFiles)
                        result.SkippedFiles.Add(skipped);

                    foreach (var warning in fileResult.WarningMessages)
                        result.WarningMessages.Add(warning);

                    // Any skipped entry in the file result takes the skipped log branch, even if
                    // records were also counted.
                    if (fileResult.SkippedFiles.Count > 0)
                    {
                        Log.Information("⏭️ Dosya atlandı (IMEI Sorgusu): {FileName}", Path.GetFileName(file));
                    }
                    else
                    {
                        Log.Information("Dosya başarıyla import edildi: {FileName}, {RecordCount} kayıt",
                            Path.GetFileName(file), fileResult.TotalRecordsImported);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Dosya import hatası: {FileName}", Path.GetFileName(file));
                    // Only the bare file name and the exception message are stored, so two failing
                    // files with the same name in different subfolders look alike in FailedFiles.
                    result.FailedFiles.Add((Path.GetFileName(file), ex.Message));
                }
            }

            // Tüm dosyalar bittikten sonra kayıtsız aboneleri zenginleştir
            try
            {
                // A new context is created here, separate from the ones used per file, and it is
                // disposed when this try block ends.
                await using var dbContext = await _contextFactory.CreateDbContextAsync(cancellationToken);
                // Enrichment runs once, after all files, whether or not any file succeeded. Its
                // failure is only logged as a warning, and the collected result is still returned.
                await EnrichUnregisteredSubscribersAsync(dbContext, projectName, cancellationToken);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Klasör import sonunda abone zenginleştirme uyarısı");
            }

            // The success count comes from SuccessfulFiles, so the ratio can differ from
            // ProcessedFiles if a file reports several entries.
            Log.Information("Klasör import tamamlandı. {Success}/{Total} dosya başarılı ({Skipped} IMEI dosyası atlandı)",
                result.SuccessfulFiles.Count, result.TotalFiles, result.SkippedFiles.Count);

            return result;
        }

        // ==================================================================================
        // DOSYA TİPİ TESPİTİ (BAZ / KARŞI BAZ)
        // ==================================================================================

        /// <summary>
        /// Projenin abone numarasını GSM görüşme ve mesaj kayıtlarıyla karşılaştırarak
        /// dosya tipini ("Baz", "Karşı Baz" veya "Bilinmiyor") veritabanından tespit eder.
        /// </summary>
        private static async Task<string> DetectBaseFileTypeAsync(
            int projectId,
            HtsDbContext dbContext,
            string fileTitle,
            CancellationToken cancellationToken)
        {
            try
            {
                Log.Debug("🔍 Dosya tipi tespit ediliyor (veritabanından), ProjectId: {ProjectId}", projectId);

                var project = await dbContext.Projects
                    .AsNoTracking()
                    .Where(p => p.Id == projectId)
                    .FirstOrDefaultAsync(cancellationToken);

                // The subscriber count is queried even when no project row exists, but it is only
                // used inside the project check below.
                int subscriberCount = await dbContext.Subscribers
                    .CountAsync(s => s.ProjectId == projectId, cancellationToken);

                if (project != null)
                {
                    // Any one of three conditions forces "Karşı Baz": the project already marked
                    // that way, two or more subscribers, or OtherNumbers containing "IMEI". When
                    // no project row is found, this rule is skipped entirely.
                    if (project.BaseFileType == "Karşı Baz" || subscriberCount > 1 ||
                        (!string.IsNullOrEmpty(project.OtherNumbers) && project.OtherNumbers.Contains("IMEI")))
                    {
                        Log.Information("✅ Dosya tipi: KARŞI BAZ (Çoklu Abone / IMEI dosyası - kullanıcı talimatıyla Karşı Baz)");
                        return "Karşı Baz";
                    }
                }

                // No ordering is applied, so the phone compared is whichever subscriber row the
                // database returns first. A missing row yields null, which is passed to
                // NormalizePhoneNumber.
                var subscriberPhone = await dbContext.Subscribers
                    .AsNoTracking()
                    .Where(s => s.ProjectId == projectId)
                    .Select(s => s.PhoneNumber)
                    .FirstOrDefaultAsync(cancellationToken);

                string normalizedPhone = NormalizePhoneNumber(subscriberPhone);

                // An empty normalized number skips both record comparisons and goes straight to
                // the title check.
                if (!string.IsNullOrEmpty(normalizedPhone))
                {
                    // GSM görüşme kaydından kontrol
                    var call = await dbContext.GsmCalls
                        .AsNoTracking()
                        .Where(c => c.ProjectId == projectId)
                        .Select(c => new { c.PhoneNumber, c.OtherNumber })
                        .FirstOrDefaultAsync(cancellationToken);

                    if (call != null)
                    {
                        string callPhone = NormalizePhoneNumber(call.PhoneNumber);
                        string callOther = NormalizePhoneNumber(call.OtherNumber);

                        // The subscriber number is compared with the call's own number before the
                        // other number. So if the subscriber matches the own number, the result is
                        // "Baz" even if it would also match OtherNumber.
                        if (normalizedPhone == callPhone)
                        {
                            Log.Information("✅ Dosya tipi: BAZ (Abone = GSM Numara)");
                            return "Baz";
                        }

                        if (normalizedPhone == callOther)
                        {
                            Log.Information("✅ Dosya tipi: KARŞI BAZ (Abone = GSM Diğer Numara)");
                            return "Karşı Baz";
                        }
                    }

                    // Mesaj kaydından kontrol
                    var message = await dbContext.Messages
                        .AsNoTracking()
                        .Where(m => m.ProjectId == projectId)
                        .Select(m => new { m.PhoneNumber, m.OtherNumber })
                        .FirstOrDefaultAsync(cancellationToken);

                    if (message != null)
                    {
                        string messagePhone = NormalizePhoneNumber(message.PhoneNumber);
                        string messageOther = NormalizePhoneNumber(message.OtherNumber);

                        if (normalizedPhone == messagePhone)
                        {
                            Log.Information("✅ Dosya tipi: BAZ (Mesaj kaydından: Abone = Numara)");
                            return "Baz";
                        }

                        if (normalizedPhone == messageOther)
                        {
                            Log.Information("✅ Dosya tipi: KARŞI BAZ (Mesaj kaydından: Abone = Diğer Numara)");
                            return "Karşı Baz";
                        }
                    }
                }

                // Dosya başlığından yön tespiti
                if (!string.IsNullOrWhiteSpace(fileTitle))
                {
                    // The title rule runs only when the record checks gave no answer. A title
                    // containing "Aranma - Arama" gives "Karşı Baz", and one containing "Arama -
                    // Aranma" gives "Baz".
                    if (fileTitle.Contains("Aranma - Arama", StringComparison.OrdinalIgnoreCase))
                        return "Karşı Baz";

                    if (fileTitle.Contains("Arama - Aranma", StringComparison.OrdinalIgnoreCase))
                        return "Baz";
                }

                Log.Warning("⚠️ GSM görüşme/mesaj kaydı bulunamadı (ProjectId: {ProjectId}), varsayılan: Bilinmiyor", projectId);
                // The warning is logged when neither records nor title decided, including when
                // records exist but no number matched.
                return "Bilinmiyor";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "❌ Dosya tipi tespit edilirken hata oluştu (ProjectId: {ProjectId}), varsayılan: Bilinmiyor", projectId);
                // Any exception during detection becomes "Bilinmiyor", so callers never see a
                // database error from this method.
                return "Bilinmiyor";
            }
        }
    }
}
