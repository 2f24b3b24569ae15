using GartaTro.UI.Models.Analysis;

namespace GartaTro.UI.Services.Analysis
{
    /// <summary>
    /// Network Contact Analiz Servisi interface
    /// 
    /// Bu servis SADECE İRTİBAT TESPİTİ ve ÇAĞRI DETAYLARI çıkarma işlevi gerçekleştirir.
    /// 
    /// Ayrıca sahip olunan analizler:
    /// - GeoTrajectoryService (Co-location, GPS route, ağ yolculuğu)
    /// - SubscriberRouteAnalysisService (Abone rota analizi)
    /// - SharedImeiAnalysisService (IMEI paylaşım zaman çizelgesi)
    /// - NetworkContactAnalysisService (Baz istasyonu paylaşımı tespiti)
    /// </summary>
    public interface INetworkContactAnalysisService
    {
        /// <summary>
        /// Network contact analizi yapar (irtibat noktaları + çağrı detayları)
        /// </summary>
        /// <param name="targetNumbers">Taranacak hedef numaralar</param>
        /// <returns>Network contact sonuçları</returns>
        System.Threading.Tasks.Task<System.Collections.Generic.List<NetworkContactResult>> AnalyzeNetworkContactsAsync(System.Collections.Generic.IEnumerable<string> targetNumbers);

        /// <summary>
        /// Network contact analizi yapar (ilerleme destekli)
        /// </summary>
        /// <param name="targetNumbers">Taranacak hedef numaralar</param>
        /// <param name="progress">İlerleme raporu için IProgress</param>
        /// <returns>Network contact sonuçları</returns>
        System.Threading.Tasks.Task<System.Collections.Generic.List<NetworkContactResult>> AnalyzeNetworkContactsAsync(System.Collections.Generic.IEnumerable<string> targetNumbers, System.IProgress<(int Progress, string Message, string DetailedDescription)>? progress);

        /// <summary>
        /// Gelişmiş network contact analizi yapar (proje, filtre, zaman aralığı ile)
        /// NetworkAnalysisViewModel'deki ProcessTargetsAsync mantığını taşır
        /// </summary>
        /// <param name="targetNumbers">Taranacak hedef numaralar</param>
        /// <param name="progress">İlerleme raporu için IProgress</param>
        /// <param name="projectName">Proje adı (filtreleme için)</param>
        /// <param name="startDate">Başlangıç tarihi</param>
        /// <param name="endDate">Bitiş tarihi</param>
        /// <param name="startTime">Başlangıç saati</param>
        /// <param name="endTime">Bitiş saati</param>
        /// <returns>Network contact sonuçları</returns>
        System.Threading.Tasks.Task<System.Collections.Generic.List<NetworkContactResult>> AnalyzeNetworkContactsAsync(System.Collections.Generic.IEnumerable<string> targetNumbers, System.IProgress<(int Progress, string Message, string DetailedDescription)>? progress, string? projectName, System.DateTime? startDate = null, System.DateTime? endDate = null, string? startTime = null, string? endTime = null);

        /// <summary>
        /// Network contact sonuçlarından vis.js için veri seti oluşturur
        /// </summary>
        /// <param name="contacts">Network contact sonuçları</param>
        /// <returns>Graf payload</returns>
        NetworkGraphPayload BuildNetworkGraphPayload(System.Collections.Generic.List<NetworkContactResult> contacts);
    }
}
