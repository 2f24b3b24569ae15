using System;

namespace GartaTro.UI.Models.Analysis;

/// <summary>
/// Kronolojik zaman tünelinde bir kayıt (arama, mesaj veya internet oturumu).
/// </summary>
public class TimelineRecord
{
    public DateTime? DateObj { get; set; }
    public string DateString { get; set; } = string.Empty;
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
}
