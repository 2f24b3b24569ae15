/*
 * Sorts the files under a chosen folder into five fixed subfolders and reports per-category
 * counts, warnings and the list of Excel files ready for import. OrganizeFolderAsync walks the
 * whole tree breadth-first and counts files already inside a managed subfolder without touching
 * them. It then handles the remaining files one by one: PDFs are moved by extension, Excel
 * workbooks are read through the reader service and routed by DetectExcelCategoryAsync, and
 * anything else is only counted. MoveFile resolves name clashes, and after a normal finish
 * CleanupEmptyDirectories deletes empty directories outside the managed subfolders. Each run keeps
 * its state in the returned FolderOrganizationResult; the reader service is the only instance
 * field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GartaTro.UI.Services.Excel;
using ExcelDataReader;

using Serilog;

namespace GartaTro.UI.Services.FileOrganization
{
    /// <summary>
    /// HTS telekom analiz dosyalarını kategorize etip sıralayan servis.
    /// Excel dosyaları HEADER ANALİZİ ile tespit edilir (filename enjeksiyonuna kapalı).
    /// </summary>
    public class FileOrganizationService : IFileOrganizationService
    {
        /// <summary>
        /// Names of the subfolders created directly under the scanned folder; a file anywhere
        /// beneath one of them counts as already sorted into that category.
        /// </summary>
        public const string SubFolderIletisim = "İletişimin Tespiti";
        public const string SubFolderCokluAbone = "Çoklu Abone (IMEI) Dosyaları";
        public const string SubFolderAbone = "Abone Sorgusu";
        public const string SubFolderImeiDiger = "IMEI ve Diğer Sorgular";
        public const string SubFolderPdf = "PDF Dosyaları";

        /// <summary>
        /// Used only by DetectExcelCategoryAsync to read a workbook and pull its metadata.
        /// </summary>
        private readonly ExcelReaderService _readerService;

        public FileOrganizationService(ExcelReaderService readerService)
        {
            // A null reader is rejected here, so the category detection below can use it without
            // checks.
            _readerService = readerService ?? throw new ArgumentNullException(nameof(readerService));
        }

        /// <summary>
        /// Belirtilen klasördeki dosyaları profesyonel bir şekilde düzenler.
        /// Header analizi ile Excel dosyalarını “doğru klasöre” taşır.
        /// </summary>
        public async Task<FolderOrganizationResult> OrganizeFolderAsync(
            string folderPath,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var result = new FolderOrganizationResult();

            // An empty, blank or missing path gives back a result with all counts zero and empty
            // lists instead of throwing.
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                Log.Warning("OrganizeFolderAsync: Geçersiz klasör yolu. Path: {FolderPath}", folderPath);
                return result;
            }

            Log.Information("Dosya organizasyonu başlatıldı: {FolderPath}", folderPath);
            progress?.Report("Dosyalar taranıyor...");

            var iletisimFolder = Path.Combine(folderPath, SubFolderIletisim);
            var cokluAboneFolder = Path.Combine(folderPath, SubFolderCokluAbone);
            var aboneFolder = Path.Combine(folderPath, SubFolderAbone);
            var imeiFolder = Path.Combine(folderPath, SubFolderImeiDiger);
            var pdfFolder = Path.Combine(folderPath, SubFolderPdf);

            // Compared case-insensitively and used only by the final cleanup, so these folders and
            // everything under them are never deleted even when empty.
            var managedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                iletisimFolder, cokluAboneFolder, aboneFolder, imeiFolder, pdfFolder
            };

            // Alt klasörler dâhil tüm dosyaları gez
            var filesToProcess = GetAllFilesRecursively(folderPath);

            // Önce managed olmayanları sınıflandır
            var unprocessedFiles = new List<string>();

            // First pass, which reads and moves nothing. Excel files already in the two import
            // folders are queued at their current path, while the other three folders only add to
            // a count whatever the extension, and nothing from them is queued.
            foreach (var filePath in filesToProcess)
            {
                if (IsInFolder(filePath, iletisimFolder))
                {
                    if (IsExcelFile(filePath))
                    {
                        result.IletisiminTespitiCount++;
                        result.ReadyToImportFiles.Add(filePath);
                    }
                    continue;
                }
                if (IsInFolder(filePath, cokluAboneFolder))
                {
                    if (IsExcelFile(filePath))
                    {
                        result.CokluAboneCount++;
                        result.ReadyToImportFiles.Add(filePath);
                    }
                    continue;
                }
                // IsInFolder also matches nested paths, so a file in a subdirectory of this folder
                // is counted here too.
                if (IsInFolder(filePath, aboneFolder)) { result.AboneSorgusuCount++; continue; }
                if (IsInFolder(filePath, imeiFolder)) { result.ImeiVeDigerCount++; continue; }
                if (IsInFolder(filePath, pdfFolder)) { result.PdfCount++; continue; }

                unprocessedFiles.Add(filePath);
            }

            // Progress numbering covers only the second pass; with 12 unsorted files the reports
            // run from "[1/12]" to "[12/12]".
            var totalUnprocessed = unprocessedFiles.Count;
            var processedCount = 0;

            foreach (var filePath in unprocessedFiles)
            {
                // Cancellation is checked between files, so a file already being moved finishes
                // first; a cancel while a header is read stops before the file is moved.
                cancellationToken.ThrowIfCancellationRequested();
                processedCount++;

                var fileName = Path.GetFileName(filePath);
                // Lowercased so that ".PDF" or ".XLSX" match the literal comparisons below;
                // IsExcelFile gets the same effect through a case-insensitive comparison instead.
                var extension = Path.GetExtension(filePath).ToLowerInvariant();

                progress?.Report($"[{processedCount}/{totalUnprocessed}] Okunuyor: {fileName}");

                try
                {
                    if (extension == ".pdf")
                    {
                        MoveFile(filePath, pdfFolder);
                        result.PdfCount++;
                        Log.Debug("PDF dosyası taşındı: {FileName} → {PdfFolder}", fileName, SubFolderPdf);
                        continue;
                    }

                    if (extension == ".xlsx" || extension == ".xls")
                    {
                        // A read failure inside detection does not reach the catch blocks here,
                        // because DetectExcelCategoryAsync turns it into the fallback category;
                        // only cancellation escapes from it.
                        var category = await DetectExcelCategoryAsync(filePath, cancellationToken).ConfigureAwait(false);

                        switch (category)
                        {
                            case FileCategory.IletisiminTespiti:
                                // The path returned by MoveFile is queued, because a name clash
                                // can give the file a new name in the target folder.
                                var dest1 = MoveFile(filePath, iletisimFolder);
                                result.IletisiminTespitiCount++;
                                result.ReadyToImportFiles.Add(dest1);
                                Log.Information("Excel dosyası taşındı: {FileName} → {Klasör}",
                                    fileName, SubFolderIletisim);
                                break;

                            case FileCategory.CokluAboneImei:
                                var dest2 = MoveFile(filePath, cokluAboneFolder);
                                result.CokluAboneCount++;
                                result.ReadyToImportFiles.Add(dest2);
                                Log.Information("Excel dosyası taşındı: {FileName} → {Klasör}",
                                    fileName, SubFolderCokluAbone);
                                break;

                            case FileCategory.AboneSorgusu:
                                MoveFile(filePath, aboneFolder);
                                result.AboneSorgusuCount++;
                                Log.Information("Excel dosyası taşındı: {FileName} → {Klasör}",
                                    fileName, SubFolderAbone);
                                break;

                            // Unknown enum values share this branch, so every Excel file ends up
                            // in one of the four folders.
                            case FileCategory.ImeiVeDigerSorgular:
                            default:
                                MoveFile(filePath, imeiFolder);
                                result.ImeiVeDigerCount++;
                                Log.Information("Excel dosyası taşındı: {FileName} → {Klasör}",
                                    fileName, SubFolderImeiDiger);
                                break;
                        }

                        continue;
                    }

                    // Files of any other type stay where they are and are only counted.
                    result.OtherFilesCount++;
                    Log.Debug("Desteklenmeyen dosya tipi: {FileName}", fileName);
                }
                catch (IOException ioEx)
                {
                    // Reading cannot raise an IOException here, so this comes from creating the
                    // folder or moving the file, and the file stays in place. An Excel file is
                    // then queued at its original path so that it can still be imported.
                    var warning = $"'{fileName}': Dosya kilitli veya erişilemiyor — {ioEx.Message}";
                    Log.Warning(ioEx, "⚠️ {Warning}", warning);
                    result.Warnings.Add(warning);
                    if (extension == ".xlsx" || extension == ".xls")
                        result.ReadyToImportFiles.Add(filePath);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    var warning = $"'{fileName}': Okuma hatası — {ex.Message}";
                    Log.Error(ex, "❌ {Warning}", warning);
                    result.Warnings.Add(warning);
                }
            }

            // Duplicates can arise when MoveFile finds an identical copy already in an import
            // folder and returns that copy's path, which the first pass may have queued already;
            // Distinct keeps one entry per path, ignoring case.
            result.ReadyToImportFiles = result.ReadyToImportFiles
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Runs only when the loop completes; a cancellation exception leaves before this, so
            // no directories are removed.
            CleanupEmptyDirectories(folderPath, managedFolders);

            Log.Information(
                "Dosya organizasyonu tamamlandı; İletişim: {A}, Çoklu Abone: {B}, Abone: {C}, IMEI/Diğer: {D}, PDF: {E}, Diğer: {F}",
                result.IletisiminTespitiCount, result.CokluAboneCount, result.AboneSorgusuCount,
                result.ImeiVeDigerCount, result.PdfCount, result.OtherFilesCount);

            return result;
        }

        /// <summary>
        /// Excel dosyasını Header Analizi ile kategorize eder (filename KULLANILMAZ).
        /// </summary>
        public async Task<FileCategory> DetectExcelCategoryAsync(
            string filePath,
            CancellationToken cancellationToken)
        {
            try
            {
                // Excel dosyasını oku ve header'ı analiz et
                var workbookData = await _readerService.ReadWorkbookAsync(
                    filePath,
                    cancellationToken,
                    75).ConfigureAwait(false);

                // The metadata dictionary is the only input to the header and query-type checks
                // below; the sheet rows are scanned only for the e-mail marker.
                var metadata = _readerService.ExtractFileMetadata(workbookData, cancellationToken);

                // A "Reference.txt" metadata entry counts as the e-mail marker, so the sheet scan
                // below is skipped.
                var hasEmailFile = metadata.ContainsKey("Reference.txt");

                // Email sütunu sheet içinde de kontrol et
                if (!hasEmailFile && workbookData.PrimarySheet != null)
                {
                    // Only the first 50 rows are searched. Null rows and null cells are skipped,
                    // and each row's cells are joined with spaces so a marker is found anywhere in
                    // that row.
                    var previewRows = workbookData.PrimarySheet.Rows.Take(50);
                    foreach (var row in previewRows)
                    {
                        if (row == null) continue;
                        var rowText = string.Join(" ", row.Where(c => c != null).Select(c => c.ToString()));
                        var normalized = ExcelStructureAnalyzer.NormalizeHeader(rowText);
                        
                        if (normalized.Contains("E_POSTA") || normalized.Contains("EPOSTA") || normalized.Contains("EMAIL"))
                        {
                            hasEmailFile = true;
                            break;
                        }
                    }
                }

                // When a header signature is present it decides the result on its own: one of
                // three categories, and the "tespit" value is never looked at.
                if (metadata.TryGetValue("HeaderSignature", out var headerSig) && !string.IsNullOrWhiteSpace(headerSig))
                {
                    // Header'ı normalize et ve analiz et
                    var normalizedHeader = ExcelStructureAnalyzer.NormalizeHeader(headerSig);
                    
                    // İletişim Tespiti header kontrolü
                    if (normalizedHeader.Contains("kisa_mesaj_ozeti") ||
                        (normalizedHeader.Contains("aranan") && normalizedHeader.Contains("a_numarasi")) ||
                        normalizedHeader.Contains("karsi_taraf"))
                    {
                        // Communication headers are checked before subscriber headers. A header
                        // with "karsi_taraf" together with an e-mail marker gives CokluAboneImei,
                        // the same header without one gives IletisiminTespiti, and one with
                        // "msisdn" but none of the communication markers gives AboneSorgusu.
                        return hasEmailFile ? FileCategory.CokluAboneImei : FileCategory.IletisiminTespiti;
                    }

                    // Abone Sorgusu header kontrolü
                    if (normalizedHeader.Contains("gsm_no") || normalizedHeader.Contains("msisdn"))
                    {
                        return FileCategory.AboneSorgusu;
                    }

                    // Fallback - diğer Excel türleri
                    return FileCategory.ImeiVeDigerSorgular;
                }

                // QueryType fallback: Header signature yoksa ama QueryType (okuyucunun "tespit" alanı) varsa
                if (metadata.TryGetValue("tespit", out var queryType) && !string.IsNullOrWhiteSpace(queryType))
                {
                    // Reached only without a usable header signature. A value that matches neither
                    // marker below falls through to the final return.
                    var normalizedQueryType = ExcelStructureAnalyzer.NormalizeHeader(queryType);
                    
                    // QueryType'dan kategori türet
                    if (normalizedQueryType.Contains("ILETISIMIN TESPITI"))
                    {
                        return hasEmailFile ? FileCategory.CokluAboneImei : FileCategory.IletisiminTespiti;
                    }
                    
                    if (normalizedQueryType.Contains("GSM_NO"))
                    {
                        return FileCategory.AboneSorgusu; // GSM No → Abone Sorgusu
                    }
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Any read or parse failure except cancellation is logged, and the file is classed
                // through the final return.
                Log.Warning(ex, "Excel kategori tespiti başarısız: {FilePath}", filePath);
                // Hata durumunda diğer kategoriye gönder
            }

            // Shared fallback for files with no usable signature, an unmatched query type, or a
            // failed read.
            return FileCategory.ImeiVeDigerSorgular;
        }

        // ==================== HELPERS ====================

        private static string MoveFile(string sourceFilePath, string targetFolder)
        {
            // Does nothing when the folder exists, so managed folders appear only once a file is
            // moved into them.
            Directory.CreateDirectory(targetFolder);

            var fileName = Path.GetFileName(sourceFilePath);
            var targetPath = Path.Combine(targetFolder, fileName);

            // Guards against moving a file onto its own path, compared without regard to case.
            if (string.Equals(sourceFilePath, targetPath, StringComparison.OrdinalIgnoreCase))
                return targetPath;

            if (File.Exists(targetPath))
            {
                var sourceInfo = new FileInfo(sourceFilePath);
                var targetInfo = new FileInfo(targetPath);

                // An existing file with equal length and last-write time is treated as the same
                // file: its path is returned and no move happens.
                if (sourceInfo.Length == targetInfo.Length && sourceInfo.LastWriteTimeUtc == targetInfo.LastWriteTimeUtc)
                    return targetPath;

                // A clash otherwise adds the source's parent folder name. For example,
                // "rapor.xlsx" from folder "Ocak" becomes "rapor_Ocak.xlsx", then
                // "rapor_Ocak_1.xlsx", "rapor_Ocak_2.xlsx" while those names are taken.
                var sourceParent = Path.GetFileName(Path.GetDirectoryName(sourceFilePath)) ?? "Kaynak";
                var fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                var extension = Path.GetExtension(fileName);

                var newFileName = !string.IsNullOrWhiteSpace(sourceParent)
                    ? $"{fileNameWithoutExt}_{sourceParent}{extension}"
                    : $"{fileNameWithoutExt}_{DateTime.Now:yyyyMMddHHmmss}{extension}";

                targetPath = Path.Combine(targetFolder, newFileName);

                int counter = 1;
                while (File.Exists(targetPath))
                {
                    targetPath = Path.Combine(targetFolder,
                        $"{fileNameWithoutExt}_{sourceParent}_{counter++}{extension}");
                }
            }

            // File.Move here does not overwrite. A locked file or a target created after the check
            // makes it throw, and the caller records this as a warning.
            File.Move(sourceFilePath, targetPath);
            return targetPath;
        }

        /// <summary>
        /// Breadth-first walk with a queue, so deep trees use no recursion. A directory that cannot
        /// be listed is logged and skipped while the walk goes on.
        /// </summary>
        private static List<string> GetAllFilesRecursively(string rootPath)
        {
            var files = new List<string>();

            if (!Directory.Exists(rootPath))
                return files;

            var queue = new Queue<string>();
            queue.Enqueue(rootPath);

            while (queue.Count > 0)
            {
                var currentDir = queue.Dequeue();

                try
                {
                    foreach (var file in Directory.GetFiles(currentDir))
                    {
                        var fileName = Path.GetFileName(file);
                        // Files whose names start with "~$" are left out of the result and so are
                        // never moved or counted.
                        if (fileName.StartsWith("~$", StringComparison.OrdinalIgnoreCase))
                            continue;

                        files.Add(file);
                    }

                    foreach (var dir in Directory.GetDirectories(currentDir))
                    {
                        var dirInfo = new DirectoryInfo(dir);
                        // Hidden or system subdirectories are not entered, so files inside them
                        // are never organized; the root itself is not checked.
                        if ((dirInfo.Attributes & FileAttributes.Hidden) != 0 ||
                            (dirInfo.Attributes & FileAttributes.System) != 0)
                            continue;

                        queue.Enqueue(dir);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.Warning(ex, "Erişim reddedildi; taranamadı: {Dir}", currentDir);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Dizin taranırken hata: {Dir}", currentDir);
                }
            }

            return files;
        }

        /// <summary>
        /// Full paths, compared without regard to case. A folder never counts as inside itself, and
        /// any failure to resolve a path returns false.
        /// </summary>
        private static bool IsInFolder(string filePath, string folderPath)
        {
            try
            {
                var fullFilePath = Path.GetFullPath(filePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var fullFolderPath = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // The separator is appended before the prefix test so that a sibling such as "PDF
                // Dosyaları2\a.pdf" does not match the folder "PDF Dosyaları".
                return fullFilePath.StartsWith(fullFolderPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsExcelFile(string filePath)
        {
            var ext = Path.GetExtension(filePath);
            return string.Equals(ext, ".xlsx", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".xls", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deletes empty directories outside the managed folders; the root is never in the list, so
        /// it is never removed, and any failure is only logged at debug level.
        /// </summary>
        private static void CleanupEmptyDirectories(string rootPath, HashSet<string> managedFolders)
        {
            try
            {
                // Longest paths first puts children before their parents, so a parent emptied when
                // its last empty child is deleted is itself found empty and removed in the same
                // pass.
                var subdirs = Directory.GetDirectories(rootPath, "*", SearchOption.AllDirectories)
                    .OrderByDescending(p => p.Length);

                foreach (var subdir in subdirs)
                {
                    // A directory is kept when it is a managed folder or lies under one, so those
                    // folders survive even when they are empty.
                    bool isManaged = managedFolders.Any(m =>
                        string.Equals(m, subdir, StringComparison.OrdinalIgnoreCase) ||
                        IsInFolder(subdir, m));

                    if (isManaged) continue;

                    try
                    {
                        if (!Directory.EnumerateFileSystemEntries(subdir).Any())
                        {
                            // A non-recursive delete, which fails instead of removing anything
                            // that appeared after the emptiness check.
                            Directory.Delete(subdir, recursive: false);
                            Log.Debug("Boş dizin temizlendi: {Dir}", subdir);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Debug(ex, "Boş dizin silinemedi: {Dir}", subdir);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Dizin temizleme başarısız (kritik değil)");
            }
        }
    }
}
