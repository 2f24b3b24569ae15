using GartaTro.UI.Models;

namespace GartaTro.UI.Services.Analysis
{
    /// <summary>
    /// Zaman çizelgesi sorgulama servisi (ISP — sadece timeline ile sınırlı sözleşme)
    /// </summary>
    public interface ITimelineAnalysisService
    {
        /// <summary>
        /// Zaman çizelgesi kayıtlarını getirir
        /// </summary>
        System.Threading.Tasks.Task<TimelineAnalysisResult> GetTimelineRecordsAsync(string projectName, System.DateTime startDate, System.DateTime endDate, int maxRecords = 0, System.IProgress<(int Progress, string Message)>? progress = null, System.Collections.Generic.List<string>? specificPhoneNumbers = null);

        /// <summary>
        /// Adli zaman çizelgesi kayıtlarını getirir (IMEI/IMSI filtreleme dahil)
        /// </summary>
        System.Threading.Tasks.Task<ForensicAnalysisResult> AnalyzeAsync(System.IProgress<(int Percent, string Message)>? progress, string projectName, string? filterImei, System.DateTime rangeStart, System.DateTime rangeEnd, System.Collections.Generic.List<string>? groupNumbers = null, bool activateChannel1 = false, bool activateChannel2 = false, bool activateChannel3 = false, int minSeconds = 0, int maxSeconds = 7200, int maxRecords = 0);

        /// <summary>
        /// Projenin en eski ve en yeni tarihini döndürür
        /// </summary>
        System.Threading.Tasks.Task<(System.DateTime Start, System.DateTime End)?> GetDateRangeAsync(string searchText);

        /// <summary>
        /// Mevcut projeleri listeler
        /// </summary>
        System.Threading.Tasks.Task<System.Collections.Generic.List<string>> GetAvailableProjectsAsync();
    }
}
