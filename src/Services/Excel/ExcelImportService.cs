/*
 * Imports call, message, subscriber and internet-record workbooks into the database through EF
 * Core. Each file is read whole into memory, its header metadata becomes one Project row, and
 * every detected table section is mapped to entities and bulk-inserted under that project's Id
 * inside one transaction per file. ImportFilesAsync loops over files through ImportFileAsync,
 * which moves the work onto a thread-pool task, and runs subscriber enrichment once at the end on
 * a fresh context rather than per file. Within a file, the Project row must be saved before any
 * section so its generated Id exists for every child row. DeleteProjectFileRecordsAsync removes a
 * file's project rows and their child rows with raw SQL.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using Serilog;
using GartaTro.UI.Models;
using EFCore.BulkExtensions;

namespace GartaTro.UI.Services.Excel
{
    /// <summary>
    /// Dosya İmport Servisi
    /// ExcelReaderService ile ExcelEntityMapper'ı koordine eder
    /// DbContext ile Bulk Insert operasyonlarını yönetir
    /// 
    /// Akış: Excel → Workbook → Section → Rows → Entity → Database
    /// EFCore.BulkExtensions kullanır
    /// 
    /// İmport Logic (Dönüşüm):
    /// 1. Tüm workbook belleğe yüklenir
    /// 2. Tablo bölümleri buna göre belirlenir
    /// 3. Her bölüm entity'e dönüştürülür
    /// 4. Toplu ekleme (BulkInsert) ile veritabanına yazılır
    /// </summary>
    public partial class ExcelImportService
    {
        /// <summary>
        /// Each file import and each delete creates and disposes its own context from this factory,
        /// so no DbContext is shared between files or between calls.
        /// </summary>
        private readonly IDbContextFactory<HtsDbContext> _contextFactory;
        /// <summary>
        /// Shared reader that turns a path into an in-memory workbook and then into metadata,
        /// section lists and row dictionaries; the same instance serves every file this service
        /// imports.
        /// </summary>
        private readonly ExcelReaderService _readerService;

        /// <summary>
        /// Lets the caller supply the reader; the one-argument constructor below falls back to a
        /// fresh ExcelReaderService.
        /// </summary>
        public ExcelImportService(IDbContextFactory<HtsDbContext> contextFactory, ExcelReaderService readerService)
        {
            _contextFactory = contextFactory;
            _readerService = readerService;
        }

        /// <summary>
        /// Chains to the two-argument constructor with a new ExcelReaderService, so callers that
        /// only have a factory still get a working reader.
        /// </summary>
        public ExcelImportService(IDbContextFactory<HtsDbContext> contextFactory)
            : this(contextFactory, new ExcelReaderService())
        {
        }

        // The static repair entry point (ExcelImportService.SubscriberRepair.cs) builds an instance
        // only to reach its instance method, which uses neither the factory nor the reader.
        private ExcelImportService() : this(null!)
        {
        }

        /// <summary>
        /// Belirtilen Excel dosyalarını okur ve veritabanına aktarır
        /// </summary>
        public async Task<ImportResult> ImportFilesAsync(
            List<string> filePaths,
            string projectName,
            IProgress<ImportProgressReport>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Multi-file entry point: files run one after another, each with enrichAfterImport
            // false, so enrichment runs once below after all files rather than once per file.
            Log.Information("Dosya import başlatıldı: {FileCount} dosya, Proje: {ProjectName}", filePaths.Count, projectName);
            
            // Aggregates the per-file results; TotalFiles counts every path passed in, including
            // files that later fail or are skipped.
            var result = new ImportResult();
            result.TotalFiles = filePaths.Count;
            
            // Dosya sırasıyla işle
            foreach (var filePath in filePaths)
            {
                // Sits outside the try, so a cancellation seen here leaves the method instead of
                // being recorded as a failed file. A cancellation raised inside ImportFileAsync is
                // caught below, recorded as a failure, and then stops the loop at this check on
                // the next file.
                cancellationToken.ThrowIfCancellationRequested();
                
                try
                {
                    Log.Information("Dosya işleniyor: {FileName}", Path.GetFileName(filePath));
                    progress?.Report(new ImportProgressReport { CurrentFile = Path.GetFileName(filePath), TotalFiles = result.TotalFiles, ProcessedFiles = result.ProcessedFiles, Status = "Dosya okunuyor: " + Path.GetFileName(filePath) });
                    
                    // Throws on any failure of the file, including duplicates, empty workbooks and
                    // rolled-back imports, so only successful or skipped files reach the merging
                    // lines below.
                    var fileImportResult = await ImportFileAsync(filePath, projectName, progress, cancellationToken, enrichAfterImport: false);
                    // ProcessedFiles, records and name lists are added up from the single-file
                    // result; a skipped IMEI-inquiry file adds nothing to ProcessedFiles or
                    // SuccessfulFiles.
                    result.ProcessedFiles += fileImportResult.ProcessedFiles;
                    result.TotalRecordsImported += fileImportResult.TotalRecordsImported;
                    foreach (var s in fileImportResult.SuccessfulFiles) result.SuccessfulFiles.Add(s);
                    foreach (var s in fileImportResult.SkippedFiles) result.SkippedFiles.Add(s);
                    foreach (var w in fileImportResult.WarningMessages) result.WarningMessages.Add(w);
                    
                    // A non-empty SkippedFiles means the file was an IMEI inquiry that returned
                    // before any database write, so only the skip is logged here.
                    if (fileImportResult.SkippedFiles.Count > 0)
                    {
                        Log.Information("⏭️ Dosya atlandı (IMEI Sorgusu): {FileName}", Path.GetFileName(filePath));
                        continue; // Sıradaki dosyaya geç
                    }
                    
                    Log.Information("Dosya başarıyla import edildi: {FileName}, {RecordCount} kayıt", Path.GetFileName(filePath), fileImportResult.TotalRecordsImported);
                }
                catch (Exception sEx)
                {
                    // The failure is kept as a (name, message) pair and the loop moves on, so one
                    // bad file does not stop the rest.
                    Log.Error(sEx, "Dosya import hatası: {FileName}", Path.GetFileName(filePath));
                    result.FailedFiles.Add((Path.GetFileName(filePath), sEx.Message));
                }
            }

            // ✅ Tüm dosyalar eklendikten SONRA abone zenginleştirme yap
            try
            {
                // 🎯 Yeni bir temiz DbContext ile zenginleştir (Önceki transaction'ları ezmemek için).
                await using var enrichDb = await _contextFactory.CreateDbContextAsync(cancellationToken);
                // Runs even if every file failed or was skipped; the project name is the only
                // scope passed in.
                await EnrichUnregisteredSubscribersAsync(enrichDb, projectName, cancellationToken);
            }
            catch (Exception enrichEx)
            {
                // Enrichment errors are downgraded to a warning and never fail the import, since
                // the file rows are already committed.
                Log.Warning(enrichEx, "Çoklu dosya import sonunda abone zenginleştirme uyarısı");
            }

            // The log message pairs SuccessfulFiles with TotalFiles; failed and skipped files make
            // up the difference.
            Log.Information("Dosya import tamamlandı. {Success}/{Total} dosya başarılı ({Skipped} IMEI dosyası atlandı)", 
                result.SuccessfulFiles.Count, result.TotalFiles, result.SkippedFiles.Count);
            return result;
        }

        /// <summary>
        /// Tek bir Excel dosyasını okur ve veritabanına aktarır
        /// </summary>
        public Task<ImportResult> ImportFileAsync(
            string filePath,
            string projectName,
            IProgress<ImportProgressReport>? progress = null,
            CancellationToken cancellationToken = default,
            bool enrichAfterImport = true,
            bool isProjectPreCleaned = false)
        {
            // 🚀 Tüm dosyayı background thread'de oku (UI thread'i bloklamasın)
            return Task.Run(() => ImportFileCoreAsync(filePath, projectName, progress, cancellationToken, enrichAfterImport, isProjectPreCleaned), cancellationToken);
        }

        /// <summary>
        /// Core of a single-file import. The work runs in this order: duplicate check, workbook
        /// read, metadata, Project insert, sections, fallback subscriber, queried-number and date
        /// reconciliation, file-type detection, commit. The Project insert and the sections share
        /// one transaction, so a failure after the Project is saved rolls all of it back.
        /// </summary>
        private async Task<ImportResult> ImportFileCoreAsync(
            string filePath,
            string projectName,
            IProgress<ImportProgressReport>? progress,
            CancellationToken cancellationToken,
            bool enrichAfterImport,
            bool isProjectPreCleaned)
        {
            // TotalFiles is 1 even when the file is skipped or fails; ProcessedFiles becomes 1
            // only on the success paths.
            var result = new ImportResult { TotalFiles = 1 };
            var fileName = Path.GetFileName(filePath);

            // The outer catch only adds a FailedFiles entry when the inner handler has not already
            // done so, then rethrows; the result object is returned only on success or skip.
            try
            {
                // Büyük dosyalar için yeni bir DbContext oluştur
                var dbContext = await _contextFactory.CreateDbContextAsync(cancellationToken);
                // The inner try/finally guarantees the context is disposed on every path,
                // including the early skip return and the rethrow.
                try
                {
                    // Eğer bu Proje ve Dosya Adı zaten sistemde yüklüyse mükerrer aktarımı engelle!
                    // A caller that has already cleared this file's records from the project
                    // (DeleteProjectFileRecordsAsync) passes isProjectPreCleaned and skips the check.
                    if (!isProjectPreCleaned && await dbContext.Projects.AnyAsync(p => p.ProjectName == projectName && 
                        (p.FileName == fileName || (!string.IsNullOrEmpty(p.FilePath) && p.FilePath == filePath)), cancellationToken))
                    {
                        // Matches on project name plus either the bare file name or a non-empty
                        // stored full path. A file with the same name in another folder is
                        // therefore still refused for the same project.
                        Log.Warning("⚠️ Dosya '{FileName}' zaten '{ProjectName}' projesine aktarılmış. Mükerrer aktarım engellendi.", fileName, projectName);
                        throw new InvalidOperationException($"'{fileName}' dosyası '{projectName}' projesine daha önce aktarılmıştır. Mükerrer kayıt engellendi.");
                    }

                    // 📖 Dosya belleğe YÜKLENİYOR (uzun sürebilir)
                    progress?.Report(new ImportProgressReport { CurrentFile = fileName, Status = "Dosya belleğe okunuyor..." });
                    
                    // The whole workbook is loaded once here; metadata, section scanning and
                    // section reading below all work on this in-memory copy without reopening the
                    // file.
                    var workbook = await _readerService.ReadWorkbookAsync(filePath, cancellationToken);
                    
                    // Refuses files with no sheets, or with a primary sheet that is missing or has
                    // zero rows; this throws before any transaction exists.
                    if (workbook.Sheets.Count == 0 || (workbook.PrimarySheet?.RowCount ?? 0) == 0)
                    {
                        throw new InvalidOperationException($"'{fileName}' dosyasında okunabilecek veri veya sayfa bulunamadı.");
                    }
                    
                    // 📋 META VERİLERİ ÇIKART - PROJE BİLGİLERİ
                    var metadata = _readerService.ExtractFileMetadata(workbook, cancellationToken);
                    // The metadata is a key/value map; the keys read below include sorgulanan_no,
                    // sorgulanan_imei, diger_no, baslik and the query dates.
                    Log.Information("📄 Okunan meta veriler: {Count} alan", metadata.Count);
                    foreach (var kvp in metadata)
                    {
                        // Values longer than 50 characters are logged as their first 50 characters
                        // plus "...", and null values pass through unchanged.
                        Log.Debug("  • {Key}: {Value}", kvp.Key, kvp.Value?.Length > 50 ? kvp.Value.Substring(0, 50) + "..." : kvp.Value);
                    }
                    
                    // 🛑 İmei Sorgusu (BTK "Numara Kullanan IMEI Sorgusu") kontrolü
                    if (ExcelStructureAnalyzer.IsImeiInquiryFile(metadata, workbook.PrimarySheet?.Rows))
                    {
                        // The skip happens before any transaction or Project row, so nothing of
                        // this file is stored and the duplicate check will not find it on a later
                        // import.
                        string skipMsg = $"⏭️ {fileName}: BTK 'Numara Kullanan IMEI Sorgusu' dosyası olduğu için projeye dahil edilmedi.";
                        Log.Information(skipMsg);
                        result.SkippedFiles.Add(fileName);
                        result.WarningMessages.Add(skipMsg);
                        return result;
                    }
                    
                    // 🛡️ YÖNTEM: IMEI Kurtarma - IMEI numarası Queried No'ya yanlışlıkla konmuşsa düzelt
                    string? queriedNo = metadata.GetValueOrDefault("sorgulanan_no");
                    // The number is normalized before the length test, so the 11-digit limit is
                    // checked on the cleaned form rather than the raw cell text.
                    string? cleanQueriedNo = NormalizePhoneNumber(queriedNo);
                    string? finalImei = metadata.GetValueOrDefault("sorgulanan_imei");

                    // Sorgulanan No alanı aslında 11+ haneli IMEI ise, IMEI olarak kurtar ve No alanından çıkar
                    if (!string.IsNullOrEmpty(cleanQueriedNo) && cleanQueriedNo.Length > 11)
                    {
                        // Example: a queried number that normalizes to 15 digits becomes the IMEI
                        // when sorgulanan_imei is empty, and QueriedNumber is left null either
                        // way. An IMEI already present in the metadata wins over the recovered
                        // value.
                        if (string.IsNullOrEmpty(finalImei))
                            finalImei = cleanQueriedNo;
                        // Clearing the number also keeps the fallback subscriber below from being
                        // created with an IMEI as its phone number.
                        cleanQueriedNo = null;
                    }

                    // Fiziksel cihaz IMEI'si varsa diğer_no alanına da yaz
                    string? finalOtherNumbers = metadata.GetValueOrDefault("diger_no");
                    // The IMEI is appended to any existing other-numbers text: "X" becomes "X |
                    // IMEI: <imei>", and an empty value becomes "IMEI: <imei>".
                    if (!string.IsNullOrEmpty(finalImei))
                    {
                        finalOtherNumbers = string.IsNullOrEmpty(finalOtherNumbers) 
                            ? $"IMEI: {finalImei}" 
                            : $"{finalOtherNumbers} | IMEI: {finalImei}";
                    }
                    
                    // Project entity'sini oluştur
                    var projectEntity = new Project
                    {
                        ProjectName = projectName,
                        FileName = fileName,
                        FilePath = filePath,
                        // The header block has no title row the reader fills, so the file name stands in;
                        // the file-type detection below matches its keywords as it does on FileName.
                        Title = metadata.GetValueOrDefault("baslik") ?? Path.GetFileNameWithoutExtension(fileName),
                        RequestingAuthority = metadata.GetValueOrDefault("talep_eden_makam"),
                        QueriedNumber = cleanQueriedNo,
                        OtherNumbers = finalOtherNumbers,
                        QueryStartDate = metadata.GetValueOrDefault("sorgu_baslangic_tarihi"),
                        QueryEndDate = metadata.GetValueOrDefault("sorgu_bitis_tarihi"),
                        Findings = metadata.GetValueOrDefault("tespit"),
                        BaseFileType = !string.IsNullOrEmpty(finalImei) ? "Karşı Baz" : null
                    };

                    // Project bilgilerini log'la
                    Log.Information("📝 Project entity oluşturuldu (Proje: {ProjectName}):", projectName);
                    // Only logs the entity; OtherNumbers and BaseFileType are not printed in this
                    // block.
                    Log.Information("  • ProjectName (Grup): {Value}", projectEntity.ProjectName);
                    Log.Information("  • FileName: {FileName}", projectEntity.FileName);
                    Log.Information("  • Title (Başlık): {Value}", projectEntity.Title ?? "NULL");
                    Log.Information("  • RequestingAuthority: {Value}", projectEntity.RequestingAuthority ?? "NULL");
                    Log.Information("  • QueriedNumber: {Value}", projectEntity.QueriedNumber ?? "NULL");
                    Log.Information("  • QueryStartDate: {Value}", projectEntity.QueryStartDate ?? "NULL");
                    Log.Information("  • QueryEndDate: {Value}", projectEntity.QueryEndDate ?? "NULL");
                    // Findings is truncated for the log in the same way as the metadata values
                    // above, and "NULL" is printed when it is absent.
                    Log.Information("  • Findings: {Value}", projectEntity.Findings?.Length > 50 ? projectEntity.Findings.Substring(0, 50) + "..." : projectEntity.Findings ?? "NULL");

                    // Transaction başlat (rollback desteği için)
                    var transaction = await dbContext.Database.BeginTransactionAsync(cancellationToken);
                    // Everything from the Project insert to the commit sits in this try, so any
                    // exception, cancellation included, goes to the rollback handler.
                    try
                    {
                        // Project'i kaydet
                        await dbContext.Projects.AddAsync(projectEntity, cancellationToken);
                        // SaveChanges is needed here, not only at the end, because the database
                        // assigns projectEntity.Id at this point and every section insert and the
                        // fallback subscriber use that Id.
                        await dbContext.SaveChangesAsync(cancellationToken);
                        Log.Information("✅ Project entity veritabanına kaydedildi, ID: {ProjectId}", projectEntity.Id);

                    // Project ID'yi al - tüm subscriber'lara atanacak
                    var projectId = projectEntity.Id;

                    // The section scan works on the workbook already in memory, so only the
                    // analysis is reported here and the file is not read again.
                    progress?.Report(new ImportProgressReport { 
                        CurrentFile = fileName, 
                        Status = "Dosya yapısı analiz ediliyor..." 
                    });

                    // 📊 Bellekteki workbook'tan tablo bölümlerini tara (tekrar okumaya gerek yok)
                    var sections = _readerService.ScanWorkbookSections(workbook, cancellationToken);
                    
                    // A count of zero takes the branch below; otherwise sections are processed
                    // with subscriber tables ordered first.
                    Log.Information("{SectionCount} tablo bölümü bulundu", sections.Count);
                    
                    // With no recognizable sections the Project row alone is committed and the
                    // file counts as successful, carrying a warning. Queried-number, date and
                    // file-type updates are not run on this path.
                    if (sections.Count == 0)
                    {
                        var noSectionMsg = $"⚠️ {fileName}: Hiçbir tablo bölümü tespit edilemedi. Excel başlıklarını kontrol edin.";
                        Log.Warning(noSectionMsg);
                        result.WarningMessages.Add(noSectionMsg);
                        await transaction.CommitAsync(cancellationToken);
                        result.ProcessedFiles = 1;
                        result.SuccessfulFiles.Add(fileName);
                        return result;
                    }

                    // Her tablo bölümünü işle
                    foreach (var section in sections.OrderBy(s => s.TableType == "ABONE_BILGILERI" ? 0 : 1))
                    {
                        // Checked once per section, so a cancel during a large section is only
                        // seen at the next section or inside the bulk insert.
                        cancellationToken.ThrowIfCancellationRequested();

                        progress?.Report(new ImportProgressReport
                        {
                            CurrentFile = fileName,
                            CurrentTable = section.TableType,
                            Status = $"Tablo okunuyor: {section.TableType}"
                        });

                        try
                        {
                            // The section is passed together with the in-memory workbook, so the
                            // workbook overload is the one used here. The OrderBy above is stable,
                            // so non-subscriber sections keep their scan order after the
                            // ABONE_BILGILERI ones.
                            var recordCount = await ProcessTableSectionAsync(
                                dbContext, workbook, section, fileName, projectId, progress, cancellationToken);

                            // Several sections can share one TableType, so statistics are added to
                            // any existing entry instead of overwriting it.
                            result.TotalRecordsImported += recordCount;
                            if (result.TableStatistics.ContainsKey(section.TableType))
                                result.TableStatistics[section.TableType] += recordCount;
                            else
                                result.TableStatistics[section.TableType] = recordCount;

                            Log.Information("✅ Tablo işlendi: {TableType}, {RecordCount} kayıt", 
                                section.TableType, recordCount);
                        }
                        catch (Exception sEx)
                        {
                            // A failing section is only recorded as a warning; the loop continues
                            // and the transaction can still commit with the other sections' rows.
                            Log.Error(sEx, "❌ Tablo işleme hatası: {TableType}", section.TableType);
                            result.WarningMessages.Add($"⚠️ {section.TableType} tablosu işlenemedi: {sEx.Message}");
                        }
                    }

                    // 🛡️ YEDEK SİGORTA: Eğer Abone Bilgileri sekmesi olmadığı için hiçbir abone kaydı oluşturulamadıysa,
                    // Queried No kullanarak KAYITSIZ ABONE kaydı oluştur
                    bool hasSubscribers = await dbContext.Subscribers.AnyAsync(s => s.ProjectId == projectId, cancellationToken);
                    // The fallback runs only when the database has no subscriber row with this
                    // project Id after all sections ran, and when a queried number survived the
                    // IMEI recovery.
                    if (!hasSubscribers && !string.IsNullOrWhiteSpace(cleanQueriedNo))
                    {
                        // Trimming spaces and dashes removes the separator when a date is missing.
                        // Start "01.01.2020" with no end gives "01.01.2020 -", which trims to
                        // "01.01.2020"; with both dates missing, " - " becomes empty.
                        string dateRange = $"{projectEntity.QueryStartDate} - {projectEntity.QueryEndDate}".Trim(' ', '-');
                        var defaultSubscriber = new Subscriber
                        {
                            ProjectId = projectId,
                            FileName = fileName,
                            PhoneNumber = cleanQueriedNo,
                            Name = "KAYITSIZ ABONE",
                            Surname = string.Empty,
                            Status = "KAYIT BULUNAMADI",
                            QueryDateRange = dateRange,
                            SubscriptionStartDate = projectEntity.QueryStartDate,
                            SubscriptionEndDate = projectEntity.QueryEndDate
                        };
                        
                        // Uses the tracked-entity path with SaveChanges rather than a bulk insert,
                        // and counts as one imported record.
                        await dbContext.Subscribers.AddAsync(defaultSubscriber, cancellationToken);
                        await dbContext.SaveChangesAsync(cancellationToken);
                        result.TotalRecordsImported++;
                        Log.Information("✅ Abone bilgisi bulunamayan dosya için 'Sorgulanan No' ile abone oluşturuldu: {PhoneNumber} (Proje ID: {ProjectId})", cleanQueriedNo, projectId);
                    }

                    // 📋 GSM ANA NUMARASINI DOSYADAN OTOMATİK ÇEK
                    var extractedPhones = await dbContext.Subscribers
                        .Where(s => s.ProjectId == projectId && !string.IsNullOrEmpty(s.PhoneNumber))
                        .Select(s => s.PhoneNumber)
                        .Distinct()
                        .ToListAsync(cancellationToken);
                        
                    // Reads the distinct non-empty phone numbers of all subscriber rows stored for
                    // this project, including a fallback row if one was just added.
                    if (extractedPhones.Count > 0)
                    {
                        // A single extracted number replaces QueriedNumber only when it was empty.
                        // Two or more numbers always replace it, for example "A" and "B" become
                        // "A, B". The change is saved by the SaveChanges after type detection.
                        if (string.IsNullOrEmpty(projectEntity.QueriedNumber) || extractedPhones.Count > 1)
                        {
                            projectEntity.QueriedNumber = string.Join(", ", extractedPhones);
                            Log.Information("📋 Proje sorgulanan numaraları dosyadaki abonelerden güncellendi: {Numbers}", projectEntity.QueriedNumber);
                        }
                    }

                    // Runs after the queried-number update and before file-type detection, on the
                    // same context and inside the same transaction.
                    await UnifyProjectAndSubscriberDateRangesAsync(dbContext, projectEntity, cancellationToken);

                    // Dosya tipini tespit et ve güncelle
                    progress?.Report(new ImportProgressReport { 
                        CurrentFile = fileName, 
                        Status = "Dosya tipi tespit ediliyor..." 
                    });
                    // The Title passed here falls back to the file name when no title metadata
                    // exists, so detection can still match keywords in the name.
                    string baseFileType = await DetermineBaseFileTypeFromDatabaseAsync(
                        dbContext, projectId, projectEntity.Title, cancellationToken);
                    // Overwrites the provisional "Karşı Baz" value set when the Project was built,
                    // so the final type always comes from this detection.
                    projectEntity.BaseFileType = baseFileType;
                    // This single save persists both BaseFileType and any QueriedNumber change
                    // made above, because projectEntity is still tracked by this context.
                    await dbContext.SaveChangesAsync(cancellationToken);
                    Log.Information("✅ Dosya tipi belirlendi ve güncellendi: {BaseFileType}", baseFileType);

                        // Transaction commit et
                        await transaction.CommitAsync(cancellationToken);

                        // 🔄 Zenginleştirme parametresi açıksa kayıtsız aboneleri zenginleştir
                        if (enrichAfterImport)
                        {
                            // Runs after the commit with the same context, so its work is not part
                            // of the file's transaction; ImportFilesAsync turns this off and
                            // enriches once at the end.
                            await EnrichUnregisteredSubscribersAsync(dbContext, projectName, cancellationToken);
                        }

                        // Reached only after the commit, so a file counts as processed and
                        // successful only when its rows are durable.
                        result.ProcessedFiles = 1;
                        result.SuccessfulFiles.Add(fileName);
                    }
                    catch (Exception ex)
                    {
                        // Önemli Nokta: Hata/İptal durumunda transaction rollback yapılır - YARIM KALMIŞ KAYITLARIN KALICILIĞI ENGELLENİR!
                        try
                        {
                            // Rollback is attempted before logging so that the Project row and any
                            // rows written under it are undone. A rollback that itself fails is
                            // only logged, and the original exception still propagates.
                            await transaction.RollbackAsync(cancellationToken);
                            Log.Warning("⚠️ Dosya aktarımında hata/iptal oluştuğu için tüm kayıtlar geri alındı (Rollback). Proje temiz bırakıldı: {FileName}", fileName);
                        }
                        catch (Exception rbEx)
                        {
                            // The original exception, not this one, is the one recorded and
                            // rethrown below.
                            Log.Error(rbEx, "Rollback sırasında hata oluştu: {FileName}", fileName);
                        }

                        // This FailedFiles entry is what the outer catch checks for, so the same
                        // file is not recorded twice.
                        Log.Error(ex, "Dosya import hatası: {FileName}", fileName);
                        result.FailedFiles.Add((fileName, ex.Message));
                        // Rethrows to the outer catch, which leaves the list unchanged and
                        // rethrows again to the caller.
                        throw; // Üst katmana fırlat
                    }
                    finally
                    {
                        // Disposed on every path through the transaction block: success, the early
                        // no-section return and failure.
                        await transaction.DisposeAsync();
                    }
                }
                finally
                {
                    // Runs after the transaction's own finally, so the transaction is always
                    // disposed before its context.
                    await dbContext.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                // Henüz eklenmemişse hata listesine ekle, sonra fırlat
                if (!result.FailedFiles.Any(f => f.Item1 == fileName))
                {
                    // Entries added here come from failures before the transaction started, such
                    // as the duplicate check, the workbook read or an empty workbook.
                    Log.Error(ex, "Dosya import hatası: {FileName}", fileName);
                    result.FailedFiles.Add((fileName, ex.Message));
                }
                
                // The caller never receives this result object on failure; ImportFilesAsync builds
                // its own failure entry from the exception.
                throw;
            }

            // Reached only when the transaction block completed without an exception; the skip and
            // no-section paths return earlier.
            return result;
        }

        public async Task<int> DeleteProjectFileRecordsAsync(
            string projectName, 
            string fileName, 
            CancellationToken cancellationToken = default)
        {
            // Uses its own context, independent of any import in progress, and disposes it in the
            // outer finally.
            var dbContext = await _contextFactory.CreateDbContextAsync(cancellationToken);
            try
            {
                // Matches on project name and bare file name only, unlike the import duplicate
                // check, which also compares the stored path.
                var projects = await dbContext.Projects
                    .Where(p => p.ProjectName == projectName && p.FileName == fileName)
                    .ToListAsync(cancellationToken);

                // Returns 0 without opening a transaction when nothing matches.
                if (projects.Count == 0) return 0;

                // The Ids come from an integer key, so the joined list is digits and commas only,
                // for example 4,9,12.
                var projectIds = projects.Select(p => p.Id).ToList();
                string idListStr = string.Join(",", projectIds);
                // The return value counts Project rows only, not the child rows removed with them.
                int deletedCount = projects.Count;

                // 🚀 BULK DELETE (Büyük Dosyalar İçin Hızlı SQL Silme İşlemi)
                // Entity Tracker'a yüklenmez, RAM şişmez. Atomic transaction kullanır
                var transaction = await dbContext.Database.BeginTransactionAsync(cancellationToken);
                try
                {
                    // The child tables, keyed by dosya_id or case_id, are cleared first, and the
                    // table keyed by id is cleared last, all in one batch inside the transaction.
                    string sql = $@"
                DELETE FROM abone_bilgileri WHERE dosya_id IN ({idListStr});
                DELETE FROM gsm_gorusme WHERE case_id IN ({idListStr});
                DELETE FROM mesaj_bilgileri WHERE case_id IN ({idListStr});
                DELETE FROM internet_gprs WHERE case_id IN ({idListStr});
                DELETE FROM internet_wap WHERE case_id IN ({idListStr});
                DELETE FROM sabit_telefon_gorusme WHERE case_id IN ({idListStr});
                DELETE FROM uluslararasi_gorusme WHERE case_id IN ({idListStr});
                DELETE FROM sth_gorusme WHERE case_id IN ({idListStr});
                DELETE FROM dosya_bilgileri WHERE id IN ({idListStr});
            ";
                    // Raw SQL runs outside the change tracker, so no entities are loaded or
                    // tracked for the deleted rows.
                    await dbContext.Database.ExecuteSqlRawAsync(sql, cancellationToken);

                    // The commit makes all nine deletes take effect together; any failure before
                    // it undoes every one of them.
                    await transaction.CommitAsync(cancellationToken);
                    Log.Information("🗑️ '{FileName}' dosyasına ait {Count} proje kaydı ve ilişkili tüm veriler yüksek hızda silindi.", fileName, deletedCount);
                }
                catch (Exception ex)
                {
                    // Rolls back every delete in the batch and rethrows, so the caller sees the
                    // failure and nothing is returned.
                    await transaction.RollbackAsync(cancellationToken);
                    Log.Error(ex, "Dosya kayıtları silinirken hata oluştu: {FileName}", fileName);
                    throw;
                }
                finally
                {
                    await transaction.DisposeAsync();
                }

                // Reached only after a successful commit.
                return deletedCount;
            }
            finally
            {
                // Disposed whether the delete succeeded, failed or returned early because nothing
                // matched.
                await dbContext.DisposeAsync();
            }
        }

        /// <summary>
        /// Bellekteki Excel'den tablo bölümünü okuyup tablo tipine göre veritabanına aktarır
        /// </summary>
        public async Task<int> ProcessTableSectionAsync(
            HtsDbContext dbContext,
            ExcelWorkbookData workbook,
            ExcelTableSection section,
            string fileName,
            int projectId,
            IProgress<ImportProgressReport>? progress,
            CancellationToken cancellationToken)
        {
            // Bölüm bazlı okuma
            var rows = _readerService.ReadTableSection(workbook, section, cancellationToken);
            
            // Veri boş gelirse bypass et
            if (rows.Count == 0)
            {
                // Empty sections are skipped with a warning and count 0 imported records. A
                // TableType that none of the switch cases below names also yields 0 without any
                // warning.
                Log.Warning("Tablo boş: {TableType}", section.TableType);
                return 0;
            }

            // İlerleme raporunda satır sayısını göster
            progress?.Report(new ImportProgressReport
            {
                CurrentFile = fileName,
                CurrentTable = $"{section.TableType} ({rows.Count:N0} satır)",
                Status = $"Veritabanına yazılıyor: {section.TableType} ({rows.Count:N0} satır)..."
            });

            // Tablo tipine göre entity'lere dönüştür ve bulk insert yap
            return section.TableType switch
            {
                "ABONE_BILGILERI" => await BulkInsertSubscribersAsync(dbContext, rows, fileName, projectId, cancellationToken),
                "GSM_GORUSME" => await BulkInsertCdrRecordsAsync(dbContext, rows, fileName, projectId, cancellationToken),
                "MESAJ" => await BulkInsertMessagesAsync(dbContext, rows, fileName, projectId, cancellationToken),
                "INTERNET_GPRS" => await BulkInsertInternetGprsAsync(dbContext, rows, fileName, projectId, cancellationToken),
                "INTERNET_WAP" => await BulkInsertInternetWapAsync(dbContext, rows, fileName, projectId, cancellationToken),
                "SABIT_TELEFON" => await BulkInsertLandlineCallsAsync(dbContext, rows, fileName, projectId, cancellationToken),
                "ULUSLARARASI" => await BulkInsertInternationalCallsAsync(dbContext, rows, fileName, projectId, cancellationToken),
                "STH" => await BulkInsertSthCallsAsync(dbContext, rows, fileName, projectId, cancellationToken),
                _ => 0
            };
        }

        /// <summary>
        /// Same dispatch as the workbook overload, but the section's rows are read from the file on
        /// disk through ReadTableSectionAsync, and no progress is reported before the insert.
        /// </summary>
        public async Task<int> ProcessTableSectionAsync(
            HtsDbContext dbContext,
            string filePath,
            ExcelTableSection section,
            string fileName,
            int projectId,
            IProgress<ImportProgressReport>? progress,
            CancellationToken cancellationToken)
        {
            // Bölüm bazlı okuma
            var rows = await _readerService.ReadTableSectionAsync(filePath, section, cancellationToken);
            
            // Veri boş gelirse bypass et
            if (rows.Count == 0)
            {
                // As in the other overload, an empty section and an unrecognized TableType both
                // return 0.
                Log.Warning("Tablo boş: {TableType}", section.TableType);
                return 0;
            }

            // Tablo tipine göre entity'lere dönüştür ve bulk insert yap
            return section.TableType switch
            {
                "ABONE_BILGILERI" => await BulkInsertSubscribersAsync(dbContext, rows, fileName, projectId, cancellationToken),
                "GSM_GORUSME" => await BulkInsertCdrRecordsAsync(dbContext, rows, fileName, projectId, cancellationToken),
                "MESAJ" => await BulkInsertMessagesAsync(dbContext, rows, fileName, projectId, cancellationToken),
                "INTERNET_GPRS" => await BulkInsertInternetGprsAsync(dbContext, rows, fileName, projectId, cancellationToken),
                "INTERNET_WAP" => await BulkInsertInternetWapAsync(dbContext, rows, fileName, projectId, cancellationToken),
                "SABIT_TELEFON" => await BulkInsertLandlineCallsAsync(dbContext, rows, fileName, projectId, cancellationToken),
                "ULUSLARARASI" => await BulkInsertInternationalCallsAsync(dbContext, rows, fileName, projectId, cancellationToken),
                "STH" => await BulkInsertSthCallsAsync(dbContext, rows, fileName, projectId, cancellationToken),
                _ => 0
            };
        }

        /// <summary>
        /// Toplu abone ekleme - EFCore.BulkExtensions
        /// Aynı dosyadaki tekrarlanan abone satırları kayıt öncesi filtrelenir
        /// </summary>
        private async Task<int> BulkInsertSubscribersAsync(
            HtsDbContext dbContext,
            List<Dictionary<string, object?>> rows,
            string fileName,
            int projectId,
            CancellationToken ct)
        {
            // Null results from the mapper are dropped by OfType. Rows are then grouped on the
            // normalized phone, identity number, name, surname and subscription start, and the
            // first row of each group in input order is kept. Two rows whose numbers normalize to
            // the same value and whose other key fields match are stored once.
            var entities = rows
                .Select(r => ExcelEntityMapper.MapToSubscriber(r, fileName, projectId))
                .OfType<Subscriber>()
                .GroupBy(e => (NormalizePhoneNumber(e.PhoneNumber) ?? e.PhoneNumber ?? "") + "|" + e.IdentityNo + "|" + e.Name + "|" + e.Surname + "|" + e.SubscriptionStartDate)
                .Select(g => g.First())
                .ToList();

            // An empty list skips the database call entirely and returns 0.
            if (entities.Count > 0)
            {
                // SetOutputIdentity false means generated keys are not read back into the
                // entities, and IncludeGraph false inserts only these rows, not related objects.
                var bulkConfig = new BulkConfig
                {
                    SetOutputIdentity = false,
                    IncludeGraph = false
                };

                // The rows go to the database through BulkExtensions rather than SaveChanges, so
                // they do not pass through the change tracker; they are passed together with the
                // cancellation token.
                await dbContext.BulkInsertAsync(entities, bulkConfig, cancellationToken: ct);
            }

            // The count is taken after duplicates are removed, so it can be lower than the number
            // of input rows.
            return entities.Count;
        }

        /// <summary>
        /// Toplu CDR ekleme
        /// </summary>
        public async Task<int> BulkInsertCdrRecordsAsync(
            HtsDbContext dbContext,
            List<Dictionary<string, object?>> rows,
            string fileName,
            int projectId,
            CancellationToken ct)
        {
            // Call rows are treated as duplicates when the subscriber number, type, date and time,
            // contact name and raw base-station text all match, and only the first of each group
            // is kept.
            var entities = rows
                .Select(r => ExcelEntityMapper.MapToCdrRecord(r, fileName, projectId))
                .OfType<CdrRecord>()
                .GroupBy(e => (e.PhoneNumber ?? "") + "|" + e.Type + "|" + e.CallDate + "|" + e.OtherFullName + "|" + (e.BaseNumber ?? ""))
                .Select(g => g.First())
                .ToList();

            // Unlike the subscriber key, the phone number in this key is not normalized, so
            // differently formatted copies of the same number stay in separate groups.
            if (entities.Count > 0)
            {
                // Uses the same options as the subscriber insert: no identity read-back and no
                // related objects.
                var bulkConfig = new BulkConfig
                {
                    SetOutputIdentity = false,
                    IncludeGraph = false
                };

                // A failure here propagates to the section loop, which records it as a warning for
                // this table.
                await dbContext.BulkInsertAsync(entities, bulkConfig, cancellationToken: ct);
            }

            // Returns the number of rows after duplicate removal, which the caller adds to
            // TableStatistics.
            return entities.Count;
        }

        /// <summary>
        /// Toplu SMS ekleme
        /// </summary>
        internal async Task<int> BulkInsertMessagesAsync(
            HtsDbContext dbContext,
            List<Dictionary<string, object?>> rows,
            string fileName,
            int projectId,
            CancellationToken ct)
        {
            // Message rows are duplicates when type, number, other party and date and time match.
            var entities = rows
                .Select(r => ExcelEntityMapper.MapToMessageRecord(r, fileName, projectId))
                .OfType<MessageRecord>()
                .GroupBy(e => (e.Type ?? "") + "|" + (e.PhoneNumber ?? "") + "|" + (e.OtherNumber ?? "") + "|" + e.MessageDate)
                .Select(g => g.First())
                .ToList();

            // Nothing is written when every row mapped to null or the section produced no rows.
            if (entities.Count > 0)
            {
                // Uses the same options as the other bulk inserts: keys are not read back and
                // related objects are not inserted.
                var bulkConfig = new BulkConfig
                {
                    SetOutputIdentity = false,
                    IncludeGraph = false
                };

                // Written through BulkExtensions on the caller's context, like the other table
                // types.
                await dbContext.BulkInsertAsync(entities, bulkConfig, cancellationToken: ct);
            }

            // Returns the number of messages kept after duplicate removal, not the number of input
            // rows.
            return entities.Count;
        }
    }
}
