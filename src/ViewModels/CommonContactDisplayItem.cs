using System;

namespace GartaTro.UI.ViewModels;

/// <summary>
/// Ortak rehber analizinde en az iki abonenin görüştüğü numara satırı.
/// </summary>
public class CommonContactDisplayItem
{
    public long Id { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public int TotalCalls { get; set; }
    public double TotalDurationHours { get; set; }
    public int MatchingSubscriberCount { get; set; }
    public string CallDetails { get; set; } = string.Empty;
    public DateTime? DateTime { get; set; }
    public string? Name { get; set; }
    public string? OtherPartyName { get; set; }
    public string? OtherPartyNumber { get; set; }
    public string? BaseStationAddress { get; set; }

    /// <summary>
    /// Like CommonBaseStationDisplayItem: 2 gives "2 Abone".
    /// </summary>
    public string MatchingSubscriberCountDisplay => $"{MatchingSubscriberCount} Abone";
}
