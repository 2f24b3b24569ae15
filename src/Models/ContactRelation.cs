using System;

namespace GartaTro.UI.Models;

/// <summary>
/// Aggregated contact statistics between one source number and one target number; not a database
/// entity.
/// </summary>
public class ContactRelation
{
    /// <summary>Analizin merkezindeki ana numara</summary>
    public string SourcePhoneNumber { get; set; } = string.Empty;

    /// <summary>İletişimde bulunulan, diğer numara</summary>
    public string TargetPhoneNumber { get; set; } = string.Empty;

    /// <summary>Diğer numarayı kullanan kişinin adı soyadı (Veritabanından gelmişse)</summary>
    public string TargetFullName { get; set; }

    /// <summary>Diğer kişinin T.C. Kimlik numarası</summary>
    public string TargetIdentityNo { get; set; }

    /// <summary>Toplam Arama Sayısı</summary>
    public int TotalCallCount { get; set; }

    /// <summary>Gelen Arama Sayısı</summary>
    public int IncomingCallCount { get; set; }

    /// <summary>Giden Arama Sayısı</summary>
    public int OutgoingCallCount { get; set; }

    /// <summary>SMS Sayısı</summary>
    public int SmsCount { get; set; }

    /// <summary>Karşılıklı etkileşim sayısı (Arama + SMS)</summary>
    public int TotalInteractions => TotalCallCount + SmsCount;

    /// <summary>Toplam Konuşma Süresi (Saniye cinsinden)</summary>
    public int TotalDurationSeconds { get; set; }

    /// <summary>En Eski Görüşme Tarihi</summary>
    public DateTime? FirstContactDate { get; set; }

    /// <summary>En Son Görüşme Tarihi</summary>
    public DateTime? LastContactDate { get; set; }

    /// <summary>İletişim Şiddet Puanı (Algoritma tarafından hesaplanan ağırlıklı skor)</summary>
    public double IntensityScore { get; set; }

    /// <summary>Bu ilişkinin hangi dosyada/dosyalarda geçtiği</summary>
    public string FileName { get; set; }

    /// <summary>Kaydın tipi (Gelen/Giden Arama, SMS …)</summary>
    public string Relationship { get; set; }

    /// <summary>Kaydın geldiği proje ve o projenin sorgulanan numarası</summary>
    public int? ProjectId { get; set; }
    public string? ProjectNumber { get; set; }

    /// <summary>Boş ya da yer tutucu olmayan ilk ismi döndürür; hiçbiri yoksa null.</summary>
    public static string FirstValidName(params string[] names) =>
        names.FirstOrDefault(n => !GartaTro.UI.Services.ContactAnalysis.SubscriberLookupService.IsPlaceholderName(n))?.Trim();

    /// <summary>İsmi bilinmeyen bir numara için gösterilecek ad.</summary>
    public static string GetSubscriberNameFallback(string number) =>
        string.IsNullOrWhiteSpace(number) ? null : "Kayıt Bulunamadı";
}
