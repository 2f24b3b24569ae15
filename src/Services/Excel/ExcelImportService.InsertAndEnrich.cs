/*
 * Parsed spreadsheet rows for five detailed record types are written to their tables, and each
 * project's subscriber records are then cleaned, enriched and given date ranges. Every bulk-insert
 * method runs the same steps: it resolves the project to save under (creating one if the id is
 * gone), maps the rows, builds signatures of rows already stored under same-named sibling projects
 * of that type, drops matching rows, and inserts the rest in batches. CleanAndEnrichProjectAsync
 * runs a fixed sequence of save points. Each step reads what the previous one saved to the
 * subscriber table or the shared global registry. UnifyProjectAndSubscriberDateRangesAsync
 * recomputes subscriber date ranges and may mark the project owner as a victim.
 * DetermineBaseFileTypeFromDatabaseAsync maps a file title to a type code and consults sibling
 * projects for the GSM/BTS/HRS/APP family.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ExcelDataReader;
using GartaTro.UI.Models;
using Microsoft.EntityFrameworkCore;
using Serilog;
using EFCore.BulkExtensions;

namespace GartaTro.UI.Services.Excel;

public partial class ExcelImportService
{
    /// <summary>
    /// Returns the number of rows inserted after duplicates are dropped, or 0 when none remain. The
    /// parameter projectId is overwritten with the resolved project's id, so the mapped entities
    /// and the change notifications both use the project that actually exists. The four methods
    /// below follow the same steps and differ only in mapper, type names and signature fields.
    /// </summary>
    private async Task<int> BulkInsertInternetGprsAsync(
        HtsDbContext dbContext,
        List<Dictionary<string, object?>> rows,
        string fileName,
        int projectId,
        CancellationToken ct)
    {
        // Resolution must come before mapping because the mapper stamps each entity with
        // projectId. If the id no longer exists, a new project is created and saved here, and that
        // new id is used from then on.
        var currentProject = await ResolveSaveFolderProjectAsync(
            dbContext, projectId, ParseExcel.GetProjectNameForNewProject(),
            ParseExcel.GetTargetPhoneForNewProject(), ct);
        projectId = currentProject.Id;

        // All rows are mapped before filtering, each carrying the file name and the resolved
        // project id.
        var entities = rows.Select(r => ExcelEntityMapper.MapToInternetGprsRecord(r, fileName, projectId)).ToList();

        // Both the underscore and the slash spelling of the type are matched. The sibling query
        // excludes the current project's own id, so rows already stored under the current project
        // are not part of the comparison.
        var detailedSiblingIds = await GetSiblingProjectIdsByDetailedFileTypesAsync(
            dbContext, currentProject, new[] { "INTERNET_GPRS", "INTERNET/GPRS" });

        // A signature is the normalized phone number (falling back to the raw value, then to an
        // empty string), access date, duration, base number and source IP, joined with "|". For
        // example, number N, duration 120, base B and address A give "N|<date>|120|B|A", with each
        // value in its default string form.
        var existingSignatures = await GetExistingSignaturesAsync(
            dbContext, "INTERNET_GPRS", detailedSiblingIds,
            e => (ExcelImportService.NormalizePhoneNumber(e.PhoneNumber) ?? e.PhoneNumber ?? "") + "|" + e.AccessDate + "|" + e.Duration + "|" + e.BaseNo + "|" + e.SourceIP,
            ct);

        // The key built here must be character-for-character the same as the selector above, or
        // stored duplicates pass through. Only stored rows are in the set, so identical rows
        // within the same upload are all kept.
        entities = entities
            .Where(e => !existingSignatures.Contains(
                (ExcelImportService.NormalizePhoneNumber(e.PhoneNumber) ?? e.PhoneNumber ?? "") + "|" + e.AccessDate + "|" + e.Duration + "|" + e.BaseNo + "|" + e.SourceIP))
            .ToList();

        // With nothing left to insert, no transaction is opened and no notification is sent.
        if (entities.Count == 0)
            return 0;

        const int batchSize = 1000;
        int inserted = 0;
        // Each batch of up to 1000 rows gets its own transaction when none is open. For 2500 rows that means three
        // commits (1000, 1000, 500) and three notifications. If a later batch fails, the earlier
        // batches stay committed and the exception propagates, so the caller never sees a partial
        // count.
        for (int i = 0; i < entities.Count; i += batchSize)
        {
            // Skip and Take cut the list into slices. At i = 2000 of 2500 entities, Take returns
            // the last 500.
            var chunk = entities.Skip(i).Take(batchSize).ToList();
            // Inside the file import a transaction is already open; the chunk then joins it.
            using var transaction = dbContext.Database.CurrentTransaction == null ? await dbContext.Database.BeginTransactionAsync(ct) : null;
            try
            {
                // The bulk-extension call writes the chunk directly rather than through
                // SaveChanges, so the entities are not tracked by the context afterwards.
                await dbContext.BulkInsertAsync(chunk, cancellationToken: ct);
                // When the chunk joined an outer transaction, nothing is committed here. The rows
                // counted below stay pending until the outer owner commits or rolls back.
                await (transaction?.CommitAsync(ct) ?? Task.CompletedTask);
                inserted += chunk.Count;
                // One notification is sent per committed chunk, using the resolved project id.
                DatabaseChangeNotifier.NotifyProjectTableData(projectId);
            }
            catch
            {
                // Only a transaction opened by this chunk is rolled back. A joined outer
                // transaction is left for its owner to handle before the exception is rethrown.
                await (transaction?.RollbackAsync(ct) ?? Task.CompletedTask);
                throw;
            }
        }
        return inserted;
    }

    /// <summary>
    /// Same steps as the GPRS insert, applied to WAP rows. The signature has the same five fields:
    /// phone, access date, duration, base number and source IP.
    /// </summary>
    private async Task<int> BulkInsertInternetWapAsync(
        HtsDbContext dbContext,
        List<Dictionary<string, object?>> rows,
        string fileName,
        int projectId,
        CancellationToken ct)
    {
        var currentProject = await ResolveSaveFolderProjectAsync(
            dbContext, projectId, ParseExcel.GetProjectNameForNewProject(),
            ParseExcel.GetTargetPhoneForNewProject(), ct);
        projectId = currentProject.Id;

        var entities = rows.Select(r => ExcelEntityMapper.MapToInternetWapRecord(r, fileName, projectId)).ToList();

        var detailedSiblingIds = await GetSiblingProjectIdsByDetailedFileTypesAsync(
            dbContext, currentProject, new[] { "INTERNET_WAP", "INTERNET/WAP" });

        var existingSignatures = await GetExistingSignaturesAsync(
            dbContext, "INTERNET_WAP", detailedSiblingIds,
            e => (ExcelImportService.NormalizePhoneNumber(e.PhoneNumber) ?? e.PhoneNumber ?? "") + "|" + e.AccessDate + "|" + e.Duration + "|" + e.BaseNo + "|" + e.SourceIP,
            ct);

        entities = entities
            .Where(e => !existingSignatures.Contains(
                (ExcelImportService.NormalizePhoneNumber(e.PhoneNumber) ?? e.PhoneNumber ?? "") + "|" + e.AccessDate + "|" + e.Duration + "|" + e.BaseNo + "|" + e.SourceIP))
            .ToList();

        if (entities.Count == 0)
            return 0;

        const int batchSize = 1000;
        int inserted = 0;
        for (int i = 0; i < entities.Count; i += batchSize)
        {
            var chunk = entities.Skip(i).Take(batchSize).ToList();
            // Inside the file import a transaction is already open; the chunk then joins it.
            using var transaction = dbContext.Database.CurrentTransaction == null ? await dbContext.Database.BeginTransactionAsync(ct) : null;
            try
            {
                await dbContext.BulkInsertAsync(chunk, cancellationToken: ct);
                await (transaction?.CommitAsync(ct) ?? Task.CompletedTask);
                inserted += chunk.Count;
                DatabaseChangeNotifier.NotifyProjectTableData(projectId);
            }
            catch
            {
                await (transaction?.RollbackAsync(ct) ?? Task.CompletedTask);
                throw;
            }
        }
        return inserted;
    }

    /// <summary>
    /// Same steps for landline calls. The signature here is the normalized own number, the
    /// normalized other number, call date, duration and type, so the same call stored with a
    /// differently formatted number still matches.
    /// </summary>
    private async Task<int> BulkInsertLandlineCallsAsync(
        HtsDbContext dbContext,
        List<Dictionary<string, object?>> rows,
        string fileName,
        int projectId,
        CancellationToken ct)
    {
        var currentProject = await ResolveSaveFolderProjectAsync(
            dbContext, projectId, ParseExcel.GetProjectNameForNewProject(),
            ParseExcel.GetTargetPhoneForNewProject(), ct);
        projectId = currentProject.Id;

        var entities = rows.Select(r => ExcelEntityMapper.MapToLandlineCallRecord(r, fileName, projectId)).ToList();

        var detailedSiblingIds = await GetSiblingProjectIdsByDetailedFileTypesAsync(
            dbContext, currentProject, new[] { "LANDLINE_CALL", "LANDLINE/CALL" });

        var existingSignatures = await GetExistingSignaturesAsync(
            dbContext, "LANDLINE_CALL", detailedSiblingIds,
            e => (ExcelImportService.NormalizePhoneNumber(e.PhoneNumber) ?? e.PhoneNumber ?? "") + "|" + (ExcelImportService.NormalizePhoneNumber(e.OtherNumber) ?? e.OtherNumber ?? "") + "|" + e.CallDate + "|" + e.Duration + "|" + e.Type,
            ct);

        entities = entities
            .Where(e => !existingSignatures.Contains(
                (ExcelImportService.NormalizePhoneNumber(e.PhoneNumber) ?? e.PhoneNumber ?? "") + "|" + (ExcelImportService.NormalizePhoneNumber(e.OtherNumber) ?? e.OtherNumber ?? "") + "|" + e.CallDate + "|" + e.Duration + "|" + e.Type))
            .ToList();

        if (entities.Count == 0)
            return 0;

        const int batchSize = 1000;
        int inserted = 0;
        for (int i = 0; i < entities.Count; i += batchSize)
        {
            var chunk = entities.Skip(i).Take(batchSize).ToList();
            // Inside the file import a transaction is already open; the chunk then joins it.
            using var transaction = dbContext.Database.CurrentTransaction == null ? await dbContext.Database.BeginTransactionAsync(ct) : null;
            try
            {
                await dbContext.BulkInsertAsync(chunk, cancellationToken: ct);
                await (transaction?.CommitAsync(ct) ?? Task.CompletedTask);
                inserted += chunk.Count;
                DatabaseChangeNotifier.NotifyProjectTableData(projectId);
            }
            catch
            {
                await (transaction?.RollbackAsync(ct) ?? Task.CompletedTask);
                throw;
            }
        }
        return inserted;
    }

    /// <summary>
    /// Same steps and same five-field call signature as the landline insert, applied to
    /// international call rows and their table.
    /// </summary>
    private async Task<int> BulkInsertInternationalCallsAsync(
        HtsDbContext dbContext,
        List<Dictionary<string, object?>> rows,
        string fileName,
        int projectId,
        CancellationToken ct)
    {
        var currentProject = await ResolveSaveFolderProjectAsync(
            dbContext, projectId, ParseExcel.GetProjectNameForNewProject(),
            ParseExcel.GetTargetPhoneForNewProject(), ct);
        projectId = currentProject.Id;

        var entities = rows.Select(r => ExcelEntityMapper.MapToInternationalCallRecord(r, fileName, projectId)).ToList();

        var detailedSiblingIds = await GetSiblingProjectIdsByDetailedFileTypesAsync(
            dbContext, currentProject, new[] { "INTERNATIONAL_CALL", "INTERNATIONAL/CALL" });

        var existingSignatures = await GetExistingSignaturesAsync(
            dbContext, "INTERNATIONAL_CALL", detailedSiblingIds,
            e => (ExcelImportService.NormalizePhoneNumber(e.PhoneNumber) ?? e.PhoneNumber ?? "") + "|" + (ExcelImportService.NormalizePhoneNumber(e.OtherNumber) ?? e.OtherNumber ?? "") + "|" + e.CallDate + "|" + e.Duration + "|" + e.Type,
            ct);

        entities = entities
            .Where(e => !existingSignatures.Contains(
                (ExcelImportService.NormalizePhoneNumber(e.PhoneNumber) ?? e.PhoneNumber ?? "") + "|" + (ExcelImportService.NormalizePhoneNumber(e.OtherNumber) ?? e.OtherNumber ?? "") + "|" + e.CallDate + "|" + e.Duration + "|" + e.Type))
            .ToList();

        if (entities.Count == 0)
            return 0;

        const int batchSize = 1000;
        int inserted = 0;
        for (int i = 0; i < entities.Count; i += batchSize)
        {
            var chunk = entities.Skip(i).Take(batchSize).ToList();
            // Inside the file import a transaction is already open; the chunk then joins it.
            using var transaction = dbContext.Database.CurrentTransaction == null ? await dbContext.Database.BeginTransactionAsync(ct) : null;
            try
            {
                await dbContext.BulkInsertAsync(chunk, cancellationToken: ct);
                await (transaction?.CommitAsync(ct) ?? Task.CompletedTask);
                inserted += chunk.Count;
                DatabaseChangeNotifier.NotifyProjectTableData(projectId);
            }
            catch
            {
                await (transaction?.RollbackAsync(ct) ?? Task.CompletedTask);
                throw;
            }
        }
        return inserted;
    }

    /// <summary>
    /// Same steps and same call signature as the landline insert, applied to STH call rows.
    /// </summary>
    private async Task<int> BulkInsertSthCallsAsync(
        HtsDbContext dbContext,
        List<Dictionary<string, object?>> rows,
        string fileName,
        int projectId,
        CancellationToken ct)
    {
        var currentProject = await ResolveSaveFolderProjectAsync(
            dbContext, projectId, ParseExcel.GetProjectNameForNewProject(),
            ParseExcel.GetTargetPhoneForNewProject(), ct);
        projectId = currentProject.Id;

        var entities = rows.Select(r => ExcelEntityMapper.MapToSthCallRecord(r, fileName, projectId)).ToList();

        var detailedSiblingIds = await GetSiblingProjectIdsByDetailedFileTypesAsync(
            dbContext, currentProject, new[] { "STH_CALL", "STH/CALL" });

        var existingSignatures = await GetExistingSignaturesAsync(
            dbContext, "STH_CALL", detailedSiblingIds,
            e => (ExcelImportService.NormalizePhoneNumber(e.PhoneNumber) ?? e.PhoneNumber ?? "") + "|" + (ExcelImportService.NormalizePhoneNumber(e.OtherNumber) ?? e.OtherNumber ?? "") + "|" + e.CallDate + "|" + e.Duration + "|" + e.Type,
            ct);

        entities = entities
            .Where(e => !existingSignatures.Contains(
                (ExcelImportService.NormalizePhoneNumber(e.PhoneNumber) ?? e.PhoneNumber ?? "") + "|" + (ExcelImportService.NormalizePhoneNumber(e.OtherNumber) ?? e.OtherNumber ?? "") + "|" + e.CallDate + "|" + e.Duration + "|" + e.Type))
            .ToList();

        if (entities.Count == 0)
            return 0;

        const int batchSize = 1000;
        int inserted = 0;
        for (int i = 0; i < entities.Count; i += batchSize)
        {
            var chunk = entities.Skip(i).Take(batchSize).ToList();
            // Inside the file import a transaction is already open; the chunk then joins it.
            using var transaction = dbContext.Database.CurrentTransaction == null ? await dbContext.Database.BeginTransactionAsync(ct) : null;
            try
            {
                await dbContext.BulkInsertAsync(chunk, cancellationToken: ct);
                await (transaction?.CommitAsync(ct) ?? Task.CompletedTask);
                inserted += chunk.Count;
                DatabaseChangeNotifier.NotifyProjectTableData(projectId);
            }
            catch
            {
                await (transaction?.RollbackAsync(ct) ?? Task.CompletedTask);
                throw;
            }
        }
        return inserted;
    }

    // ========================================================================
    // Bilinen numaraları Abone tablosuna geri yazma
    // ========================================================================

    /// <summary>
    /// Telefon numarasını normalize eder; boş veya normalize edilemeyen değerlerde null döner.
    /// </summary>
    private static string? NormalizePhoneNumber(string raw)
    {
        // Null, empty and whitespace-only input return null without calling the helper.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var normalized = GartaTro.UI.Helpers.PhoneNumberHelper.NormalizePhoneNumber(raw);
        // A blank helper result also becomes null, so callers can fall back with "??" to the raw
        // value.
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// Yer tutucu (boş/bilinmeyen) isim kontrolü.
    /// </summary>
    private static bool IsPlaceholderSubscriberName(string? name)
    {
        // Placeholder detection is delegated so this class uses the same placeholder rule as the
        // subscriber lookup.
        return GartaTro.UI.Services.ContactAnalysis.SubscriberLookupService.IsPlaceholderName(name);
    }

    /// <summary>
    /// The project the rows are saved under: the one with this id, or, when it no longer exists, a new
    /// project with the given name and target number.
    /// </summary>
    private static async Task<Project> ResolveSaveFolderProjectAsync(HtsDbContext dbContext, int projectId, string projectName, string targetPhone, CancellationToken ct)
    {
        // FindAsync returns an already tracked project with this key if there is one, and queries
        // the database only otherwise.
        var project = await dbContext.Projects.FindAsync(new object[] { projectId }, ct);
        if (project != null)
            return project;

        // The new project gets only a name and the normalized target number. A blank target gives
        // a null QueriedNumber.
        project = new Project { ProjectName = projectName, QueriedNumber = NormalizePhoneNumber(targetPhone) };
        dbContext.Projects.Add(project);
        // Saving immediately makes the database assign the Id, which the caller needs before
        // mapping rows.
        await dbContext.SaveChangesAsync(ct);
        return project;
    }

    /// <summary>
    /// Ids of the other projects with the same name whose file type is one of the given detailed types.
    /// </summary>
    private static Task<List<int>> GetSiblingProjectIdsByDetailedFileTypesAsync(HtsDbContext dbContext, Project currentProject, string[] fileTypes)
    {
        // Names are compared for exact equality here, unlike the case-insensitive comparison used
        // when unifying date ranges.
        return dbContext.Projects
            .Where(p => p.ProjectName == currentProject.ProjectName && p.Id != currentProject.Id && fileTypes.Contains(p.BaseFileType))
            .Select(p => p.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Signatures of the rows already stored for these projects in the table of the given record type;
    /// the callers' selectors read the same members on each record type, so they take the row as dynamic.
    /// </summary>
    private static async Task<HashSet<string>> GetExistingSignaturesAsync(HtsDbContext dbContext, string recordType, List<int> projectIds, Func<dynamic, string> signature, CancellationToken ct)
    {
        // With no sibling projects, no table is queried and an empty set is returned, so no row is
        // filtered out.
        if (projectIds.Count == 0)
            return new HashSet<string>();

        // All rows of the matching table for these projects are loaded without tracking. An
        // unrecognized record type yields an empty set.
        IEnumerable<object> rows = recordType switch
        {
            "INTERNET_GPRS" => await dbContext.InternetGprs.AsNoTracking().Where(r => r.ProjectId != null && projectIds.Contains(r.ProjectId.Value)).ToListAsync(ct),
            "INTERNET_WAP" => await dbContext.InternetWap.AsNoTracking().Where(r => r.ProjectId != null && projectIds.Contains(r.ProjectId.Value)).ToListAsync(ct),
            "LANDLINE_CALL" => await dbContext.LandlineCalls.AsNoTracking().Where(r => r.ProjectId != null && projectIds.Contains(r.ProjectId.Value)).ToListAsync(ct),
            "INTERNATIONAL_CALL" => await dbContext.InternationalCalls.AsNoTracking().Where(r => r.ProjectId != null && projectIds.Contains(r.ProjectId.Value)).ToListAsync(ct),
            "STH_CALL" => await dbContext.SthCalls.AsNoTracking().Where(r => r.ProjectId != null && projectIds.Contains(r.ProjectId.Value)).ToListAsync(ct),
            _ => new List<object>()
        };
        // Rows with equal signatures collapse into one set entry.
        return rows.Select(r => signature(r)).ToHashSet();
    }

    /// <summary>
    /// Normalized queried numbers of the project's GSM/HRS/BTS/APP/HGS files (a field may hold several,
    /// comma separated).
    /// </summary>
    private static async Task<HashSet<string>> GetGsmBaseNumbersAsync(HtsDbContext dbContext, string projectName, CancellationToken ct)
    {
        // Only projects of the same name with one of these base types and a non-null queried
        // number contribute numbers.
        var baseTypes = new[] { "GSM", "HRS", "BTS", "APP", "HGS" };
        var numbers = await dbContext.Projects
            .Where(p => p.ProjectName == projectName && p.QueriedNumber != null && baseTypes.Contains(p.BaseFileType))
            .Select(p => p.QueriedNumber!)
            .ToListAsync(ct);
        // Each field is split on commas and each part is normalized. For "A,,B", the empty middle
        // part normalizes to null and OfType<string> drops it, leaving the normalized forms of A
        // and B.
        return numbers
            .SelectMany(n => n.Split(','))
            .Select(n => NormalizePhoneNumber(n))
            .OfType<string>()
            .ToHashSet();
    }

    // ========================================================================
    // Enrichment Methods
    // ========================================================================

    public static async Task CleanAndEnrichProjectAsync(HtsDbContext dbContext, string projectName, CancellationToken cancellationToken = default)
    {
        // Metrics are refreshed with clearProcessed set before any cleanup. The method then runs
        // four stages in order, each ending in a save: clearing invalid numbers, seeding the
        // global registry, filling placeholder names from the registry, and logging what remains.
        // projectIds is a query that has not yet run; each later query embeds it, so it covers
        // every project carrying this name at that moment.
        await SubscriberQualityMetricsService.RefreshProjectMetricsAsync(dbContext, projectName, clearProcessed: true, cancellationToken);

        Log.Information("[IMPORT] Enrichment işlemi başlatılıyor: {ProjectName}", projectName);

        // Only this project's subscribers are cleaned and enriched; the registry is shared.
        var projectIds = dbContext.Projects.Where(p => p.ProjectName == projectName).Select(p => (int?)p.Id);

        // 1. Handle empty/placeholder phone numbers: convert them to null to respect the Unique Filtered Index.
        string[] markers = new[] 
        { 
            "BULUNMUYOR", "Yok", "YOK", "Bilinmiyor", "Bilinmeyen", 
            "Bilinmiyor (IMEI:Yok)", "Bilinmiyor (IMEI: Yok)", 
            "Bilinmiyor(IMEI:Yok)", "IMEI Bilinmiyor", 
            "Bilinmiyor (Tanımlı Değil)"
        };

        // Candidates are loaded and then tested in memory. A number is cleared when it has fewer
        // than 10 characters, starts with neither "0" nor "5", has no digit, or trimmed equals a
        // marker. "5321234567" is kept; "123" is cleared for length; "+905321234567" is cleared
        // because it starts with "+".
        var invalidPhoneSubscribers = (await dbContext.Subscribers
                .Where(s => projectIds.Contains(s.ProjectId) && s.PhoneNumber != null && s.PhoneNumber != "")
                .ToListAsync(cancellationToken))
            .Where(s =>
                s.PhoneNumber!.Length < 10 || 
                (!s.PhoneNumber.StartsWith("0") && !s.PhoneNumber.StartsWith("5")) ||
                !s.PhoneNumber.Any(char.IsDigit) ||
                markers.Contains(s.PhoneNumber.Trim()))
            .ToList();

        foreach (var invalid in invalidPhoneSubscribers)
        {
            invalid.PhoneNumber = null;
        }
        // The cleared numbers are saved before the raw statement below and before the reload that
        // follows.
        await dbContext.SaveChangesAsync(cancellationToken);

        // The query above skips empty strings, so they are nulled here. The raw statement has no
        // project filter and applies to every row of that table.
        await dbContext.Database.ExecuteSqlRawAsync("UPDATE abone_bilgileri SET numara = NULL WHERE numara = ''", cancellationToken);

        // 2. Zaten kişisi ve adı belli olan gerçek numaraları (UNREGISTERED olsa bile) bul ve GlobalRegistry'ye işle
        var dbPersons = await dbContext.Subscribers
            .Where(s => s.PhoneNumber != null && s.PhoneNumber != "" && s.ProjectId.HasValue)
            .ToListAsync(cancellationToken);

        // dbPersons covers subscribers of every project that has a project id, not only this
        // project name. Numbers that normalize to null are left out.
        var distinctDbNumbers = dbPersons
            .GroupBy(s => NormalizePhoneNumber(s.PhoneNumber))
            .Where(g => !string.IsNullOrEmpty(g.Key))
            .Select(g => g.Key!)
            .ToList();

        // Numbers already in the registry are fetched once and skipped below. Existing registry
        // entries are never updated by this stage.
        var existingGlobal = await dbContext.GlobalRegistries
            .Where(g => distinctDbNumbers.Contains(g.PhoneNumber))
            .Select(g => g.PhoneNumber)
            .ToListAsync(cancellationToken);

        foreach (var group in dbPersons.GroupBy(s => NormalizePhoneNumber(s.PhoneNumber)).Where(g => !string.IsNullOrEmpty(g.Key)))
        {
            string normNum = group.Key!;
            if (!existingGlobal.Contains(normNum))
            {
                // The best source puts a non-placeholder identity number first, then the longer
                // trimmed full name. A subscriber with a real identity and a 5-character name
                // beats one with a placeholder identity and a 12-character name.
                var bestPerson = group
                    .OrderByDescending(x => !IsPlaceholderSubscriberName(x.IdentityNo))
                    .ThenByDescending(x => (x.Name + " " + x.Surname).Trim().Length)
                    .First();

                dbContext.GlobalRegistries.Add(new GlobalRegistry
                {
                    PhoneNumber = normNum,
                    Name = bestPerson.Name,
                    Surname = bestPerson.Surname,
                    IdentityNo = bestPerson.IdentityNo
                });
            }
        }
        // This save puts the new registry rows in the database, where the pool stage below reads
        // them back.
        await dbContext.SaveChangesAsync(cancellationToken);

        // 2.5 Pool'da İsmi BULUNMUYOR / Bilinmiyor ama gerçek numarası olan kişiler.
        // GSM/HRS/BTS/APP/HGS dosyatipindeki (projenin queriedNumber Base'leri) gezilir.
        // Bilinmiyor/bos girdi varsa GlobalRegistry'den bakılır. Eşleşirse ona yazılır, yoksa girilmiş olanı
        // normalize edip kalıcı GlobalRegistry'ye de kaydedilir!
        var baseNumbersForPool = await GetGsmBaseNumbersAsync(dbContext, projectName, cancellationToken);

        // Only this project name's subscribers are enriched here. Numbers matching one of the
        // project's queried base numbers are excluded from the lookup and skipped in the loop.
        var poolPersons = await dbContext.Subscribers
            .Where(s => projectIds.Contains(s.ProjectId) && s.PhoneNumber != null && s.PhoneNumber != "")
            .ToListAsync(cancellationToken);

        var distinctPoolNums = poolPersons
            .Select(s => NormalizePhoneNumber(s.PhoneNumber))
            .Where(n => !string.IsNullOrEmpty(n) && !baseNumbersForPool.Contains(n!))
            .Distinct()
            .ToList();

        var dbRegistryForPool = await dbContext.GlobalRegistries
            .Where(g => distinctPoolNums.Contains(g.PhoneNumber))
            .ToListAsync(cancellationToken);

        // Registry rows are keyed by their stored number; if two share a number, the later one
        // wins.
        var poolRegistryDict = new Dictionary<string, GlobalRegistry>();
        foreach (var r in dbRegistryForPool)
        {
            poolRegistryDict[r.PhoneNumber] = r;
        }

        int poolUpdatedCount = 0;
        int poolRegistryAddedCount = 0;

        // Grouping by normalized number handles all formats of one number together. Null keys and
        // base numbers are skipped.
        foreach (var group in poolPersons.GroupBy(s => NormalizePhoneNumber(s.PhoneNumber)))
        {
            string? normNum = group.Key;
            if (string.IsNullOrEmpty(normNum) || baseNumbersForPool.Contains(normNum)) continue;

            GlobalRegistry? registry;
            // A number missing from the registry gets a new entry taken from the group's fullest
            // record: a real identity number first, then a real first name, then the longer full
            // name.
            if (!poolRegistryDict.TryGetValue(normNum!, out registry))
            {
                // GlobalRegistry'de henüz kayıtlı değil; en dolu versiyonu alıp yeni kayıt oluştur
                var provided = group
                    .OrderByDescending(x => !IsPlaceholderSubscriberName(x.IdentityNo))
                    .ThenByDescending(x => !IsPlaceholderSubscriberName(x.Name))
                    .ThenByDescending(x => (x.Name + " " + x.Surname).Trim().Length)
                    .FirstOrDefault();

                if (provided != null)
                {
                    registry = new GlobalRegistry
                    {
                        PhoneNumber = normNum!,
                        Name = provided.Name,
                        Surname = provided.Surname,
                        IdentityNo = provided.IdentityNo
                    };
                    dbContext.GlobalRegistries.Add(registry);
                    poolRegistryAddedCount++;
                }
            }

            if (registry != null)
            {
                // Only subscribers whose first name and surname are both placeholders take the
                // registry values.
                var toUpdate = group
                    .Where(s => IsPlaceholderSubscriberName(s.Name) && IsPlaceholderSubscriberName(s.Surname))
                    .ToList();

                int k = 0;
                foreach (var sx in toUpdate)
                {
                    sx.Name = registry.Name;
                    sx.Surname = registry.Surname;
                    // An identity number is copied only when the subscriber's own is blank or a
                    // placeholder, so a real one is kept.
                    if (string.IsNullOrWhiteSpace(sx.IdentityNo) || IsPlaceholderSubscriberName(sx.IdentityNo))
                    {
                        sx.IdentityNo = registry.IdentityNo;
                    }
                    k++;
                    poolUpdatedCount++;
                }

                if (k > 0)
                {
                    // This update runs in the database at once, outside change tracking. It
                    // matches rows whose stored number equals the normalized form exactly,
                    // excludes the first updated subscriber, and writes that subscriber's new
                    // name, surname and identity number to every other matched row of the project.
                    await dbContext.Subscribers
                        .Where(s => projectIds.Contains(s.ProjectId) && s.PhoneNumber == normNum && s.Id != toUpdate[0].Id)
                        .ExecuteUpdateAsync(s => s
                            .SetProperty(x => x.Name, toUpdate[0].Name)
                            .SetProperty(x => x.Surname, toUpdate[0].Surname)
                            .SetProperty(x => x.IdentityNo, toUpdate[0].IdentityNo),
                            cancellationToken);
                }
            }
        }

        // This save writes the new registry rows and the in-memory name changes made above.
        await dbContext.SaveChangesAsync(cancellationToken);

        if (poolUpdatedCount > 0)
        {
            Log.Information("[ENRICH] Pool Enrichment tamamlandı: {Count} kayıt zenginleştirildi, {New} yeni GlobalRegistry kaydı ✅", poolUpdatedCount, poolRegistryAddedCount);
        }

        // Subscribers are reloaded so the counts reflect every change saved so far.
        var projectSubscribers = await dbContext.Subscribers
            .Where(s => projectIds.Contains(s.ProjectId) && s.PhoneNumber != null && s.PhoneNumber != "")
            .ToListAsync(cancellationToken);

        // This counts every remaining project subscriber whose number contains a digit. The
        // warning branch below is taken whenever that count is above zero.
        var remainingUnregistered = projectSubscribers
            .Count(s => !string.IsNullOrWhiteSpace(s.PhoneNumber) && s.PhoneNumber!.Any(char.IsDigit));

        var globalRegistryCount = await dbContext.GlobalRegistries.CountAsync(cancellationToken);
        // "Still unknown" means a number with a digit whose first name and surname are both
        // placeholders.
        var unknownRemaining = projectSubscribers
            .Count(s => s.PhoneNumber != null && s.PhoneNumber.Any(char.IsDigit) && IsPlaceholderSubscriberName(s.Name) && IsPlaceholderSubscriberName(s.Surname));

        if (remainingUnregistered > 0)
        {
            Log.Warning("[IMPORT] Geliştirme tamamlandı: {ProjectName} - {Remaining} adet gerçek numaralı ama kaydı eşleşmeyen numara kaldı! (GlobalRegistry: {RegistryCount}, Hala Bilinmeyen: {Unknown})", 
                projectName, remainingUnregistered, globalRegistryCount, unknownRemaining);
        }
        else
        {
            Log.Information("[IMPORT] Geliştirme tamamlandı. ✅ Proje: {ProjectName}, no_isim: 0", projectName);
        }
    }

    /// <summary>
    /// Any exception, including a cancellation, is logged as a warning and swallowed, so the caller
    /// always sees success. Work saved before the failure stays saved.
    /// </summary>
    public static async Task UnifyProjectAndSubscriberDateRangesAsync(HtsDbContext dbContext, Project projectEntity, CancellationToken cancellationToken = default)
    {
        try
        {
            // A null project is a no-op.
            if (projectEntity == null)
                return;

            // 1. Günlük tablo tarihlerini baz alarak kordinasyon analizi gerçekleştir (mağdur aboneler temiz verilerle buluşsun)
            await GartaTro.UI.Services.ContactAnalysis.ContactAnalysisDeltaService.AnalyzeContactsAsync(dbContext, projectEntity.Id);
            // The coordinated-status enrichment runs after the contact analysis, and both run
            // before date ranges are computed.
            await SubscriberEnrichmentService.EnrichCoordinatedStatusAsync(dbContext, projectEntity.Id);

            // 2. Tüm abonelerin (Mağdur/Şüpheli) ilk ve son IVR temas tarihlerini veritabanı üzerinden hesapla (Ulaşılamayan, sadece tarih kullananlar dahil hepsi güncel kalır)
            var subscribers = (await dbContext.Subscribers
                    .Where(s => s.ProjectId == projectEntity.Id)
                    .Where(s => s.PhoneNumber != null && s.PhoneNumber != "")
                    .Where(s => s.Status != "REGISTERED")
                    .ToListAsync(cancellationToken))
                .Where(s => s.PhoneNumber!.Any(char.IsDigit))
                .ToList();

            // Date ranges are updated one subscriber at a time, covering this project's
            // non-REGISTERED subscribers whose number contains a digit.
            foreach (var sub in subscribers)
            {
                await SubscriberDateRangeService.UpdatePersonDateRangesFromDbAsync(dbContext, projectEntity.Id, sub, cancellationToken);
            }

                                        // 2.5. Eğer proje 'NEW' (Yeni) ise ve belirlemiş bir hedef numarası varsa, abone olmasa bile proje mağdur telefon numarası olarak ata!
            var hedefNo = projectEntity.QueriedNumber;
            if (!string.IsNullOrWhiteSpace(hedefNo))
            {
                // The target is compared in normalized form against the subscribers loaded above.
                // Because that list excludes REGISTERED rows, a target present only as REGISTERED
                // counts as absent.
                var normalizedTarget = ExcelImportService.NormalizePhoneNumber(hedefNo);
                
                // Eğer hedef numara DB tarafında abone olarak görülmediyse ("ClosedUnknown") veya ismi boşsa KESİNLİKLE Mağdur kabul et ve UI'da vurgula
                if (!subscribers.Any(s => ExcelImportService.NormalizePhoneNumber(s.PhoneNumber) == normalizedTarget) 
                    || IsPlaceholderSubscriberName(projectEntity.QueriedNumberName))
                {
                    // The owner kind is set to victim when the target is absent from that list or
                    // the target's name is a placeholder.
                    projectEntity.OwnerKind = GartaTro.UI.Services.ContactAnalysis.SubscriberLookupService.ProjectOwnerKindValue.Victim;
                    // Eğer adı boşsa veya belirsizse gösterim hatası düzeltmesi: isim yoksa numaranın kendisini atarız
                    if (IsPlaceholderSubscriberName(projectEntity.QueriedNumberName))
                    {
                        // A placeholder name is replaced by the raw target number so that
                        // something readable is shown.
                        projectEntity.QueriedNumberName = hedefNo;
                    }
                    // The save happens only inside this branch; when the project is unchanged,
                    // nothing is written.
                    await dbContext.SaveChangesAsync(cancellationToken);
                }
            }

            // Without both record dates, the sibling pass below is skipped.
            if (!projectEntity.FirstRecordDate.HasValue || !projectEntity.LastRecordDate.HasValue)
                return;

            // Names are compared case-insensitively. If any same-named project was created later,
            // this call stops here, so only the newest project of a name refreshes the group.
            var hasNewerProject = await dbContext.Projects
                .Where(p => p.ProjectName != null && p.ProjectName != "" && p.ProjectName.ToLower() == (projectEntity.ProjectName ?? "").ToLower())
                .Where(p => p.CreatedAt > projectEntity.CreatedAt)
                .AnyAsync(cancellationToken);

            if (hasNewerProject)
                return;

            var projectName = projectEntity.ProjectName ?? "";

            // The ids include this project itself, so its subscribers are processed a second time,
            // this time including REGISTERED ones.
            var idsToUpdate = await dbContext.Projects
                .Where(p => p.ProjectName != null && p.ProjectName != "" && p.ProjectName.ToLower() == projectName.ToLower())
                .Select(p => p.Id)
                .ToListAsync(cancellationToken);

            foreach (var id in idsToUpdate)
            {
                // Projedeki TÜM aboneleri anlık olarak DB'de güncel log tablolarından taratıp düzelt!
                var subsInScope = (await dbContext.Subscribers
                        .Where(s => s.ProjectId == id)
                        .Where(s => s.PhoneNumber != null && s.PhoneNumber != "")
                        .ToListAsync(cancellationToken))
                    .Where(s => s.PhoneNumber!.Any(char.IsDigit))
                    .ToList();

                // Every subscriber of each same-named project whose number contains a digit is
                // recomputed from that project's id.
                foreach (var sub in subsInScope)
                {
                    await SubscriberDateRangeService.UpdatePersonDateRangesFromDbAsync(dbContext, id, sub, cancellationToken);
                }
            }
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "[IMPORT] UnifyProjectAndSubscriberDateRangesAsync sırasında hata oluştu.");
        }
    }

    /// <summary>
    /// Enrichment is delegated entirely to the static method, which works by project name.
    /// </summary>
    private Task EnrichUnregisteredSubscribersAsync(HtsDbContext dbContext, string projectName, CancellationToken cancellationToken)
    {
        return CleanAndEnrichProjectAsync(dbContext, projectName, cancellationToken);
    }

    private async Task<string> DetermineBaseFileTypeFromDatabaseAsync(
        HtsDbContext dbContext,
        int projectId,
        string fileTitle,
        CancellationToken cancellationToken)
    {
        // The title is upper-cased once, and the checks below run in a fixed order where the first
        // match wins. For example, "X INTERNET/GPRS ABONE" returns SUBSCRIBER, because the ABONE
        // test comes before the GPRS test.
        var t = fileTitle.ToUpperInvariant();

        // Handle landline/call detailed types first to prevent substring mismatch with mobile CALL files
        if (t.Contains("LANDLINE") || t.Contains("ÇEVRİLEN ŞABLON") || t.Contains("FIXED_LINE") || t.Contains("CEVRILEN"))
            return "LANDLINE_CALL";

        // Öncelikle dosya başlığındaki tarih ve ayraç (| veya - gibi) değiştirilmiş olsa bile 
        // güvenilir dosya başlığındaki anahtar kelimelere göre tipi tespit ederiz!
        if (t.Contains("INVOICE_DETAIL") || t.Contains("P Fatura Detay") || t.Contains("P_FATURA_DETAY") || t.Contains("FATURA DETAY") || t.Contains("KONTÖR YÜKLEMELERİ") || t.Contains("KONTÖR"))
            return "INVOICE_DETAIL";

        // "ABONE" alone is enough, so any title containing it is classed as a subscriber file
        // ahead of every type below.
        if (t.Contains("SUBSCRIBER") || t.Contains("ABONE_BILGISI") || t.Contains("ABONE BILGISI") || t.Contains("ABONE") || t.Contains("USER_CONTRACT"))
            return "SUBSCRIBER";

        if (t.Contains("INTERNET/GPRS") || t.Contains("INTERNET_GPRS") || t.Contains("INTERNET GPRS"))
            return "INTERNET_GPRS";

        if (t.Contains("INTERNET/WAP") || t.Contains("INTERNET_WAP") || t.Contains("INTERNET WAP"))
            return "INTERNET_WAP";

        // This check is reached only when the first landline check failed, and adds further
        // spellings to match.
        if (t.Contains("LANDLINE/CALL") || t.Contains("LANDLINE_CALL") || t.Contains("LANDLINE") || t.Contains("FIXED_LINE") || t.Contains("SABIT") || t.Contains("ÇEVRİLEN"))
            return "LANDLINE_CALL";

        if (t.Contains("INTERNATIONAL/CALL") || t.Contains("INTERNATIONAL_CALL") || t.Contains("INTERNATIONAL CALL"))
            return "INTERNATIONAL_CALL";

        if (t.Contains("STH/CALL") || t.Contains("STH_CALL") || t.Contains("STH CALL"))
            return "STH_CALL";

        // IMEI_HISTORY must be tested before the generic IMEI check, which would otherwise claim
        // it.
        if (t.Contains("IMEI_HISTORY"))
            return "IMEI_HISTORY";

        // IMEI içeren başlıklar her zaman IMEI_TRACK olarak eşleştirilir.
        if (t.Contains("IMEI"))
            return "IMEI_TRACK";

        // GSM/BTS/HRS/APP Dosyaları:
        // Aynı proje grubunda ilk yüklenen dosya hedef edilsin, sonrakiler hedef edilmesin.
        bool isTargetable = 
            t.Contains("GSM") || 
            t.Contains("BTS") || 
            t.Contains("HRS") || 
            t.Contains("APP");

        // Only the GSM/BTS/HRS/APP family consults the database. Every other unmatched title falls
        // through to "UNKNOWN".
        if (isTargetable)
        {
            // Projedeki her zaman isim (new_project_name) ile aynı proje adı grubu altındaki dosyalar (file0, file1 vb.) karşılaştırılsın.
            var currentProject = await dbContext.Projects
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == projectId, cancellationToken);

            var projectGroupKey = currentProject?.ProjectGroupKey;
            // A missing or empty group key is rebuilt as lower-cased name, "|" and queried number.
            // A project "Case" with number "0555" gives "case|0555"; an unknown project gives "|".
            if (projectGroupKey == null || projectGroupKey == "")
            {
                var pName = currentProject?.ProjectName?.ToLower() ?? "";
                var ownPhone = currentProject?.QueriedNumber ?? "";
                projectGroupKey = $"{pName}|{ownPhone}".Trim().ToLowerInvariant();
            }

            // Aile dosyalarını bul, dosya başlığı Id sırasına göre (Id ile FileEntryId/lastFileId tam uyumludur) sırala
            var siblingTypedFiles = await dbContext.Projects
                .AsNoTracking()
                .Where(p => p.ProjectGroupKey == projectGroupKey)
                .Where(p =>
                    p.FileName.Contains("GSM") ||
                    p.FileName.Contains("BTS") ||
                    p.FileName.Contains("HRS") ||
                    p.FileName.Contains("APP") ||
                    p.FileName.Contains("IMEI_TRACK")
                )
                .OrderBy(p => p.Id)
                .Select(p => new { p.Id, p.FileName })
                .ToListAsync(cancellationToken);

            // With no sibling found, including when the current project itself doesn't match, the
            // title decides the type as for the first file of a group.
            if (siblingTypedFiles.Count == 0)
            {
                // Title tests run in the order BTS, HRS, APP, so a title with both BTS and HRS
                // returns "BTS", and a title with only GSM also returns "BTS".
                if (t.Contains("BTS")) return "BTS";
                if (t.Contains("HRS")) return "HRS";
                if (t.Contains("APP")) return "APP";
                return "BTS";
            }

            // İlk yüklenen hedef (Target) olsun
            var firstUploadedId = siblingTypedFiles.First().Id;

            // The sibling with the lowest Id is the first one uploaded. Only that project gets a
            // concrete type; every later sibling gets "UNKNOWN".
            if (projectId == firstUploadedId)
            {
                // İlk yüklenen dosya o an veritabanına ilk kez yükleniyor: Target/Hedef seçilsin!
                if (t.Contains("BTS")) return "BTS";
                if (t.Contains("HRS")) return "HRS";
                if (t.Contains("APP")) return "APP";
                return "BTS";
            }

            // Diğer dosyalar (sonraki yüklenenler): Hedef seçilmeyecek!
            Log.Information("[IMPORT] Aile içindeki ilk dosya GSM/BTS/HRS/APP/IMEI_TRACK olarak zaten HEDEF edilmiş olduğu için proje ID {ProjectId} HEDEF OLMADIĞI için UNKNOWN (Target değil) yapılacak.", projectId);
            // Later siblings are logged and returned as "UNKNOWN", the same value returned for
            // unrecognized titles.
            return "UNKNOWN";
        }

        // Eğer dosya tipi tanınmıyorsa UNKNOWN döndür ki UI tarafından dar kapsamlı sorgulanmasın ve no_mnk uyarısı çıkmasın!
        return "UNKNOWN";
    }
}
