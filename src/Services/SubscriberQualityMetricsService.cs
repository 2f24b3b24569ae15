using System.Collections.Concurrent;
using GartaTro.UI.Services.ContactAnalysis;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace GartaTro.UI.Services;

/// <summary>
/// Proje başına abone kalite ölçüleri: abone sayısı ve adı bilinmeyen abone sayısı.
/// </summary>
public static class SubscriberQualityMetricsService
{
    public static ConcurrentDictionary<string, (int Subscribers, int Unnamed)> ProjectMetrics { get; } = new();

    /// <summary>
    /// A project already measured keeps its figures unless clearProcessed asks for a new count.
    /// </summary>
    public static async Task RefreshProjectMetricsAsync(HtsDbContext dbContext, string projectName, bool clearProcessed = false, CancellationToken cancellationToken = default)
    {
        if (clearProcessed)
            ProjectMetrics.TryRemove(projectName, out _);
        else if (ProjectMetrics.ContainsKey(projectName))
            return;

        var projectIds = dbContext.Projects.Where(p => p.ProjectName == projectName).Select(p => (int?)p.Id);
        var names = await dbContext.Subscribers.AsNoTracking()
            .Where(s => projectIds.Contains(s.ProjectId))
            .Select(s => (s.Name ?? "") + " " + (s.Surname ?? ""))
            .ToListAsync(cancellationToken);
        var unnamed = names.Count(n => SubscriberLookupService.IsPlaceholderName(n.Trim()));

        ProjectMetrics[projectName] = (names.Count, unnamed);
        Log.Information("[METRICS] {ProjectName}: {Count} abone, {Unnamed} adı bilinmeyen", projectName, names.Count, unnamed);
    }
}
