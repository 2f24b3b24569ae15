using System.Collections.Generic;

namespace GartaTro.UI.Helpers;

/// <summary>
/// Ağ analizi ilerleme ve grafik metinlerini anahtarla verir; Strings grafikteki renk adlarıdır.
/// </summary>
public static class LocalizationService
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["Common.Unknown"] = "Bilinmiyor",

        ["Radar.KayitlariYukleniyor"] = "Kayıtlar yükleniyor",
        ["Radar.VeritabaniSorgulanıyor"] = "Veritabanı sorgulanıyor",
        ["Radar.IliskiIsgaliHazirlaniyor"] = "İlişki ağı hazırlanıyor",
        ["Radar.IliskiIsgaliKuruluyor"] = "İlişki ağı kuruluyor",
        ["Radar.HazirlaniyorRapor"] = "Rapor hazırlanıyor",

        ["Service.CdrRecordsLoading"] = "Arama kayıtları veritabanından okunuyor...",
        ["Service.CandidateNumbersFound"] = "{0} aday numara bulundu",
        ["Service.ContactDataBeingParsed"] = "İletişim verileri ayrıştırılıyor...",
        ["Service.ContactGroupingInProgress"] = "Kişiler gruplanıyor...",
        ["Service.ContactRelationCreatedFormat"] = "{0} kişi ilişkisi oluşturuldu",

        ["Script.Network_HubLabel"] = "Merkez Kişi",
        ["Script.Network_BridgeLabel"] = "Köprü Kişi",
        ["Script.Network_StandardLabel"] = "Standart",
        ["Script.Network_Number"] = "Numara",
        ["Script.Network_Status"] = "Durum",
        ["Script.Network_ContactCount"] = "Temas Sayısı",
        ["Script.Network_Person"] = "kişi",
        ["Script.Network_TotalCall"] = "Toplam Arama",
        ["Script.Network_BetweennessCentrality"] = "Arasındalık Merkeziliği",
        ["Script.Network_CallCount"] = "Arama Sayısı",
        ["Script.Network_Duration"] = "Süre",
        ["Script.Network_LastCall"] = "Son Arama",
    };

    /// <summary>
    /// Anahtarın metnini döndürür; bilinmeyen anahtar olduğu gibi döner.
    /// </summary>
    public static string Tr(string key) => Texts.TryGetValue(key, out var text) ? text : key;

    /// <summary>
    /// Ağ grafiğindeki renk adları; adları (nameof) grafiğe gider, network_graph.html aynı renklere çevirir.
    /// </summary>
    public static class Strings
    {
        public const string Network_HubColor = "#E74C3C";
        public const string Network_BridgeColor = "#F39C12";
        public const string Network_NormalColor = "#2980B9";
        public const string Network_HubNodeColor = "#E74C3C";
        public const string Network_BridgeNodeColor = "#F39C12";
        public const string Network_NormalNodeColor = "#2980B9";
        public const string Network_HubBorderColor = "#922B21";
        public const string Network_BridgeBorderColor = "#AF601A";
        public const string Network_NormalBorderColor = "#1B4F72";
        public const string Network_GsmColor = "#3498DB";
        public const string Network_SmsColor = "#27AE60";
        public const string Network_MixedColor = "#8E44AD";
    }
}
