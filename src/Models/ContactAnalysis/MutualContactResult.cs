/*
 * Carries the result of comparing two numbers: each side's subscriber and records, plus matches
 * grouped by call time. The totals are set by callers, not computed from the lists.
 */
using System;
using System.Collections.Generic;

namespace GartaTro.UI.Models.ContactAnalysis;

public class MutualContactResult
{
    public string PhoneNumber1 { get; set; } = string.Empty;
    public string PhoneNumber2 { get; set; } = string.Empty;
    public Subscriber? Subscriber1 { get; set; }
    public Subscriber? Subscriber2 { get; set; }
    /// <summary>
    /// Both lists start empty, so consumers can iterate them without null checks.
    /// </summary>
    public List<MutualContactRecord> RecordsFromSubscriber1 { get; set; } = new List<MutualContactRecord>();
    public List<MutualContactRecord> RecordsFromSubscriber2 { get; set; } = new List<MutualContactRecord>();

    /// <summary>
    /// Eşleşmiş görüşmeler - Görüşme tarihi/saati bazlı gruplandırılmış
    /// </summary>
    public List<MatchedContactRecord> MatchedRecords { get; set; } = new List<MatchedContactRecord>();

    public int TotalCallCount { get; set; }
    public TimeSpan TotalDuration { get; set; }
}
