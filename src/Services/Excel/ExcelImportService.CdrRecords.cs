/*
 * Turns spreadsheet rows into call records, drops those whose signature matches a call already
 * stored under another project with the same project name, bulk-inserts the rest and returns how
 * many were written. The signature is built in two places, and the two must stay identical for the
 * match to work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GartaTro.UI.Models;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;
using EFCore.BulkExtensions;
using Serilog;
using Serilog.Events;

namespace GartaTro.UI.Services.Excel
{
    public partial class ExcelImportService
    {
        public async Task<int> ImportCdrRecordsAsync(string fileName, int projectId, List<Dictionary<string, object>> rows, HtsDbContext dbContext, CancellationToken ct = default)
        {
            // OfType drops rows the mapper returned as null, so unmappable rows are silently
            // skipped.
            var cdrRecords = rows.Select(row => ExcelEntityMapper.MapToCdrRecord(row, fileName, projectId))
                .OfType<CdrRecord>()
                .ToList();

            if (cdrRecords.Count > 0)
            {
                // If the project is missing or its name is blank, deduplication is skipped and
                // every mapped record is inserted.
                var currentProject = await dbContext.Projects.FindAsync(new object[] { projectId }, ct);
                if (currentProject != null && !string.IsNullOrWhiteSpace(currentProject.ProjectName))
                {
                    // Sibling projects share the name but not the Id, so records already stored
                    // under this same project are not checked.
                    var siblingProjectIds = await dbContext.Projects
                        .Where(p => p.ProjectName == currentProject.ProjectName && p.Id != projectId)
                        .Select(p => p.Id)
                        .ToListAsync(ct);
                    
                    if (siblingProjectIds.Count > 0)
                    {
                        // Only the signature columns are fetched. The strings are then built in
                        // memory after ToListAsync, with a number falling back to its raw value
                        // and then to "" when normalization yields null.
                        var existingSignatures = new HashSet<string>(
                            (await dbContext.GsmCalls
                                .Where(c => c.ProjectId.HasValue && siblingProjectIds.Contains(c.ProjectId.Value))
                                .Select(c => new
                                {
                                    c.PhoneNumber,
                                    c.OtherNumber,
                                    c.CallDate,
                                    c.Duration,
                                    c.Type,
                                    c.BaseNo,
                                    c.BaseNumber
                                })
                                .ToListAsync(ct))
                                .Select(c => (NormalizePhoneNumber(c.PhoneNumber) ?? c.PhoneNumber ?? "") + "|" + (NormalizePhoneNumber(c.OtherNumber) ?? c.OtherNumber ?? "") + "|" + c.CallDate + "|" + c.Duration + "|" + c.Type + "|" + (string.IsNullOrEmpty(c.BaseNo) ? (c.BaseNumber ?? "") : c.BaseNo)),
                            StringComparer.OrdinalIgnoreCase);

                        // For example, phone A, other B, duration 60, type T and BaseNo empty with
                        // BaseNumber X give "A|B|date|60|T|X".
                        if (existingSignatures.Count > 0)
                        {
                            int beforeCount = cdrRecords.Count;
                            // This must use exactly the formula above. The set's OrdinalIgnoreCase
                            // comparer makes the match case-insensitive.
                            cdrRecords = cdrRecords.Where(c => {
                                string normPhone = NormalizePhoneNumber(c.PhoneNumber) ?? c.PhoneNumber ?? "";
                                string normOther = NormalizePhoneNumber(c.OtherNumber) ?? c.OtherNumber ?? "";
                                string baseValue = string.IsNullOrEmpty(c.BaseNo) ? (c.BaseNumber ?? "") : c.BaseNo;
                                string sig = normPhone + "|" + normOther + "|" + c.CallDate + "|" + c.Duration + "|" + c.Type + "|" + baseValue;
                                return !existingSignatures.Contains(sig);
                            }).ToList();
                            
                            int skippedCount = beforeCount - cdrRecords.Count;
                            if (skippedCount > 0)
                            {
                                Serilog.Log.Information("ℹ\uFE0F {FileName} dosyasında aynı aboneye ait önceki dosyalarla kesişen {Skipped} mükerrer GSM görüşme kaydı ayıklandı (Tekilleştirildi).", fileName, skippedCount);
                            }
                        }
                    }
                }
            }

            if (cdrRecords.Count > 0)
            {
                // Generated keys are not read back into the objects, and related entities are not
                // inserted.
                var bulkConfig = new EFCore.BulkExtensions.BulkConfig
                {
                    SetOutputIdentity = false,
                    IncludeGraph = false
                };
                await dbContext.BulkInsertAsync(cdrRecords, bulkConfig, cancellationToken: ct);
                Serilog.Log.Information("✅ GSM görüşme kayıtları import edildi: {Count} kayıt (Baz bilgileri parse edilmiş halde)", cdrRecords.Count);
            }
            // Returns the count after filtering, which is 0 when every row was unmappable or a
            // duplicate.
            return cdrRecords.Count;
        }
    }
}
