/*
 * Carries the shared-IMEI analysis results for the report. Each SharedImeiOverlap holds one IMEI,
 * the numbers that used it and their per-number usage counts. It also keeps a detail row for each
 * use, transition rows, and the badge and summary texts derived from these.
 */
using System.Collections.Generic;

namespace GartaTro.UI.Models.Analysis;

public class SharedImeiDetailTableItem
{
    public string DateText { get; set; } = string.Empty;
    public string SubscriberInfo { get; set; } = string.Empty;  // Kim kullandı (Ad, Soyad, Numara)
    public string PhoneNumber { get; set; } = string.Empty;  // Hangi numara
    public string Imei { get; set; } = string.Empty;
}

public class SharedImeiTransitionItem
{
    public string IMEI { get; set; } = string.Empty;
    public string UserInfo { get; set; } = string.Empty;  // Ad, Soyad, Numara
    public string PhoneNumber { get; set; } = string.Empty;
    public string FirstDate { get; set; } = string.Empty;
    public string LastDate { get; set; } = string.Empty;
    public int UsageCount { get; set; }
    public string StatusNote { get; set; } = string.Empty;
}

public class SharedImeiOverlap
{
    public string IMEI { get; set; } = string.Empty;
    /// <summary>
    /// UsingSubscribersSummary joins these in list order with ", ", so an empty list gives an empty
    /// string.
    /// </summary>
    public List<string> ConsumingNumbers { get; set; } = new();
    public int TotalUsageCount { get; set; }
    public List<SharedImeiDetailTableItem> UsageRecords { get; set; } = new();
    public bool IsInterSubscriber { get; set; }
    public int TargetSubscriberCount { get; set; }
    /// <summary>
    /// Scope keeps its intra-subscriber default unless set.
    /// </summary>
    public string Scope { get; set; } = Strings.SharedImeiAnalysis_ScopeIntraSubscriber;
    /// <summary>
    /// ScopeBadge depends only on IsInterSubscriber, not on Scope, so the two can disagree when
    /// only one of them is set.
    /// </summary>
    public string ScopeBadge => IsInterSubscriber ? Strings.SharedImeiAnalysis_ScopeCrossSubscriber : Strings.SharedImeiAnalysis_ScopeSubscriberSet;
    public string FirstUsageDate { get; set; } = string.Empty;
    public string LastUsageDate { get; set; } = string.Empty;
    public string TransitionType { get; set; } = Strings.SharedImeiAnalysis_TransitionShared;
    public Dictionary<string, int> UsageCountByNumber { get; set; } = new();
    public List<SharedImeiTransitionItem> Transitions { get; set; } = new();
    /// <summary>The numbers that used this IMEI, as the PDF report's shared-IMEI tables list them.</summary>
    public string UsingSubscribersSummary => string.Join(", ", ConsumingNumbers);
}
