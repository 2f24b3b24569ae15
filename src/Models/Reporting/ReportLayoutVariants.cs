namespace GartaTro.UI.Models.Reporting;

/// <summary>
/// Layout variant names offered per report section. The preview windows pick a layout by words in
/// the name, so each name carries the words of the layout it stands for.
/// </summary>
public static class ReportLayoutVariants
{
    public const string Default = "Standart";

    public const string PairwiseMeetings_DigitalChronology = "Dijital Kronolojik Baz ve Olay Akışı";
    public const string PairwiseMeetings_CardBased = "9 Sütunlu Yönlü Temas Kartları (Karşı BAZ Dahil)";
    public const string PairwiseMeetings_MinimalInline = "Minimal Satır İçi İlişki Matrisi";

    public const string CommonContacts_SourceCentric = "5 Sütunlu Özet Dağılım Tablosu (Mevcut Standart)";
    public const string CommonContacts_SnlModernDetayliKart = "Kritiklik ve Öncelik Kırılımlı Detaylı Kartlar";
    public const string CommonContacts_CompactComparison = "Kompakt Çapraz Karşılaştırma Matrisi (Şüpheli Bazında Ayrı Sütunlar)";
    public const string CommonContacts_SnlModernBakirci = "Rehber Çaprazlama ve Farklı Kayıt İsmi Tespiti";

    public const string SharedImei_SnlModern = "2 Aşamalı Özet Cihaz Tablosu (Mevcut Standart)";
    public const string SharedImei_Compact = "Kompakt Hedef Abone - Cihaz Dağılım Matrisi";
    public const string SharedImei_Cards = "Kronolojik Cihaz Geçiş ve El Değiştirme Kartları";
    public const string SharedImei_Blocks = "Detaylı Sinyal ve Kullanım Dökümü Blokları";

    public const string CoLocation_AlertReport = "Kompakt Adli Uyarı Raporu (Mevcut Standart)";
    public const string CoLocation_ModernAnalyst = "Modern Analist: Yapılandırılmış Mahkeme Formatı (Aboneler Hizalı)";
    public const string CoLocation_FullAnalysis = "Tam Analiz: Olay Yeri ve Kritik Nokta Odaklı Mesafe";
    public const string CoLocation_CardBased = "Kart Bazlı Ortak BAZ Frekans Özeti";

    public const string EventTimeline_StatisticalBasic = "Kronolojik Adım Adım Güzergah Akışı (Standart Adli Çizelge)";
    public const string EventTimeline_CompactMatrix = "Sıkıştırılmış Duraklama ve Hareket Koridoru";
    public const string EventTimeline_CardMatrix = "Saatlik Eşzamanlı Karşılaştırma Matrisi (Şüpheliler Yan Yana)";
    public const string EventTimeline_TemporalAnatomy = "Olay Yeri Odaklı Kaçış ve Mesafe Güzergahı (Olay Öncesi / Anı / Sonrası)";
}
