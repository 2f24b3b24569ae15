using GartaTro.UI.Models.Analysis;

namespace GartaTro.UI.Services.Analysis
{
    /// <summary>
    /// Ortak IMEI Analiz Servisi interface
    /// Aynı IMEI\'yi kullanan numaraları tespit eder ve timeline oluşturur
    /// </summary>
    public interface ISharedImeiAnalysisService
    {
        /// <summary>
        /// Projedeki ortak IMEI\'leri tespit eder
        /// Aynı IMEI\'yi kullanan numaraları gruplar
        /// </summary>
        /// <param name="projectName">Proje adı (opsiyonel)</param>
        /// <returns>Paylaşılan IMEI sonuçları</returns>
        System.Threading.Tasks.Task<System.Collections.Generic.List<SharedImeiResult>> AnalyzeSharedImeisAsync(string? projectName = null);

        /// <summary>
        /// Ortak IMEI analizi yapar (ilerleme destekli)
        /// </summary>
        /// <param name="projectName">Proje adı (opsiyonel)</param>
        /// <param name="progress">İlerleme raporu için IProgress</param>
        /// <returns>Paylaşılan IMEI sonuçları</returns>
        System.Threading.Tasks.Task<System.Collections.Generic.List<SharedImeiResult>> AnalyzeSharedImeisAsync(string? projectName, System.IProgress<(int Progress, string Message, string DetailedDescription)>? progress);

        /// <summary>
        /// Belirli bir IMEI için timeline oluşturur
        /// Hangi numara hangi tarihte o IMEI\'yi kullanmış
        /// </summary>
        /// <param name="imei">IMEI</param>
        /// <param name="projectName">Proje adı (opsiyonel)</param>
        /// <returns>Timeline girdileri</returns>
        System.Threading.Tasks.Task<System.Collections.Generic.List<ImeiTimelineEntry>> GetImeiTimelineAsync(string imei, string? projectName = null);

        /// <summary>
        /// Belirli bir IMEI için timeline oluşturur (maksimum kayıt limiti ile)
        /// </summary>
        /// <param name="imei">IMEI numarası</param>
        /// <param name="projectName">Proje adı (opsiyonel)</param>
        /// <param name="maxRecordsPerUser">Kullanıcı başına maksimum kayıt</param>
        /// <returns>Timeline listesi</returns>
        System.Threading.Tasks.Task<System.Collections.Generic.List<ImeiTimelineEntry>> GetImeiTimelineAsync(string imei, string? projectName, int maxRecordsPerUser);

        /// <summary>
        /// Belirli bir IMEI için timeline oluşturur (progress callback ile)
        /// </summary>
        /// <param name="imei">IMEI numarası</param>
        /// <param name="projectName">Proje adı (opsiyonel)</param>
        /// <param name="progress">İlerleme raporlama</param>
        /// <returns>Timeline listesi</returns>
        System.Threading.Tasks.Task<System.Collections.Generic.List<ImeiTimelineEntry>> GetImeiTimelineAsync(string imei, string? projectName, System.IProgress<(int Progress, string Message, string DetailedDescription)>? progress);

        /// <summary>
        /// Belirli bir IMEI için timeline oluşturur (progress ve limit ile)
        /// </summary>
        /// <param name="imei">IMEI numarası</param>
        /// <param name="projectName">Proje adı (opsiyonel)</param>
        /// <param name="progress">İlerleme raporlama</param>
        /// <param name="maxRecordsPerUser">Kullanıcı başına maksimum kayıt</param>
        /// <returns>Timeline listesi</returns>
        System.Threading.Tasks.Task<System.Collections.Generic.List<ImeiTimelineEntry>> GetImeiTimelineAsync(string imei, string? projectName, System.IProgress<(int Progress, string Message, string DetailedDescription)>? progress, int maxRecordsPerUser);

        /// <summary>
        /// Birden fazla IMEI için toplu timeline oluşturur
        /// </summary>
        /// <param name="imeis">IMEI\'ler</param>
        /// <param name="projectName">Proje adı (opsiyonel)</param>
        /// <param name="maxRecordsPerUser">Kullanıcı başına maksimum kayıt</param>
        /// <returns>IMEI -> Timeline mapping</returns>
        System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ImeiTimelineEntry>>> GetImeiTimelinesBatchAsync(System.Collections.Generic.IEnumerable<string> imeis, string? projectName = null, int maxRecordsPerUser = 100);
    }
}
