using System;

namespace GartaTro.UI.Models.ContactAnalysis;

/// <summary>
/// Pairs the two subscribers' records for one call time; either side may be null, and when both are
/// null neither HasBothDirections nor IsOneWay is true.
/// </summary>
public class MatchedContactRecord
{
    /// <summary>
    /// Görüşme tarihi ve saati
    /// </summary>
    public DateTime CallDateTime { get; set; }

    /// <summary>
    /// Format: "dd.MM.yyyy - HH:mm"
    /// </summary>
    public string DateTimeDisplay => CallDateTime.ToString("dd.MM.yyyy - HH:mm");

    /// <summary>
    /// 1. görüşme detayı (Subscriber1'e ait) - Giden (Y) veya Gelen (N)
    /// </summary>
    public MutualContactRecord? Record1 { get; set; }

    /// <summary>
    /// 2. görüşme detayı (Subscriber2'ye ait) - Giden (Y) veya Gelen (N)
    /// </summary>
    public MutualContactRecord? Record2 { get; set; }

    /// <summary>
    /// Her iki tarafta da kayıt var mı?
    /// </summary>
    public bool HasBothDirections => Record1 != null && Record2 != null;

    /// <summary>
    /// Sadece bir tarafta kayıt var mı?
    /// </summary>
    public bool IsOneWay => (Record1 == null && Record2 != null) || (Record1 != null && Record2 == null);
}
