using EFCore.BulkExtensions;
using GartaTro.UI.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GartaTro.UI.Services.Excel
{
    /// <summary>
    /// Excel Import Service
    /// Excel dosyalarından veri okuma ve veritabanına aktarma işlemlerini gerçekleştirir
    /// </summary>
    public partial class ExcelImportService
    {
        #region Internal Methods

        /// <summary>
        /// STH kayıt import (SthCallRecord)
        /// </summary>
        public async Task<int> ImportSthCallRecordsAsync(
            string fileName,
            int projectId,
            List<Dictionary<string, object>> rows,
            HtsDbContext dbContext,
            CancellationToken ct)
        {
            var records = rows
                .Select(r => ExcelEntityMapper.MapToSthCallRecord(r, fileName, projectId))
                .OfType<SthCallRecord>()
                .ToList();

            if (records.Count == 0)
                return 0;

            // Proje bilgisini al
            var currentProject = await dbContext.Projects.FindAsync(new object[] { projectId }, ct);
            // Duplicate filtering runs only when the project exists and has a non-blank name;
            // otherwise every mapped record is inserted.
            if (currentProject != null && !string.IsNullOrWhiteSpace(currentProject.ProjectName))
            {
                var currentProjectName = currentProject.ProjectName;

                // Aynı isimdeki projeleri bul
                var siblingProjectIds = await dbContext.Projects
                    .Where(p => p.ProjectName == currentProjectName && p.Id != projectId)
                    .Select(p => p.Id)
                    .ToListAsync(ct);

                if (siblingProjectIds.Count > 0)
                {
                    // Sibling projelerdeki aynı kayıtları filtrele
                    var existingSthCalls = await dbContext.SthCalls
                        .Where(c => c.ProjectId != null && siblingProjectIds.Contains(c.ProjectId.Value))
                        .Select(c => new
                        {
                            c.PhoneNumber,
                            c.OtherNumber,
                            c.CallDate,
                            c.Duration,
                            c.Type
                        })
                        .ToListAsync(ct);

                    // NORMALIZE EDİLMİŞ karşılaştırma için sibling kayıtlarını hazırla
                    var existingSignatures = new HashSet<string>(
                        existingSthCalls.Select(c =>
                        {
                            // A number that does not normalize falls back to its raw value, then
                            // to "", so two null numbers give the same key.
                            var phone = NormalizePhoneNumber(c.PhoneNumber) ?? c.PhoneNumber ?? "";
                            var other = NormalizePhoneNumber(c.OtherNumber) ?? c.OtherNumber ?? "";
                            // This key must be built exactly like the one checked below.
                            // Interpolation formats CallDate with the current culture, and
                            // comparison ignores case.
                            return $"{phone}|{other}|{c.CallDate}|{c.Duration}|{c.Type}";
                        }),
                        StringComparer.OrdinalIgnoreCase);

                    if (existingSignatures.Count > 0)
                    {
                        // Records are checked only against sibling projects, not against this
                        // project or against each other within the file.
                        records = records
                            .Where(r =>
                            {
                                // 🔹 Burada normalize edilmiş numaraları kullanıyoruz
                                var phone = NormalizePhoneNumber(r.PhoneNumber) ?? r.PhoneNumber ?? "";
                                var other = NormalizePhoneNumber(r.OtherNumber) ?? r.OtherNumber ?? "";
                                return !existingSignatures.Contains(
                                    $"{phone}|{other}|{r.CallDate}|{r.Duration}|{r.Type}");
                            })
                            .ToList();
                    }
                }
            }

            if (records.Count == 0)
                return 0;

            // Generated ids are not written back to the records, and related entities are not
            // inserted.
            var config = new BulkConfig
            {
                SetOutputIdentity = false,
                IncludeGraph = false
            };

            await dbContext.BulkInsertAsync(records, config, null, null, ct);

            // The count is taken after sibling duplicates are removed, so it can be lower than the
            // number of mapped rows.
            return records.Count;
        }

        #endregion
    }

}
