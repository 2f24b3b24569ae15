using GartaTro.UI.Helpers;
using GartaTro.UI.Models;
using Microsoft.EntityFrameworkCore;

namespace GartaTro.UI.Services;

/// <summary>
/// Abonenin projedeki görüşme ve mesaj kayıtlarından ilk/son kayıt tarihini hesaplar.
/// </summary>
public static class SubscriberDateRangeService
{
    /// <summary>
    /// Widens the project's FirstRecordDate/LastRecordDate with the subscriber's own calls and messages
    /// in that project. The tracked project is changed; the caller saves.
    /// </summary>
    public static async Task UpdatePersonDateRangesFromDbAsync(HtsDbContext dbContext, int projectId, Subscriber subscriber, CancellationToken cancellationToken = default)
    {
        var variations = PhoneNumberHelper.GetPhoneNumberVariations(subscriber.PhoneNumber);
        var dates = await dbContext.GsmCalls.AsNoTracking()
            .Where(c => c.ProjectId == projectId && variations.Contains(c.PhoneNumber))
            .Select(c => c.CallDate)
            .ToListAsync(cancellationToken);
        dates.AddRange(await dbContext.Messages.AsNoTracking()
            .Where(m => m.ProjectId == projectId && variations.Contains(m.PhoneNumber))
            .Select(m => m.MessageDate)
            .ToListAsync(cancellationToken));

        var parsed = dates
            .Select(d => ProjectDateHelper.TryParseDateTime(d, out var dt) ? dt : (DateTime?)null)
            .OfType<DateTime>()
            .ToList();
        if (parsed.Count == 0)
            return;

        var project = await dbContext.Projects.FindAsync(new object[] { projectId }, cancellationToken);
        if (project == null)
            return;

        var first = parsed.Min();
        var last = parsed.Max();
        if (!project.FirstRecordDate.HasValue || first < project.FirstRecordDate) project.FirstRecordDate = first;
        if (!project.LastRecordDate.HasValue || last > project.LastRecordDate) project.LastRecordDate = last;
    }
}
