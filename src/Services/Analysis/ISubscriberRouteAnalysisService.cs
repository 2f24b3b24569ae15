using GartaTro.UI.Models.Analysis;

namespace GartaTro.UI.Services.Analysis
{
    /// <summary>
    /// Abone Günlük Rota Analizi Servisi interface
    /// Belirli bir hat için gidilen güzergahı ve logları detaylı analiz eder
    /// </summary>
    public interface ISubscriberRouteAnalysisService
    {
        /// <summary>
        /// Abone rota analizi yapar
        /// </summary>
        /// <param name="phoneNumber">Telefon numarası</param>
        /// <param name="startDate">Başlangıç tarihi</param>
        /// <param name="endDate">Bitiş tarihi</param>
        /// <param name="projectName">Proje adı (opsiyonel)</param>
        /// <param name="communicationFilter">İletişim filtresi (Tümü, Voice, SMS, Data, Voice+SMS)</param>
        /// <param name="consolidateStayPoints">Durak noktalarını birleştir</param>
        /// <returns>Abone rota analiz sonucu</returns>
        System.Threading.Tasks.Task<SubscriberRouteAnalysis> AnalyzeSubscriberRouteAsync(string phoneNumber, System.DateTime startDate, System.DateTime endDate, string? projectName = null, string communicationFilter = "Tümü", bool consolidateStayPoints = true, System.TimeSpan? startTime = null, System.TimeSpan? endTime = null);

        /// <summary>
        /// Aboneye ait trajectory noktalarından rota analizi oluşturur (SRP)
        /// </summary>
        SubscriberRouteAnalysis BuildRouteAnalysis(string phoneNumber, string? subscriberName, System.Collections.Generic.IEnumerable<GeoTrajectoryPoint> points, System.DateTime? startDate = null, System.DateTime? endDate = null, string? projectName = null, bool consolidateStayPoints = true);
    }
}
