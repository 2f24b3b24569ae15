namespace GartaTro.UI.Models.Analysis;

/// <summary>
/// IMEI zaman çizelgesi giriş noktası.
/// Aynı IMEI numarasının kaç farklı SIM kartta kullanıldığı ve ne zaman.
/// </summary>
public class ImeiTimelineEntry
{
    /// <summary>IMEI numarası (TAC modeliyle eşleşen cihaz).</summary>
    public string IMEI { get; set; } = string.Empty;

    /// <summary>Bu IMEI'yi kullanan telefon numarası.</summary>
    public string PhoneNumber { get; set; } = string.Empty;

    /// <summary>Analiz edilen numara sahibi ad-soyad.</summary>
    public string UserFullName { get; set; } = string.Empty;

    /// <summary>Kullanım tarihi (ISO formatlı, ör. "2026-05-15 14:30").</summary>
    public string UsageDate { get; set; } = string.Empty;

    /// <summary>Olay tipi: ARAMA, SMS, LOCATION, INTERNET.</summary>
    public string? EventType { get; set; }

    /// <summary>Diğer taraf numarası (aranan/aranan kişi).</summary>
    public string? OtherNumber { get; set; }

    /// <summary>Diğer taraf ad-soyad (rehberden).</summary>
    public string? OtherFullName { get; set; }

    /// <summary>UsageDate'in tarih-saat hâli (sıralama için; ayrıştırılamazsa null).</summary>
    public DateTime? UsageDateDateTime =>
        GartaTro.UI.Helpers.ProjectDateHelper.TryParseDateTime(UsageDate, out var d) ? d : null;

    /// <summary>Kullanım saati (aynı tarihli girdiler için ikincil sıralama).</summary>
    public TimeSpan? Time => UsageDateDateTime?.TimeOfDay;

    /// <summary>Olay tarihi (aynı UsageDate, property adı uyumluluğu için).</summary>
    public string EventDate => UsageDate;

    /// <summary>SIM kartı bilgisi (numara + sahip).</summary>
    public string OtherParty =>
        string.IsNullOrWhiteSpace(OtherFullName)
            ? OtherNumber ?? "–"
            : $"{OtherFullName} ({OtherNumber})";

    /// <summary>Telefon numarası + sahibi bilgi gösterimi.</summary>
    public string DisplayPhoneNumber =>
        !string.IsNullOrWhiteSpace(UserFullName) && UserFullName != "–" && UserFullName != "-"
            ? $"{UserFullName} ({PhoneNumber})"
            : PhoneNumber;

    /// <summary>Cihaz açıklaması (ör. "Apple iPhone 15").</summary>
    public string? DeviceDescription { get; set; }

    /// <summary>Cihaz kategorisi (ör. "Akıllı Telefon").</summary>
    public string? DeviceCategoryDisplay { get; set; }
}
