using Serilog;

namespace GartaTro.UI.Services.ContactAnalysis;

/// <summary>
/// İçe aktarılan projenin görüşen numara çiftlerini çıkarır.
/// </summary>
public static class ContactAnalysisDeltaService
{
    public static async Task AnalyzeContactsAsync(HtsDbContext dbContext, int projectId)
    {
        var pairs = await new ContactRecordQueryService(dbContext, new ContactRecordMatcherService())
            .GetSubscriberPairsWithContactsAsync(projectId);
        Log.Information("[CONTACT] Proje {ProjectId}: {Count} görüşen numara çifti", projectId, pairs.Count);
    }
}
