using System;

namespace GartaTro.UI.Models.Analysis;

/// <summary>
/// Zaman tünelinde tek bir satır (arama, mesaj veya internet oturumu). Metin alanları tabloda
/// gösterildiği gibi tutulur; sıralama DateObj ile yapılır.
/// </summary>
public class TimelineRecord
{
    /// <summary>
    /// Ayrıştırılmış tarih; DateString kaynaktaki metni tutar.
    /// </summary>
    public DateTime? DateObj { get; set; }
    public string DateString { get; set; } = string.Empty;

    /// <summary>Dışa aktarımların okuduğu ad; DateObj ile aynıdır.</summary>
    public DateTime? Timestamp => DateObj;

    public string SubscriberName { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string RecordType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string DurationOrSize { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string BaseStation { get; set; } = string.Empty;
    public string? City { get; set; }
    public string? District { get; set; }
    public string? Mahalle { get; set; }

    /// <summary>Analiz edilen abone adı (dışa aktarımda gruplama için).</summary>
    public string? AnalyzedSubscriberName { get; set; }
}
