/*
 * Finds the overall query date window for the stored projects, optionally narrowed to those
 * matching a search text, and falls back to a fixed recent window when no range can be determined.
 * The earliest parsed start and the latest parsed end are taken independently, so they may come
 * from different projects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Serilog;
using App.Strings;
using GartaTro.UI.Models;

namespace GartaTro.UI.Services.Analysis
{
    /// <summary>
    /// Veritabanındaki GKM, SMS, İnternet(GPRS), Sabit Hatlar, Yurtdışı ve STH kayıtlarını kronolojik olarak birleştirir.
    /// </summary>
    public partial class TimelineAnalysisService : ITimelineAnalysisService
    {
        public async Task<(DateTime Start, DateTime End)?> GetDateRangeAsync(string searchText)
        {
            try
            {
                await using var db = await dbContextFactory.CreateDbContextAsync();

                var projectIds = new List<int>();

                // Null or empty text, or text equal to that string-table entry, leaves the filter
                // off.
                if (!string.IsNullOrEmpty(searchText) && searchText != StringTable.GetStringSlot3082())
                {
                    // A project matches when any one of the three name fields equals the search
                    // text exactly.
                    projectIds = await db.Projects
                        .Where(p => p.ProjectName == searchText || p.FileName == searchText || p.Title == searchText)
                        .Select(p => p.Id)
                        .ToListAsync();
                }

                DateTime? earliestStart = null;
                DateTime? latestEnd = null;

                var query = db.Projects.AsQueryable();
                // If the search matched nothing, the list stays empty and every project is
                // scanned, not none.
                if (projectIds.Any())
                {
                    query = query.Where(p => projectIds.Contains(p.Id));
                }

                var projects = await query.ToListAsync();

                foreach (var project in projects)
                {
                    // Dates that do not parse give no value and are skipped.
                    var start = ParseDateValue(project.QueryStartDate);
                    if (start.HasValue)
                    {
                        if (!earliestStart.HasValue || start.Value < earliestStart.Value)
                            earliestStart = start.Value;
                    }

                    var end = ParseDateValue(project.QueryEndDate);
                    if (end.HasValue)
                    {
                        if (!latestEnd.HasValue || end.Value > latestEnd.Value)
                            latestEnd = end.Value;
                    }
                }

                // A range is returned only when both ends were found; otherwise the default below
                // applies.
                if (earliestStart.HasValue && latestEnd.HasValue)
                {
                    return (earliestStart.Value, latestEnd.Value);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the caller still gets the default window.
                Log.Error(ex, StringTable.GetStringSlot3158());
            }

            // The default runs from fifteen years before today through tomorrow, so today is
            // included.
            return (DateTime.Today.AddYears(-15), DateTime.Today.AddDays(1));
        }
    }
}
