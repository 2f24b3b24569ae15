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
        System.Threading.Tasks.Task<ForensicAnalysisResult> GetForensicRecordsAsync(string projectName, System.DateTime startDate, System.DateTime endDate, int maxRecords = 0, System.IProgress<(int Progress, string Message)>? progress = null, System.Collections.Generic.List<string>? specificPhoneNumbers = null, string? filterImei = null, string? filterImsi = null, bool includeCalls = true, bool includeSms = true, bool includeData = true, int minDuration = 0, int maxDuration = int.MaxValue);

        /// <summary>
        /// Projenin en eski ve en yeni tarihini döndürür
        /// </summary>
        System.Threading.Tasks.Task<(System.DateTime MinDate, System.DateTime MaxDate)?> GetProjectDateRangeAsync(string projectName);

        /// <summary>
        /// Mevcut projeleri listeler
        /// </summary>
        System.Threading.Tasks.Task<System.Collections.Generic.List<string>> GetAvailableProjectsAsync();
    }
}
