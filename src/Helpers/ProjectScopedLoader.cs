using GartaTro.UI.Services;
using GartaTro.UI.Services.ContactAnalysis;
using GartaTro.UI.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace GartaTro.UI.Helpers;

/// <summary>
/// Aktif projeye göre daraltılmış listeleri yükler. Proje adı boş ya da "Tüm Projeler" ise tüm
/// projeler okunur.
/// </summary>
public static class ProjectScopedLoader
{
    /// <summary>
    /// Projenin abonelerini numara bazında tekilleştirerek yükler; aynı numaranın kayıtlarından
    /// isimli, sonra kimlik numaralı olan tercih edilir. İsimliler başta, ada ve numaraya göre sıralıdır.
    /// </summary>
    public static async Task<List<SubscriberSelectableItem>> LoadSubscribersAsync(
        IDbContextFactory<HtsDbContext> contextFactory, string? projectName)
    {
        await using var db = await contextFactory.CreateDbContextAsync();
        var query = db.Subscribers.AsNoTracking();

        if (!string.IsNullOrEmpty(projectName) && projectName != "Tüm Projeler")
        {
            var projectIds = await db.Projects
                .Where(p => p.ProjectName == projectName)
                .Select(p => p.Id)
                .ToListAsync();
            query = query.Where(s => s.ProjectId != null && projectIds.Contains(s.ProjectId.Value));
        }

        var rows = await query
            .Select(s => new { s.PhoneNumber, s.Name, s.Surname, s.IdentityNo, s.BirthDate, s.BirthPlace, s.City })
            .ToListAsync();

        return rows
            .Where(s => !string.IsNullOrWhiteSpace(s.PhoneNumber))
            .GroupBy(s => SubscriberLookupService.NormalizePhoneNumber(s.PhoneNumber) is { Length: > 0 } n ? n : s.PhoneNumber)
            .Select(g => g
                .OrderByDescending(s => !SubscriberLookupService.IsPlaceholderName((s.Name + " " + s.Surname).Trim()))
                .ThenByDescending(s => !string.IsNullOrWhiteSpace(s.IdentityNo))
                .First())
            .Select(s => new SubscriberSelectableItem
            {
                PhoneNumber = s.PhoneNumber,
                FullName = (s.Name + " " + s.Surname).Trim(),
                BirthDate = s.BirthDate,
                BirthPlace = s.BirthPlace,
                City = s.City
            })
            .OrderByDescending(s => !SubscriberLookupService.IsPlaceholderName(s.FullName))
            .ThenBy(s => s.FullName)
            .ThenBy(s => s.PhoneNumber)
            .ToList();
    }
}
