using GartaTro.UI.Helpers;
using GartaTro.UI.Services.ContactAnalysis;
using Microsoft.EntityFrameworkCore;

namespace GartaTro.UI.Services;

/// <summary>
/// Projenin sorgulanan numarasını projedeki abone kaydıyla eşleştirir.
/// </summary>
public static class SubscriberEnrichmentService
{
    /// <summary>
    /// Sets Project.QueriedNumberName from the project's subscriber that has the queried number and a
    /// real name. The tracked project is changed; the caller saves.
    /// </summary>
    public static async Task EnrichCoordinatedStatusAsync(HtsDbContext dbContext, int projectId)
    {
        var project = await dbContext.Projects.FindAsync(projectId);
        if (project == null || string.IsNullOrWhiteSpace(project.QueriedNumber))
            return;

        var target = PhoneNumberHelper.NormalizePhoneNumber(project.QueriedNumber);
        var subscribers = await dbContext.Subscribers.AsNoTracking()
            .Where(s => s.ProjectId == projectId)
            .ToListAsync();
        var owner = subscribers.FirstOrDefault(s =>
            PhoneNumberHelper.NormalizePhoneNumber(s.PhoneNumber) == target &&
            !SubscriberLookupService.IsPlaceholderName($"{s.Name} {s.Surname}".Trim()));

        if (owner != null)
            project.QueriedNumberName = $"{owner.Name} {owner.Surname}".Trim();
    }
}
