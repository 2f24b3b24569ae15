using System.Collections.Generic;
using App.Strings;

namespace GartaTro.UI.Models.Analysis
{
    /// <summary>
    /// Ortak numara raporu için tek satır sonuç modeli.
    /// </summary>
    public class CommonContactReportItem
    {
        /// <summary>
        /// Ortak iletişim kurulan telefon numarası.
        /// </summary>
        public string PhoneNumber { get; set; } = string.Empty;
        /// <summary>
        /// Telefon numarasının veritabanından çözülen ad-soyadı.
        /// </summary>
        public string FullName { get; set; } = string.Empty;
        /// <summary>
        /// Numaranın tüm hedef abonelerde toplam görülme sayısı.
        /// </summary>
        public int TotalCalls { get; set; } = 0;
        /// <summary>
        /// Numaranın görüldüğü hedef aboneli sayısı.
        /// </summary>
        public int MatchingSubscriberCount { get; set; } = 0;
        /// <summary>
        /// Hangi abonelde kaç işlem görüldüğünü gösteren ayrıntı metni.
        /// </summary>
        public string ContactDetails { get; set; } = string.Empty;
        
        /// <summary>
        /// Abone bazında işlem sayıları.
        /// </summary>
        public Dictionary<string, int> SubscriberCallCounts { get; set; } = [];

        /// <summary>
        /// Öncelik seviyesi.
        /// </summary>
        public string PriorityLevel { get; set; } = StringTable.ndt();

        /// <summary>
        /// Çapraz referans notu.
        /// </summary>
        public string? CrossReferenceNote { get; set; } = StringTable.CachedString674();

        /// <summary>
        /// Abone bazında kayıtlı isimler.
        /// </summary>
        public Dictionary<string, string> SavedNamesBySubscriber { get; set; } = [];

        /// <summary>
        /// PDF raporunun ortak numara tablolarındaki ilk/son temas ve saat dağılımı hücreleri; toplu
        /// analiz bunları hesaplamaz, boş kalırlar.
        /// </summary>
        public string FirstTimestampFormatted { get; set; } = string.Empty;
        public string LastTimestampFormatted { get; set; } = string.Empty;
        public string CallHourDistributionSummary { get; set; } = string.Empty;
    }
}
