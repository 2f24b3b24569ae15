using GartaTro.UI.Models.Analysis;

namespace GartaTro.UI.Services.Analysis
{
    /// <summary>
    /// IMEI TAC Lookup Service interface
    /// </summary>
    public interface IImeiTacLookupService
    {
        /// <summary>
        /// IMEI'den cihaz bilgisi sorgular
        /// </summary>
        /// <param name="imei">Sorulacak IMEI</param>
        /// <returns>Cihaz bilgisi veya null</returns>
        ImeiDeviceInfo? Lookup(string imei);

        /// <summary>
        /// IMEI'den cihaz açıklamasını alır (Marka Model formatında)
        /// </summary>
        /// <param name="imei">Sorulacak IMEI</param>
        /// <returns>Cihaz açıklaması veya "Bilinmiyor" mesajı</returns>
        string GetDeviceDescription(string imei);

        /// <summary>
        /// IMEI'den cihaz kategorisi display formatını alır
        /// </summary>
        /// <param name="imei">Sorulacak IMEI</param>
        /// <returns>Kategori display metni</returns>
        string GetCategoryDisplay(string imei);

        /// <summary>
        /// Cihaz Feature Phone (Tuşlu Telefon) mu kontrol eder
        /// </summary>
        /// <param name="imei">Sorulacak IMEI</param>
        /// <returns>Feature Phone ise true</returns>
        bool IsFeaturePhone(string imei);

        /// <summary>
        /// Cihaz Smartphone mu kontrol eder
        /// </summary>
        /// <param name="imei">Sorulacak IMEI</param>
        /// <returns>Smartphone ise true</returns>
        bool IsSmartPhone(string imei);

        /// <summary>
        /// IMEI'den anomali tespiti
        /// Feature Phone + GPRS = Olası IMEI Klonlama
        /// </summary>
        /// <param name="imei">Sorulacak IMEI</param>
        /// <param name="hasGprsData">İşlem GSM kaydında GPRS verisi var mı</param>
        /// <returns>Anomali varsa true</returns>
        bool CheckCloneAnomaly(string imei, bool hasGprsData);
    }
}
