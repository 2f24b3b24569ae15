/*
 * Reads the distinct, non-empty project names from the database in ascending order, returning an
 * empty list instead of throwing when the query fails.
 */
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GartaTro.UI.Services.Analysis;

public partial class TimelineAnalysisService : ITimelineAnalysisService
{
    public async Task<List<string>> GetAvailableProjectsAsync()
    {
        try
        {
            await using var db = await dbContextFactory.CreateDbContextAsync();
            // Filtering, deduplication and sorting all happen in the query, so a name shared by
            // several projects appears once.
            return await db.Projects
                .Where(p => !string.IsNullOrEmpty(p.ProjectName))
                .Select(p => p.ProjectName)
                .Distinct()
                .OrderBy(n => n)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, global::App.Strings.StringTable.GetStringSlot3126());
            // On failure callers see an empty list, which looks the same as having no projects.
            return new List<string>();
        }
    }
}
