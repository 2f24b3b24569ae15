using App.Strings;
using GartaTro.UI.Models.ContactAnalysis;
using System.Collections.Generic;

namespace GartaTro.UI.Models.Analysis;

/// <summary>
/// İki numara arasındaki tüm iletişimi özetler.
/// </summary>
public class PairwiseCommunication
{
    /// <summary>
    /// A Numarası (iletişimi başlatan)
    /// </summary>
    public string NumberA { get; set; } = string.Empty;

    /// <summary>
    /// A Numarası sahibi
    /// </summary>
    public string NameA { get; set; } = string.Empty;

    /// <summary>
    /// B Numarası (iletişimi alan)
    /// </summary>
    public string NumberB { get; set; } = string.Empty;

    /// <summary>
    /// B Numarası sahibi
    /// </summary>
    public string NameB { get; set; } = string.Empty;

    /// <summary>
    /// Toplam görüşme sayısı (her iki yönde)
    /// </summary>
    public int TotalCalls { get; set; }

    /// <summary>
    /// Toplam SMS sayısı (her iki yönde)
    /// </summary>
    public int TotalSms { get; set; }

    /// <summary>
    /// Toplam konuşma süresi
    /// </summary>
    public string TotalDuration { get; set; } = Strings.PairwiseCommunication_ZeroDuration;

    // A'dan B'ye
    public int CallsAtoB { get; set; }
    /// <summary>
    /// Raw seconds are kept beside the display text; nothing here keeps the two in step, so whoever
    /// sets one must set the other.
    /// </summary>
    public long DurationAtoBSeconds { get; set; }
    /// <summary>
    /// Starts as the same shared placeholder string that LocationText falls back to, until a
    /// duration is formatted in.
    /// </summary>
    public string DurationAtoBText { get; set; } = StringTable.CachedString674();
    public int SmsAtoB { get; set; }

    // B'den A'ya
    public int CallsBtoA { get; set; }
    /// <summary>
    /// Mirrors the A-to-B fields for the opposite direction. TotalCalls and TotalSms are meant to
    /// cover both directions but are not computed from these fields.
    /// </summary>
    public long DurationBtoASeconds { get; set; }
    public string DurationBtoAText { get; set; } = StringTable.CachedString674();
    public int SmsBtoA { get; set; }

    /// <summary>
    /// Cells of the PDF report's pairwise table; the collective analysis does not split contacts by
    /// time of day, so the day and night cells stay empty.
    /// </summary>
    public string DaytimeSymbol { get; set; } = string.Empty;
    public string NighttimeSymbol { get; set; } = string.Empty;
    public string TotalContactSymbol => (TotalCalls + TotalSms).ToString();
}

/// <summary>
/// İki numara arasındaki iletişim kayıtlarının detaylı raporu
/// </summary>
public class DetailedPairwiseReport
{
    /// <summary>
    /// A Numarası
    /// </summary>
    public string NumberA { get; set; } = string.Empty;

    /// <summary>
    /// A Numarası sahibi
    /// </summary>
    public string NameA { get; set; } = string.Empty;

    /// <summary>
    /// B Numarası
    /// </summary>
    public string NumberB { get; set; } = string.Empty;

    /// <summary>
    /// B Numarası sahibi
    /// </summary>
    public string NameB { get; set; } = string.Empty;

    /// <summary>
    /// İletişim kayıtları
    /// </summary>
    public List<MatchedContactRecord> Records { get; set; } = new List<MatchedContactRecord>();
}
