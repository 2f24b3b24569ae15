/*
 * Widens the query date ranges of projects that share a name and copies the result onto their
 * subscribers; it also defines the result object that an import run fills. The sync loads every
 * project with the given name and groups them by normalized queried number. For each group it
 * takes the earliest parseable start and the latest parseable end, and writes them back to the
 * group's projects and to the subscribers linked to it. All changes are saved once at the end, and
 * any exception is logged and swallowed.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Serilog.Events;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models;

namespace GartaTro.UI.Services.Excel;

/// <summary>
/// Excel import service - Schema-agnostic, ClosedXML ile robust kolon mapping
/// </summary>
public partial class ExcelImportService
{
    /// <summary>
    /// Proje ve abone tarih aralıkları için handler (abone sayfasındaki gerçek sonuçla hizalama)
    /// </summary>
    private async Task SynchronizeProjectSubscriberDatesAsync(
        Project projectEntity,
        HtsDbContext dbContext,
        CancellationToken cancellationToken)
    {
        // Without a name there is no group to match, so nothing is loaded or changed.
        if (string.IsNullOrWhiteSpace(projectEntity.ProjectName))
            return;

        try
        {
            // 1. Aynı isimdeki projeleri bul
            var groupProjects = await dbContext.Projects
                .Where(p => p.ProjectName == projectEntity.ProjectName)
                .ToListAsync(cancellationToken);

            if (groupProjects.Count == 0)
                return;

            // Ids are held as int? so they can be compared with the subscribers' ProjectId inside
            // the query.
            var groupProjectIds = groupProjects.Select(p => (int?)p.Id).ToList();

            // 2. Bu projelere bağlı tüm aboneleri bul
            var subscribers = await dbContext.Subscribers
                .Where(s => groupProjectIds.Contains(s.ProjectId))
                .ToListAsync(cancellationToken);

            // 3. Normalize edilmiş numaraya göre grupla
            var numberGroups = groupProjects.GroupBy(p => NormalizePhoneNumber(p.QueriedNumber) ?? "").ToList();

            // Projects whose number normalizes to null all share the empty-string group key.
            foreach (var group in numberGroups)
            {
                var normNum = group.Key;

                // En küçük başlangıç, en büyük bitiş tarihini bul
                DateTime? minStartDate = null;
                DateTime? maxEndDate = null;

                // Empty or unparseable values are ignored. For example, spans of day 5 to 10 and
                // day 2 to 8 give day 2 to day 10.
                foreach (var proj in group)
                {
                    if (!string.IsNullOrEmpty(proj.QueryStartDate) && Helpers.ProjectDateHelper.TryParseDateTime(proj.QueryStartDate, out var sd))
                    {
                        if (!minStartDate.HasValue || sd < minStartDate.Value)
                            minStartDate = sd;
                    }
                    if (!string.IsNullOrEmpty(proj.QueryEndDate) && Helpers.ProjectDateHelper.TryParseDateTime(proj.QueryEndDate, out var ed))
                    {
                        if (!maxEndDate.HasValue || ed > maxEndDate.Value)
                            maxEndDate = ed;
                    }
                }

                // If either bound is missing across the whole group, its projects and subscribers
                // keep their current dates.
                if (minStartDate.HasValue && maxEndDate.HasValue)
                {
                    // Tarih formatlarını tam format (dd.MM.yyyy HH:mm:ss) yap
                    var startStr = minStartDate.Value.ToString("dd.MM.yyyy HH:mm:ss");
                    var endStr = maxEndDate.Value.ToString("dd.MM.yyyy HH:mm:ss");

                    // Abone Bilgileri kutusunda görünen tarih aralığı string'i
                    var queryDateRangeStr = $"{minStartDate.Value:dd.MM.yyyy} - {maxEndDate.Value:dd.MM.yyyy}";

                    // Grubun tüm projelerini en geniş tarih aralığı ile güncelle
                    foreach (var proj in group)
                    {
                        // Projects store the full date-and-time text, while subscribers also get a
                        // date-only range string.
                        proj.QueryStartDate = startStr;
                        proj.QueryEndDate = endStr;
                    }

                    // Bu grupla ilişkilendirilen abonelerin tüm tarih ve bilgilerini bu genişlemiş tarih aralığı ile güncelle
                    var numProjectIds = group.Select(p => (int?)p.Id).ToHashSet();
                    // For the empty key only the project-id link applies, so subscribers are not
                    // tied together merely because their numbers fail to normalize. Only
                    // subscribers of the same-named projects can match, because they are the only
                    // ones loaded.
                    var relatedSubs = subscribers.Where(s => numProjectIds.Contains(s.ProjectId) || 
                        (!string.IsNullOrEmpty(normNum) && (NormalizePhoneNumber(s.PhoneNumber) ?? "") == normNum)).ToList();

                    foreach (var sub in relatedSubs)
                    {
                        sub.SubscriptionStartDate = startStr;
                        sub.SubscriptionEndDate = endStr;
                        sub.QueryDateRange = queryDateRangeStr;
                    }
                }
            }

            // One save covers every group. If no group had both bounds, nothing was modified and
            // nothing is written.
            await dbContext.SaveChangesAsync(cancellationToken);
            Log.Information("📅 Proje ve abone tarih aralıkları abone bazlı genişletilmiş birleşim ile senkronize edildi (Proje: {Project})", projectEntity.ProjectName);
        }
        catch (Exception syncEx)
        {
            // The exception is not rethrown, so the caller never sees a sync failure.
            Log.Error(syncEx, "Proje ve abone tarih aralıkları senkronize edilirken hata oluştu");
        }
    }
}

/// <summary>
/// Import sonuç sınıfı
/// </summary>
public class ImportResult
{
    /// <summary>
    /// Counters filled during the import; ProcessedFiles is shown against TotalFiles in both
    /// summaries.
    /// </summary>
    public int TotalFiles { get; set; }
    public int ProcessedFiles { get; set; }
    public int TotalRecordsImported { get; set; }
    public List<string> SuccessfulFiles { get; set; } = new();
    public List<string> SkippedFiles { get; set; } = new();  // IMEI sorgu dosyaları
    public List<(string FileName, string ErrorMessage)> FailedFiles { get; set; } = new();

    /// <summary>
    /// Tablo-bazlı istatistikler: tablo adı -> kayıt sayısı
    /// </summary>
    public Dictionary<string, int> TableStatistics { get; set; } = new();

    /// <summary>
    /// Import sırasında tespit edilen uyarılar
    /// </summary>
    public List<string> WarningMessages { get; set; } = new();

    /// <summary>
    /// Only failed files make an import unsuccessful; skipped files and warnings do not.
    /// </summary>
    public bool IsSuccess => FailedFiles.Count == 0;
    public bool HasWarnings => WarningMessages.Count > 0;
    /// <summary>
    /// When files were skipped, the text includes their count. For example, 3 processed, 5 total
    /// and 2 skipped gives "3/5 dosya import edildi (2 IMEI dosyası atlandı), ...".
    /// </summary>
    public string Summary => SkippedFiles.Count > 0
        ? $"{ProcessedFiles}/{TotalFiles} dosya import edildi ({SkippedFiles.Count} IMEI dosyası atlandı), {TotalRecordsImported} kayıt"
        : $"{ProcessedFiles}/{TotalFiles} dosya, {TotalRecordsImported} kayıt import edildi";

    /// <summary>
    /// Detaylı import özet raporu
    /// </summary>
    public string GetDetailedSummary()
    {
        var summary = "📊 İstatistikler:\n";
        summary += $"  • Dosya: {ProcessedFiles}/{TotalFiles}\n";
        if (SkippedFiles.Count > 0)
        {
            summary += $"  • Atlanan (IMEI Sorgu Dosyası): {SkippedFiles.Count}\n";
        }
        // N0 prints the total without decimals, using the current culture's thousands separator.
        summary += $"  • Toplam Kayıt: {TotalRecordsImported:N0}\n\n";

        if (TableStatistics.Count > 0)
        {
            summary += "📋 Tablo Bazlı Kayıt Sayıları:\n";
            // Tables are listed from the largest record count to the smallest.
            foreach (var (table, count) in TableStatistics.OrderByDescending(x => x.Value))
            {
                summary += $"  • {table}: {count:N0} kayıt\n";
            }
        }

        return summary;
    }
}
