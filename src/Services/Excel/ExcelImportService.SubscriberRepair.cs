/*
 * Repairs subscriber records for the projects with the given name, or for every project when no
 * name is given, and fills in missing subscriber identities. It loads the projects and deletes
 * those detected as IMEI inquiry files, along with their subscribers. For the other projects it
 * back-fills missing query dates and the queried number from workbook metadata, and saves this
 * first batch on its own. It then removes subscribers whose phone number has no digits and adds a
 * placeholder subscriber to each project left with none. Placeholder names are standardized and
 * then replaced from a named subscriber with the same normalized number, or from counterpart names
 * in GSM call and message rows. All edits go through the caller's tracked dbContext, and any
 * exception is logged as a warning instead of being thrown.
 */
using ClosedXML.Excel;
using GartaTro.UI.Models;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using GartaTro.UI.Services;

namespace GartaTro.UI.Services.Excel
{
    public partial class ExcelImportService
    {
        /// <summary>
        /// Geriye uyumluluk sağlamak amacıyla statik metodu instance metoduna yönlendirir.
        /// </summary>
        public static async Task RepairAndEnrichProjectSubscribersAsync(HtsDbContext dbContext, string projectName = "", System.Threading.CancellationToken cancellationToken = default)
        {
            // The work goes to a new instance; the caller's dbContext, project name and token are
            // passed through unchanged.
            var instance = new ExcelImportService();
            await instance.RepairAndEnrichProjectSubscribersAsyncInternal(dbContext, projectName, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Projeyi hedef alarak abone kayıtlarını onarır ve zenginleştirir.
        /// </summary>
        public async Task RepairAndEnrichProjectSubscribersAsyncInternal(HtsDbContext dbContext, string projectName = "", System.Threading.CancellationToken cancellationToken = default)
        {
            // The catch below is for Exception, so it also catches an OperationCanceledException
            // raised by the token; that becomes a warning log. Anything already saved by an
            // earlier SaveChangesAsync stays committed.
            try
            {
                var projectsQuery = dbContext.Projects.AsQueryable();
                // An empty or whitespace name applies no filter, so every project in the table is
                // processed.
                if (!string.IsNullOrWhiteSpace(projectName))
                {
                    projectsQuery = projectsQuery.Where(p => p.ProjectName == projectName);
                }
                
                var projects = await projectsQuery.ToListAsync(cancellationToken);
                // With no matching project the method returns before any read or write of
                // subscribers.
                if (projects.Count == 0) return;

                // Records whether the first phase staged anything: metadata back-fill or IMEI
                // deletions. Only then is the first SaveChangesAsync issued.
                bool projectMetadataUpdated = false;
                var imeiProjectIds = new List<int>();
                foreach (var project in projects)
                {
                    // The first IMEI check passes only the stored Findings and Title, under the
                    // keys "tespit" and "baslik", and null for rows. A project can therefore be
                    // classified without opening its file.
                    var projectMeta = new Dictionary<string, string>();
                    if (!string.IsNullOrWhiteSpace(project.Findings)) projectMeta["tespit"] = project.Findings;
                    if (!string.IsNullOrWhiteSpace(project.Title)) projectMeta["baslik"] = project.Title;

                    if (GartaTro.UI.Services.Excel.ExcelStructureAnalyzer.IsImeiInquiryFile(projectMeta, null))
                    {
                        imeiProjectIds.Add(project.Id);
                        continue;
                    }

                    // When both the start date and the queried number are already stored, the
                    // workbook is not read, even if QueryEndDate is still empty.
                    if (!string.IsNullOrWhiteSpace(project.QueryStartDate) && !string.IsNullOrWhiteSpace(project.QueriedNumber))
                    {
                        // Already populated in DB, no need to extract again.
                    }
                    else if (!string.IsNullOrWhiteSpace(project.FilePath) && File.Exists(project.FilePath))
                    {
                        // A workbook that fails to read or parse is logged at Debug level and
                        // skipped, so the loop continues with the next project.
                        try
                        {
                            var reader = new ExcelReaderService();
                            var wb = await reader.ReadWorkbookAsync(project.FilePath, cancellationToken, 85);
                            var fileMeta = reader.ExtractFileMetadata(wb, cancellationToken);

                            // A second IMEI check uses the metadata extracted from the file and
                            // the primary sheet's rows. If there is no primary sheet, null rows
                            // are passed.
                            if (GartaTro.UI.Services.Excel.ExcelStructureAnalyzer.IsImeiInquiryFile(fileMeta, wb.PrimarySheet?.Rows))
                            {
                                imeiProjectIds.Add(project.Id);
                                continue;
                            }
                            
                            // Sadece boş olanları doldur
                            if (string.IsNullOrWhiteSpace(project.QueryStartDate) && fileMeta.TryGetValue("sorgu_baslangic_tarihi", out var s) && !string.IsNullOrWhiteSpace(s))
                            {
                                project.QueryStartDate = s;
                                projectMetadataUpdated = true;
                            }
                            if (string.IsNullOrWhiteSpace(project.QueryEndDate) && fileMeta.TryGetValue("sorgu_bitis_tarihi", out var e) && !string.IsNullOrWhiteSpace(e))
                            {
                                project.QueryEndDate = e;
                                projectMetadataUpdated = true;
                            }
                            if (string.IsNullOrWhiteSpace(project.QueriedNumber) && fileMeta.TryGetValue("sorgulanan_no", out var n) && !string.IsNullOrWhiteSpace(n))
                            {
                                // The queried number is stored in normalized form, the same form
                                // the subscriber phone numbers are compared in later.
                                project.QueriedNumber = ExcelImportService.NormalizePhoneNumber(n);
                                projectMetadataUpdated = true;
                            }
                        }
                        catch (Exception ex) { Log.Debug(ex, "Dosya meta verisi onarılırken uyarı: {FilePath}", project.FilePath); }
                    }
                }

                if (imeiProjectIds.Count > 0)
                {
                    // Subscribers of the IMEI projects are staged for deletion together with the
                    // projects, and both are committed by the same SaveChangesAsync.
                    var imeiSubscribers = await dbContext.Subscribers
                        .Where(s => s.ProjectId != null && imeiProjectIds.Contains(s.ProjectId.Value))
                        .ToListAsync(cancellationToken);
                    if (imeiSubscribers.Count > 0)
                    {
                        dbContext.Subscribers.RemoveRange(imeiSubscribers);
                    }

                    var imeiProjects = projects.Where(p => imeiProjectIds.Contains(p.Id)).ToList();
                    dbContext.Projects.RemoveRange(imeiProjects);
                    projectMetadataUpdated = true;
                    // The logged count is the number of IMEI project ids collected, not the number
                    // of subscribers removed.
                    Log.Information("🧹 Projeden {Count} adet BTK IMEI sorgu dosyası temizlendi.", imeiProjectIds.Count);
                }

                // This first save commits the metadata and the IMEI deletions before subscriber
                // repair starts, so they persist even if a later step throws.
                if (projectMetadataUpdated)
                    await dbContext.SaveChangesAsync(cancellationToken);

                // Only non-IMEI projects go on to subscriber repair. If every matched project was
                // an IMEI file, the method stops here.
                var projectsList = projects.Where(p => !imeiProjectIds.Contains(p.Id)).ToList();
                if (projectsList.Count == 0) return;
                
                // These ids limit the tracked subscriber load to the surviving projects, so edits
                // made to those entities are saved later.
                var projectIds = projectsList.Select(p => p.Id).ToList();

                // Sadece ilgili projelere ait aboneleri filtrele
                var allSubscribers = await dbContext.Subscribers
                    .Where(s => s.ProjectId != null && projectIds.Contains(s.ProjectId.Value))
                    .ToListAsync(cancellationToken);
                // Tracks whether the second phase (deletions, placeholders, renames, enrichment)
                // staged anything for the final save.
                bool dbChanged = false;

                // 0a. Temizlik: Numarası olmayan (RecordNo gibi) bozuk veri tuzaklarını kaldır
                var corruptRecords = allSubscribers
                    .Where(s => string.IsNullOrWhiteSpace(s.PhoneNumber) || !s.PhoneNumber.Any(char.IsDigit))
                    .ToList();
                // A subscriber counts as corrupt when its phone number is blank or contains no
                // digit, for example "---". It is also removed from the in-memory list, so later
                // steps neither edit it nor count it as a project's existing subscriber.
                if (corruptRecords.Count > 0)
                {
                    dbContext.Subscribers.RemoveRange(corruptRecords);
                    foreach (var corrupt in corruptRecords) allSubscribers.Remove(corrupt);
                    dbChanged = true;
                }

                // Built after the corrupt rows are removed, so a project whose only subscribers
                // were corrupt now has none and receives a placeholder below.
                var existingProjectIds = allSubscribers
                    .Where(s => s.ProjectId != null)
                    .Select(s => s.ProjectId!.Value)
                    .ToHashSet();

                foreach (var project in projectsList)
                {
                    var normalizedPhone = ExcelImportService.NormalizePhoneNumber(project.QueriedNumber);

                    // A project gets no placeholder when it already has a subscriber, or when its
                    // queried number normalizes to blank or has no digits.
                    if (existingProjectIds.Contains(project.Id) || string.IsNullOrWhiteSpace(normalizedPhone) || !normalizedPhone.Any(char.IsDigit))
                    {
                        continue;
                    }

                    // Trimming spaces and dashes tidies missing ends. Start "01.01.2020" with an
                    // empty end gives "01.01.2020 - " and becomes "01.01.2020"; with both empty
                    // the range is "".
                    var dateRange = $"{project.QueryStartDate} - {project.QueryEndDate}".Trim(' ', '-');

                    var placeholderSub = new Subscriber
                    {
                        ProjectId = project.Id,
                        FileName = project.FileName,
                        PhoneNumber = normalizedPhone,
                        Name = "KAYITSIZ ABONE",
                        Surname = string.Empty,
                        Status = "KAYIT BULUNAMADI",
                        QueryDateRange = dateRange,
                        SubscriptionStartDate = project.QueryStartDate,
                        SubscriptionEndDate = project.QueryEndDate
                    };
                    // The placeholder is also added to the in-memory list, so the normalization
                    // and enrichment below handle it in the same run.
                    await dbContext.Subscribers.AddAsync(placeholderSub, cancellationToken);
                    allSubscribers.Add(placeholderSub);
                    dbChanged = true;
                }

                // Normalize DB data: Standardize all placeholder names
                foreach (var sub in allSubscribers)
                {
                    // Name and surname are joined and trimmed before the placeholder test, so null
                    // parts count as "". Any recognized placeholder is rewritten to exactly
                    // "KAYITSIZ ABONE" with an empty surname, and dbChanged is set only when
                    // something actually differed.
                    if (ExcelImportService.IsPlaceholderSubscriberName(((sub.Name ?? "") + " " + (sub.Surname ?? "")).Trim()))
                    {
                        if (sub.Name != "KAYITSIZ ABONE" || !string.IsNullOrEmpty(sub.Surname))
                        {
                            sub.Name = "KAYITSIZ ABONE";
                            sub.Surname = string.Empty;
                            dbChanged = true;
                        }
                    }
                    // Clear placeholder IdentityNo
                    if (!string.IsNullOrWhiteSpace(sub.IdentityNo) && ExcelImportService.IsPlaceholderSubscriberName(sub.IdentityNo))
                    {
                        // IdentityNo is checked with the same placeholder test as names, and a
                        // matching value is cleared rather than standardized.
                        sub.IdentityNo = null;
                        dbChanged = true;
                    }
                }

                // Collected after standardization, so every placeholder variant is now represented
                // by the single "KAYITSIZ ABONE" form.
                var unregisteredSubscribers = allSubscribers
                    .Where(s => ExcelImportService.IsPlaceholderSubscriberName(((s.Name ?? "") + " " + (s.Surname ?? "")).Trim()))
                    .ToList();

                if (unregisteredSubscribers.Count > 0)
                {
                    // The reference set is every subscriber in the database with a non-empty phone
                    // number, across all projects. It is loaded without tracking, so these copies
                    // are only read and never saved.
                    var registeredSubscribers = await dbContext.Subscribers
                        .AsNoTracking()
                        .Where(s => s.PhoneNumber != null && s.PhoneNumber != "")
                        .ToListAsync(cancellationToken);

                    // Keys are normalized phone numbers, compared case-insensitively, and exclude
                    // placeholder names and digit-less numbers. When several records share a
                    // number, one with a non-placeholder IdentityNo wins first, then the one with
                    // the longer full name. For example, "ALI" with an identity beats "ALI VELI"
                    // without one.
                    var registeredMap = registeredSubscribers
                        .Where(s => !ExcelImportService.IsPlaceholderSubscriberName(((s.Name ?? "") + " " + (s.Surname ?? "")).Trim()) && s.PhoneNumber != null && s.PhoneNumber.Any(char.IsDigit))
                        .GroupBy(s => ExcelImportService.NormalizePhoneNumber(s.PhoneNumber) ?? "")
                        .Where(g => !string.IsNullOrEmpty(g.Key))
                        .ToDictionary(
                            g => g.Key, 
                            g => g.OrderByDescending(x => !ExcelImportService.IsPlaceholderSubscriberName(x.IdentityNo))
                                  .ThenByDescending(x => ((x.Name ?? "") + " " + (x.Surname ?? "")).Trim().Length).First(), 
                            StringComparer.OrdinalIgnoreCase);

                    // Numbers with no registered match are grouped, so every subscriber sharing a
                    // number receives the same recovered profile later.
                    var emptySubscribersMap = new Dictionary<string, List<Subscriber>>(StringComparer.OrdinalIgnoreCase);

                    foreach (var unregisteredSub in unregisteredSubscribers)
                    {
                        var norm = ExcelImportService.NormalizePhoneNumber(unregisteredSub.PhoneNumber);
                        // Numbers that normalize to empty are skipped rather than grouped under an
                        // empty key.
                        if (string.IsNullOrEmpty(norm)) continue;

                        if (registeredMap.TryGetValue(norm, out var reg))
                        {
                            // Fill from related database record if it's a placeholder
                            unregisteredSub.Name = reg.Name;
                            // Name and surname are always overwritten from the match. IdentityNo
                            // is copied only when ours is a placeholder and theirs is not, and the
                            // other fields only fill blanks.
                            unregisteredSub.Surname = reg.Surname;
                            
                            if (ExcelImportService.IsPlaceholderSubscriberName(unregisteredSub.IdentityNo) && !ExcelImportService.IsPlaceholderSubscriberName(reg.IdentityNo))
                            {
                                unregisteredSub.IdentityNo = reg.IdentityNo;
                            }

                            if (string.IsNullOrWhiteSpace(unregisteredSub.BirthDate)) unregisteredSub.BirthDate = reg.BirthDate;
                            if (string.IsNullOrWhiteSpace(unregisteredSub.BirthPlace)) unregisteredSub.BirthPlace = reg.BirthPlace;
                            if (string.IsNullOrWhiteSpace(unregisteredSub.FatherName)) unregisteredSub.FatherName = reg.FatherName;
                            if (string.IsNullOrWhiteSpace(unregisteredSub.MotherName)) unregisteredSub.MotherName = reg.MotherName;
                            if (string.IsNullOrWhiteSpace(unregisteredSub.Address)) unregisteredSub.Address = reg.Address;
                            if (string.IsNullOrWhiteSpace(unregisteredSub.City)) unregisteredSub.City = reg.City;
                            if (string.IsNullOrWhiteSpace(unregisteredSub.District)) unregisteredSub.District = reg.District;
                            if (string.IsNullOrWhiteSpace(unregisteredSub.Operator)) unregisteredSub.Operator = reg.Operator;
                            
                            // dbChanged is set for every match, even when the copied values were
                            // already equal.
                            dbChanged = true;
                        }
                        else
                        {
                            // Lazily creates the list for this normalized number on first use.
                            if (!emptySubscribersMap.TryGetValue(norm, out var list))
                            {
                                list = new List<Subscriber>();
                                emptySubscribersMap[norm] = list;
                            }
                            list.Add(unregisteredSub);
                        }
                    }

                    // 0b. Zenginleştirme: Kayıtsız abonelerin (KAYITSIZ ABONE) kimlik bilgilerini GSM/SMS kayıtlarından kurtar
                    if (emptySubscribersMap.Count > 0)
                    {
                        // Batch calculate phone variations for all potential matches
                        var allVariations = emptySubscribersMap.Keys
                            .SelectMany(k => Services.ContactAnalysis.SubscriberLookupService.GetPhoneNumberVariations(k))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();


                        // Maps every project id, not only those being repaired, to its normalized
                        // queried number and BaseFileType. This tells which column of a call or
                        // message row belongs to the queried line. The normalization runs
                        // client-side in the dictionary selector.
                        var registeredProjectMap = await dbContext.Projects
                            .AsNoTracking()
                            .Select(p => new { p.Id, p.QueriedNumber, p.BaseFileType })
                            .ToDictionaryAsync(p => p.Id, p => (ExcelImportService.NormalizePhoneNumber(p.QueriedNumber), p.BaseFileType), cancellationToken);

                        // Only candidates whose resolved number is in this set of unmatched
                        // numbers are kept.
                        var profileCandidateNormalizedNumbers = emptySubscribersMap.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);

                        // --- 1. GSM (CDR) Kayıtlarından Aday Bul ---
                        var cdrRecords = await dbContext.GsmCalls
                            .AsNoTracking()
                            .Where(c => !string.IsNullOrEmpty(c.OtherFullName) && 
                                       (allVariations.Contains(c.PhoneNumber) || allVariations.Contains(c.OtherNumber)))
                            .Select(c => new { c.ProjectId, c.PhoneNumber, c.OtherNumber, c.OtherFullName, c.OtherIdentityNo })
                            .Distinct()
                            .ToListAsync(cancellationToken);

                        // The call rows were already filtered in SQL to rows with a counterpart
                        // name, where either number column equals one of the forms from
                        // GetPhoneNumberVariations. Distinct collapses repeated tuples. The
                        // projection matches the message one in member names and types, so both
                        // sequences share one anonymous type and can be concatenated.
                        var cdrCandidates = cdrRecords.Select(c => new { c.ProjectId, c.PhoneNumber, c.OtherNumber, c.OtherFullName, c.OtherIdentityNo });

                        var messageRecords = await dbContext.Messages
                            .AsNoTracking()
                            .Where(m => !string.IsNullOrEmpty(m.OtherFullName) &&
                                       (allVariations.Contains(m.PhoneNumber) || allVariations.Contains(m.OtherNumber)))
                            .Select(m => new { m.ProjectId, m.PhoneNumber, m.OtherNumber, m.OtherFullName, m.OtherIdentityNo })
                            .Distinct()
                            .ToListAsync(cancellationToken);

                        var smsCandidates = messageRecords.Select(m => new { m.ProjectId, m.PhoneNumber, m.OtherNumber, m.OtherFullName, m.OtherIdentityNo });

                        // Holds the best full name and optional identity found so far for each
                        // target normalized number.
                        var allCandidatesMap = new Dictionary<string, (string FullName, string? IdentityNo)>(StringComparer.OrdinalIgnoreCase);

                        foreach (var kvp in cdrCandidates.Concat(smsCandidates))
                        {
                            var candidateFullName = kvp.OtherFullName?.Trim();
                            // Blank counterpart names, and names the placeholder test recognizes,
                            // give no profile.
                            if (string.IsNullOrWhiteSpace(candidateFullName) ||
                                ExcelImportService.IsPlaceholderSubscriberName(candidateFullName))
                                continue;

                            // By default the counterpart name is taken to describe OtherNumber.
                            var normalizedPhoneForProfile = kvp.OtherNumber;

                            // If this CDR record was imported with swapped caller/callee fields,
                            // resolve the target MSISDN using the owner of the query as a base file.
                            if (kvp.ProjectId != null && registeredProjectMap.TryGetValue(kvp.ProjectId!.Value, out var meta))
                            {
                                var normalizedCaller = ExcelImportService.NormalizePhoneNumber(kvp.PhoneNumber);
                                var normalizedCallee = ExcelImportService.NormalizePhoneNumber(kvp.OtherNumber);
                                // Item1 is the project's normalized queried number. The name is
                                // attributed to PhoneNumber instead when BaseFileType is "Karşı
                                // Baz", or when OtherNumber normalizes to the queried number while
                                // PhoneNumber does not. For example, if the queried number is A, a
                                // row with PhoneNumber B and OtherNumber A yields a profile for B.
                                var isCalleeOwner = string.Equals(meta.BaseFileType, "Karşı Baz", StringComparison.OrdinalIgnoreCase)
                                                    || (!string.IsNullOrEmpty(meta.Item1) && normalizedCallee == meta.Item1 && normalizedCaller != meta.Item1);

                                if (isCalleeOwner)
                                {
                                    normalizedPhoneForProfile = kvp.PhoneNumber;
                                }
                                else
                                {
                                    // Rows with no ProjectId, or whose project is not in the map,
                                    // never reach this branch and keep OtherNumber.
                                    normalizedPhoneForProfile = kvp.OtherNumber;
                                }
                            }

                            var normalized = ExcelImportService.NormalizePhoneNumber(normalizedPhoneForProfile);
                            if (string.IsNullOrEmpty(normalized) || !profileCandidateNormalizedNumbers.Contains(normalized))
                                continue;

                            // A placeholder identity is dropped to null so it cannot win the
                            // comparison below.
                            var identityNo = ExcelImportService.IsPlaceholderSubscriberName(kvp.OtherIdentityNo) ? null : kvp.OtherIdentityNo?.Trim();

                            // An entry is replaced when this row brings an identity the stored one
                            // lacks, or a longer name. A replacement keeps the earlier identity if
                            // it has none of its own. For example, ("ALI", "123") followed by
                            // ("ALI VELI", null) becomes ("ALI VELI", "123").
                            if (!allCandidatesMap.TryGetValue(normalized, out var existing) ||
                                ((!string.IsNullOrWhiteSpace(identityNo) && string.IsNullOrWhiteSpace(existing.IdentityNo)) ||
                                 candidateFullName.Length > existing.FullName.Length))
                            {
                                allCandidatesMap[normalized] = (candidateFullName, identityNo ?? existing.IdentityNo);
                            }
                        }

                        // --- 3. Apply Recovered Data to Unregistered Subscribers ---
                        foreach (var kvp in emptySubscribersMap)
                        {
                            var normalized = kvp.Key;
                            var subscribersForNumber = kvp.Value;
                            if (allCandidatesMap.TryGetValue(normalized, out var profile))
                            {
                                // The last space-separated token becomes the surname and the rest
                                // the name. "AHMET CAN DEMIR" gives "AHMET CAN" and "DEMIR"; a
                                // single token stays the name with an empty surname.
                                var nameParts = profile.FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                                var recoveredName = nameParts.Length > 1 ? string.Join(" ", nameParts.Take(nameParts.Length - 1)) : profile.FullName;
                                var recoveredSurname = nameParts.Length > 1 ? nameParts.Last() : string.Empty;

                                foreach (var unregisteredSub in subscribersForNumber)
                                {
                                    unregisteredSub.Name = recoveredName;
                                    unregisteredSub.Surname = recoveredSurname;

                                    // The recovered identity replaces only a placeholder identity,
                                    // never a real one.
                                    if (ExcelImportService.IsPlaceholderSubscriberName(unregisteredSub.IdentityNo) && !string.IsNullOrWhiteSpace(profile.IdentityNo))
                                    {
                                        unregisteredSub.IdentityNo = profile.IdentityNo;
                                    }

                                    dbChanged = true;
                                }
                                // One log entry is written per recovered number, not per
                                // subscriber updated.
                                Serilog.Log.Information("✅ Kayıtsız abone kimliği GSM/SMS kayıtlarından kurtarıldı: {PhoneNumber} -> {FullName}", normalized, profile.FullName);
                            }
                        }
                    }
                }
                // The second save commits corrupt-row deletions, placeholders, renames and
                // enrichment together.
                if (dbChanged)
                {
                    await dbContext.SaveChangesAsync(cancellationToken);
                }

                // Unify date ranges for the main project being imported
                if (!string.IsNullOrWhiteSpace(projectName))
                {
                    // Only when a name was given is the first matched project passed on, after the
                    // save, to align its date range with its subscribers.
                    var proj = projects.FirstOrDefault();
                    if (proj != null)
                    {
                        await ExcelImportService.UnifyProjectAndSubscriberDateRangesAsync(dbContext, proj, cancellationToken);
                    }
                }
            }
            catch (Exception ex) 
            { 
                // Failures end as a warning, so the caller cannot tell a failed repair from one
                // that had nothing to do.
                Log.Warning(ex, "Proje abone onarım ve zenginleştirme işlemi sırasında uyarı oluştu");
            }
        }
    }
}
