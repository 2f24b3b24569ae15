/*
 * Holds the editable settings of one report section and keeps its layout variant and column list
 * consistent with the section type. The CommunityToolkit source generator turns each
 * [ObservableProperty] field into a public property that raises change notifications. Construction
 * and EnsureDefaultColumns run the same chain: EnsureDefaultVariants picks the allowed layout list
 * and repairs an unknown variant, GetDefaultColumnsForType supplies fresh columns when none exist,
 * and NormalizeColumnIndices renumbers them. The move methods and any edit to Columns rely on that
 * renumbering, so the column OrderIndex values stay 1..n in list order. Clone gives an independent
 * copy that can be edited and then discarded or kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using App.Strings;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GartaTro.UI.Models.Reporting;

public partial class ReportSectionItem : ObservableObject
{
    /// <summary>
    /// Allowed layouts for pairwise meeting sections. The first entry is also the fallback that
    /// EnsureDefaultVariants assigns when no keyword matches. These static lists are shared by
    /// every instance, so EnsureDefaultVariants hands out copies made with ToList rather than the
    /// lists themselves.
    /// </summary>
    public static readonly List<string> PairwiseVariantOptions = new List<string>
    {
        StringTable.CachedString726(),
        ReportLayoutVariants.PairwiseMeetings_DigitalChronology,
        ReportLayoutVariants.PairwiseMeetings_CardBased,
        ReportLayoutVariants.PairwiseMeetings_MinimalInline
    };

    /// <summary>
    /// Allowed layouts for the section type compared against StringTable.GetString298(); the first
    /// entry is the fallback when no keyword matches.
    /// </summary>
    public static readonly List<string> CommonContactsVariantOptions = new List<string>
    {
        ReportLayoutVariants.CommonContacts_SourceCentric,
        ReportLayoutVariants.CommonContacts_SnlModernDetayliKart,
        ReportLayoutVariants.CommonContacts_CompactComparison,
        ReportLayoutVariants.CommonContacts_SnlModernBakirci
    };

    /// <summary>
    /// Allowed layouts for shared IMEI sections; the first entry is the fallback when no keyword
    /// matches.
    /// </summary>
    public static readonly List<string> SharedImeiVariantOptions = new List<string>
    {
        ReportLayoutVariants.SharedImei_SnlModern,
        ReportLayoutVariants.SharedImei_Compact,
        ReportLayoutVariants.SharedImei_Cards,
        ReportLayoutVariants.SharedImei_Blocks
    };

    /// <summary>
    /// Allowed layouts for co-location sections; the first entry is the fallback when no keyword
    /// matches.
    /// </summary>
    public static readonly List<string> CoLocationVariantOptions = new List<string>
    {
        ReportLayoutVariants.CoLocation_AlertReport,
        ReportLayoutVariants.CoLocation_ModernAnalyst,
        ReportLayoutVariants.CoLocation_FullAnalysis,
        ReportLayoutVariants.CoLocation_CardBased
    };

    /// <summary>
    /// Allowed layouts for event timeline sections; the first entry is the fallback when no keyword
    /// matches.
    /// </summary>
    public static readonly List<string> EventTimelineVariantOptions = new List<string>
    {
        ReportLayoutVariants.EventTimeline_StatisticalBasic,
        ReportLayoutVariants.EventTimeline_CompactMatrix,
        ReportLayoutVariants.EventTimeline_CardMatrix,
        ReportLayoutVariants.EventTimeline_TemporalAnatomy
    };

    [ObservableProperty]
    private string id;

    [ObservableProperty]
    private string sectionType;

    [ObservableProperty]
    private string title;

    [ObservableProperty]
    private string description;

    [ObservableProperty]
    private string introductoryText;

    [ObservableProperty]
    private string concludingText;

    [ObservableProperty]
    private bool isEnabled;

    [ObservableProperty]
    private int orderIndex;

    [ObservableProperty]
    private string layoutVariant;

    [ObservableProperty]
    private List<string> availableVariants;

    [ObservableProperty]
    private ObservableCollection<ReportColumnConfig> columns;

    public ReportSectionItem()
    {
        // Every string starts empty rather than null, and Columns starts as an empty collection.
        // Code that calls EnsureDefaultColumns later therefore gets defaults filled in instead of
        // a null check failing.
        Id = string.Empty;
        SectionType = string.Empty;
        Title = string.Empty;
        Description = string.Empty;
        IntroductoryText = string.Empty;
        ConcludingText = string.Empty;
        IsEnabled = true;
        LayoutVariant = ReportLayoutVariants.Default;
        AvailableVariants = new List<string> { ReportLayoutVariants.Default };
        Columns = new ObservableCollection<ReportColumnConfig>();
    }

    public ReportSectionItem(
        string id,
        string sectionType,
        string title,
        string description,
        int orderIndex,
        string defaultVariant,
        List<string> availableVariants,
        string introductoryText = "",
        string concludingText = "",
        IEnumerable<ReportColumnConfig>? columns = null)
    {
        // Sets the same baseline as the parameterless constructor before the arguments are
        // applied. As a result, Columns is a usable empty collection when the no-columns branch
        // below calls EnsureDefaultColumns.
        Id = string.Empty;
        SectionType = string.Empty;
        Title = string.Empty;
        Description = string.Empty;
        IntroductoryText = string.Empty;
        ConcludingText = string.Empty;
        IsEnabled = true;
        LayoutVariant = ReportLayoutVariants.Default;
        AvailableVariants = new List<string> { ReportLayoutVariants.Default };
        Columns = new ObservableCollection<ReportColumnConfig>();

        Id = id;
        SectionType = sectionType;
        Title = title;
        Description = description;
        OrderIndex = orderIndex;
        LayoutVariant = defaultVariant;
        // The caller's list is stored as given, not copied. It is replaced only if
        // EnsureDefaultVariants later runs for a recognized section type.
        AvailableVariants = availableVariants;
        IntroductoryText = introductoryText;
        ConcludingText = concludingText;
        IsEnabled = true;

        // When columns are supplied they are only renumbered, and EnsureDefaultVariants is not run
        // on this path. When columns are omitted, EnsureDefaultColumns also normalizes the
        // variants and fills in the type's default columns.
        if (columns != null)
        {
            Columns = new ObservableCollection<ReportColumnConfig>(columns);
            NormalizeColumnIndices();
        }
        else
        {
            EnsureDefaultColumns();
        }
    }

    /// <summary>
    /// Without forceReset, existing columns are kept and only renumbered, so user edits survive.
    /// With forceReset, or when the list is empty, the collection is cleared and refilled from
    /// GetDefaultColumnsForType(SectionType).
    /// </summary>
    public void EnsureDefaultColumns(bool forceReset = false)
    {
        // Runs first so the variant list matches the current SectionType even when the columns are
        // left as they are.
        EnsureDefaultVariants();

        if (Columns == null)
        {
            Columns = new ObservableCollection<ReportColumnConfig>();
        }

        if (Columns.Count > 0 && !forceReset)
        {
            NormalizeColumnIndices();
            return;
        }

        var defaults = GetDefaultColumnsForType(SectionType);
        // Clears and refills the existing collection instead of assigning a new one, so anything
        // bound to this ObservableCollection instance sees the reset as collection-change events.
        Columns.Clear();
        foreach (var col in defaults)
        {
            Columns.Add(col);
        }
        
        NormalizeColumnIndices();
    }

    /// <summary>
    /// For the five recognized section types, installs a private copy of that type's allowed
    /// variants. If LayoutVariant is blank or not in the list, it maps the value to an allowed one
    /// by case-sensitive substring checks tested in order, where the first match wins and the
    /// list's first entry is the fallback. A value that is already in the list is kept unchanged.
    /// Any other section type leaves both AvailableVariants and LayoutVariant as they were.
    /// </summary>
    public void EnsureDefaultVariants()
    {
        if (SectionType == ReportSectionTypes.PairwiseMeetings)
        {
            AvailableVariants = PairwiseVariantOptions.ToList();
            if (string.IsNullOrWhiteSpace(LayoutVariant) || !AvailableVariants.Contains(LayoutVariant))
            {
                // Example: a stale value containing "kart" but none of the first branch's keywords
                // becomes PairwiseMeetings_CardBased. A null or blank value skips every keyword
                // test and falls through to the first option.
                if (LayoutVariant != null && (LayoutVariant.Contains("matris") || LayoutVariant.Contains(StringTable.CachedString729()) || LayoutVariant.Contains(StringTable.CachedString730())))
                    LayoutVariant = ReportLayoutVariants.PairwiseMeetings_DigitalChronology;
                else if (LayoutVariant != null && LayoutVariant.Contains("kart"))
                    LayoutVariant = ReportLayoutVariants.PairwiseMeetings_CardBased;
                else if (LayoutVariant != null && LayoutVariant.Contains("inline"))
                    LayoutVariant = ReportLayoutVariants.PairwiseMeetings_MinimalInline;
                else
                    LayoutVariant = StringTable.CachedString726();
            }
        }
        else if (SectionType == StringTable.GetString298())
        {
            AvailableVariants = CommonContactsVariantOptions.ToList();
            if (string.IsNullOrWhiteSpace(LayoutVariant) || !AvailableVariants.Contains(LayoutVariant))
            {
                // The branches are tested in order, so a value such as "compact_kart" matches
                // "kart" here before the "compact" branch is ever reached, and resolves to the
                // detailed card layout.
                if (LayoutVariant != null
                    && (LayoutVariant.Contains("kart")
                    || LayoutVariant.Contains("detayli")))
                {
                    LayoutVariant = ReportLayoutVariants.CommonContacts_SnlModernDetayliKart;
                }
                else if (LayoutVariant != null
                    && (LayoutVariant.Contains("compact")
                    || LayoutVariant.Contains("karsilastirma")
                    || LayoutVariant.Contains("comparison")))
                {
                    LayoutVariant = ReportLayoutVariants.CommonContacts_CompactComparison;
                }
                else if (LayoutVariant != null
                    && (LayoutVariant.Contains("snl_modern_bakirci")
                    || LayoutVariant.Contains("modern_bakirci")
                    || LayoutVariant.Contains("bakirci")))
                {
                    LayoutVariant = ReportLayoutVariants.CommonContacts_SnlModernBakirci;
                }
                else
                {
                    LayoutVariant = ReportLayoutVariants.CommonContacts_SourceCentric;
                }
            }
        }
        else if (SectionType == ReportSectionTypes.SharedImei)
        {
            AvailableVariants = SharedImeiVariantOptions.ToList();
            if (string.IsNullOrWhiteSpace(LayoutVariant) || !AvailableVariants.Contains(LayoutVariant))
            {
                // Example: "excel_export" contains "excel", so it resolves to SharedImei_Compact.
                // A value matching nothing, such as "x", falls back to SharedImei_SnlModern.
                if (LayoutVariant != null && (LayoutVariant.Contains("compact") || LayoutVariant.Contains("tablo") || LayoutVariant.Contains("excel")))
                    LayoutVariant = ReportLayoutVariants.SharedImei_Compact;
                else if (LayoutVariant != null && LayoutVariant.Contains("kart"))
                    LayoutVariant = ReportLayoutVariants.SharedImei_Cards;
                else if (LayoutVariant != null && (LayoutVariant.Contains("blok") || LayoutVariant.Contains("block") || LayoutVariant.Contains("dosya")))
                    LayoutVariant = ReportLayoutVariants.SharedImei_Blocks;
                else
                    LayoutVariant = ReportLayoutVariants.SharedImei_SnlModern;
            }
        }
        else if (SectionType == ReportSectionTypes.CoLocation)
        {
            AvailableVariants = CoLocationVariantOptions.ToList();
            if (string.IsNullOrWhiteSpace(LayoutVariant) || !AvailableVariants.Contains(LayoutVariant))
            {
                // "modern" is checked first, so a value such as "modern_card" becomes
                // CoLocation_ModernAnalyst rather than CoLocation_CardBased.
                if (LayoutVariant != null && (LayoutVariant.Contains("modern") || LayoutVariant.Contains("analyst") || LayoutVariant.Contains("analist")))
                    LayoutVariant = ReportLayoutVariants.CoLocation_ModernAnalyst;
                else if (LayoutVariant != null && (LayoutVariant.Contains("timeline") || LayoutVariant.Contains("detay") || LayoutVariant.Contains("full")))
                    LayoutVariant = ReportLayoutVariants.CoLocation_FullAnalysis;
                else if (LayoutVariant != null && (LayoutVariant.Contains("kart") || LayoutVariant.Contains("card")))
                    LayoutVariant = ReportLayoutVariants.CoLocation_CardBased;
                else
                    LayoutVariant = ReportLayoutVariants.CoLocation_AlertReport;
            }
        }
        else if (SectionType == ReportSectionTypes.EventTimeline)
        {
            AvailableVariants = EventTimelineVariantOptions.ToList();
            if (string.IsNullOrWhiteSpace(LayoutVariant) || !AvailableVariants.Contains(LayoutVariant))
            {
                // The card check comes before the timeline check, so "card_timeline" resolves to
                // EventTimeline_CardMatrix. Both "sütun" and "sutun" are listed because Contains
                // compares characters exactly.
                if (LayoutVariant != null && (LayoutVariant.Contains("kompakt") || LayoutVariant.Contains("compact")))
                    LayoutVariant = ReportLayoutVariants.EventTimeline_CompactMatrix;
                else if (LayoutVariant != null && (LayoutVariant.Contains("kart") || LayoutVariant.Contains("sütun") || LayoutVariant.Contains("sutun") || LayoutVariant.Contains("card")))
                    LayoutVariant = ReportLayoutVariants.EventTimeline_CardMatrix;
                else if (LayoutVariant != null && (LayoutVariant.Contains("temporal") || LayoutVariant.Contains("detay") || LayoutVariant.Contains("timeline") || LayoutVariant.Contains("anatom")))
                    LayoutVariant = ReportLayoutVariants.EventTimeline_TemporalAnatomy;
                else
                    LayoutVariant = ReportLayoutVariants.EventTimeline_StatisticalBasic;
            }
        }
    }

    /// <summary>
    /// Rewrites each column's OrderIndex to its 1-based position. For example, three columns get 1,
    /// 2 and 3 whatever their earlier values were. Every method that adds, replaces or moves
    /// columns calls this afterwards.
    /// </summary>
    public void NormalizeColumnIndices()
    {
        if (Columns == null) return;
        for (int i = 0; i < Columns.Count; i++)
        {
            Columns[i].OrderIndex = i + 1;
        }
    }

    /// <summary>
    /// Returns false without changing anything when Columns is null, when the column is absent
    /// (IndexOf gives -1) or when it is already first.
    /// </summary>
    public bool MoveColumnUp(ReportColumnConfig column)
    {
        if (Columns == null) return false;
        int index = Columns.IndexOf(column);
        if (index <= 0) return false;

        // ObservableCollection.Move raises a single move notification. Example: the column at
        // index 2 moves to index 1, and renumbering then gives it OrderIndex 2 and gives the
        // displaced column OrderIndex 3.
        Columns.Move(index, index - 1);
        NormalizeColumnIndices();
        return true;
    }

    public bool MoveColumnDown(ReportColumnConfig column)
    {
        if (Columns == null) return false;
        int index = Columns.IndexOf(column);
        // Rejects columns that are missing (index -1) or already last (index Count - 1). With
        // three columns, only indexes 0 and 1 can move down.
        if (index < 0 || index >= Columns.Count - 1) return false;

        Columns.Move(index, index + 1);
        NormalizeColumnIndices();
        return true;
    }

    /// <summary>
    /// Builds a new list of new ReportColumnConfig objects on every call, so callers may edit or
    /// store the result without affecting other sections. In each list the final constructor
    /// argument counts up from 1 in list order, matching what NormalizeColumnIndices would assign.
    /// </summary>
    public static List<ReportColumnConfig> GetDefaultColumnsForType(string sectionType)
    {
        switch (sectionType)
        {
            case ReportSectionTypes.WordCloud:
                return new List<ReportColumnConfig>
                {
                    new ReportColumnConfig(Strings.Config_Col_Word, Strings.Config_Col_Word, true, 180, ReportColumnKeys.Location, 1),
                    new ReportColumnConfig(Strings.Config_Col_Count, Strings.Config_Col_Count, true, 350, ReportColumnKeys.Location, 2)
                };
            case ReportSectionTypes.TopLocations:
                return new List<ReportColumnConfig>
                {
                    new ReportColumnConfig(StringTable.GetString93(), Strings.Config_Col_Label, true, 380, ReportColumnKeys.Location, 1),
                    new ReportColumnConfig(Strings.Config_Col_Count, Strings.Config_Col_Count, true, 80, ReportColumnKeys.Count, 2)
                };
            case ReportSectionTypes.TopCalledNumbers:
                return new List<ReportColumnConfig>
                {
                    new ReportColumnConfig(Strings.Config_Col_Count, Strings.Config_Col_Count, true, 80, ReportColumnKeys.Count, 1),
                    new ReportColumnConfig(StringTable.GetString94(), Strings.Config_Col_Contact, true, 450, ReportColumnKeys.Location, 2)
                };
            case ReportSectionTypes.TopCallDurations:
                return new List<ReportColumnConfig>
                {
                    new ReportColumnConfig(Strings.Config_Col_Rank, StringTable.CachedString694(), true, 90, ReportColumnKeys.Count, 1),
                    new ReportColumnConfig(Strings.Config_Col_Key, Strings.Config_Col_Key, true, 260, ReportColumnKeys.Location, 2),
                    new ReportColumnConfig(Strings.Config_Col_Duration, Strings.Config_Col_Duration, true, 110, ReportColumnKeys.Count, 3),
                    new ReportColumnConfig(Strings.Config_Col_Rank, Strings.Config_Col_Rank, true, 100, ReportColumnKeys.Count, 4)
                };
            case ReportSectionTypes.CallCountsPerSim:
                return new List<ReportColumnConfig>
                {
                    new ReportColumnConfig(Strings.Config_Col_Rank, Strings.Config_Col_DialDigits, true, 60, ReportColumnKeys.Count, 1),
                    new ReportColumnConfig(StringTable.GetString265(), Strings.Config_Col_Total, true, 120, ReportColumnKeys.Count, 2),
                    new ReportColumnConfig(Strings.Queries_Query_SimUsage, Strings.Queries_Query_SimUsage, true, 220, ReportColumnKeys.Location, 3),
                    new ReportColumnConfig(Strings.Queries_Query_SimUsage_Misscall, Strings.Queries_Query_SimUsage_Misscall, true, 220, ReportColumnKeys.Location, 4),
                    new ReportColumnConfig(Strings.Config_Col_SIMUsage, Strings.Config_Col_Contact, true, 200, ReportColumnKeys.Count, 5)
                };
            case ReportSectionTypes.PairwiseMeetings:
                return new List<ReportColumnConfig>
                {
                    new ReportColumnConfig(Strings.Config_Col_DialDigits, Strings.Config_Col_DialDigits, true, 160, ReportColumnKeys.Location, 1),
                    new ReportColumnConfig(Strings.Config_Col_Total, Strings.Config_Col_Total, true, 110, ReportColumnKeys.Count, 2),
                    new ReportColumnConfig("Giden", "Giden", true, 100, ReportColumnKeys.Word, 3),
                    new ReportColumnConfig("Giden %", "Giden %", true, 85, ReportColumnKeys.Word, 4),
                    new ReportColumnConfig("Gelen", "Gelen", true, 100, ReportColumnKeys.Word, 5),
                    new ReportColumnConfig("Gelen %", "Gelen %", true, 85, ReportColumnKeys.Word, 6),
                    new ReportColumnConfig("Cevapsız", "Cevapsız", true, 100, ReportColumnKeys.Word, 7),
                    new ReportColumnConfig("Cevapsız %", "Cevapsız %", true, 90, ReportColumnKeys.Word, 8),
                    new ReportColumnConfig("Rehber", Strings.Config_Col_Contact, true, 80, ReportColumnKeys.Word, 9)
                };
            // Uses a case guard because the type key here comes from StringTable.GetString298() at
            // run time, and switch case labels must be compile-time constants. The constant cases
            // above are still tried first.
            case var commonContactsType when commonContactsType == StringTable.GetString298():
                return new List<ReportColumnConfig>
                {
                    new ReportColumnConfig(StringTable.GetString101(), Strings.Config_Col_DialDigits, true, 160, ReportColumnKeys.Location, 1),
                    new ReportColumnConfig(Strings.Config_Col_Total, Strings.Config_Col_Total, true, 110, ReportColumnKeys.Count, 2),
                    new ReportColumnConfig("Giden", "Giden", true, 85, ReportColumnKeys.Word, 3),
                    new ReportColumnConfig("Giden %", "Giden %", true, 85, ReportColumnKeys.Word, 4),
                    new ReportColumnConfig("Gelen", "Gelen", true, 200, ReportColumnKeys.Location, 5)
                };
            case ReportSectionTypes.SharedImei:
                return new List<ReportColumnConfig>
                {
                    new ReportColumnConfig(StringTable.GetString235(), Strings.Config_Col_IMEI, true, 150, ReportColumnKeys.Count, 1),
                    new ReportColumnConfig(Strings.Config_Col_Model, Strings.Config_Col_Model, true, 90, ReportColumnKeys.Word, 2),
                    new ReportColumnConfig(Strings.Config_Col_Subscribers, Strings.Config_Col_Subscribers, true, 250, ReportColumnKeys.Location, 3),
                    new ReportColumnConfig(Strings.Config_Col_SIMUsage, Strings.Config_Col_SIMUsage, true, 150, ReportColumnKeys.Count, 4)
                };
            case ReportSectionTypes.CoLocation:
                return new List<ReportColumnConfig>
                {
                    new ReportColumnConfig(Strings.Config_Col_Duration, Strings.Config_Col_Duration, true, 140, ReportColumnKeys.Location, 1),
                    new ReportColumnConfig(Strings.Config_Col_Contact, Strings.Config_Col_PhoneNumber, true, 120, ReportColumnKeys.Location, 2),
                    new ReportColumnConfig(Strings.Config_Col_Count, Strings.Config_Col_Count, true, 110, ReportColumnKeys.Word, 3),
                    new ReportColumnConfig(Strings.Config_Col_NightCount, Strings.Config_Col_NightCount, true, 85, ReportColumnKeys.Word, 4),
                    new ReportColumnConfig(Strings.Config_Col_PrimaryContact, Strings.Config_Col_PrimaryContact, true, 220, ReportColumnKeys.Location, 5)
                };
            case ReportSectionTypes.EventTimeline:
                return new List<ReportColumnConfig>
                {
                    new ReportColumnConfig(Strings.Config_Col_Rehber, Strings.Config_Col_Rehber, true, 60, ReportColumnKeys.Count, 1),
                    new ReportColumnConfig(Strings.Config_Col_FullName, Strings.Config_Col_FullName, true, 120, ReportColumnKeys.Count, 2),
                    new ReportColumnConfig(StringTable.GetString291(), Strings.Col_CommonInterlocutor3, true, 160, ReportColumnKeys.Location, 3),
                    new ReportColumnConfig(Strings.Col_CommonInterlocutor4, Strings.Col_CommonInterlocutor4, true, 220, ReportColumnKeys.Location, 4),
                    new ReportColumnConfig(Strings.Config_Col_PhoneNumber, Strings.Config_Col_PhoneNumber, true, 110, ReportColumnKeys.Location, 5),
                    new ReportColumnConfig(Strings.Config_Col_CallCount, Strings.Config_Col_CallCount, true, 110, ReportColumnKeys.Count, 6)
                };
            // Both forensic section types get fixed column lists here, even though
            // EnsureDefaultVariants has no branch for them. Their layout variant is therefore left
            // as it is.
            case ReportSectionTypes.ForensicCaseId:
                return new List<ReportColumnConfig>
                {
                    new ReportColumnConfig(Strings.Config_Col_Num, Strings.Config_Col_FormTitle, true, 80, ReportColumnKeys.Count, 1),
                    new ReportColumnConfig(Strings.Config_Col_FullName, Strings.Config_Col_FullName, true, 450, ReportColumnKeys.Location, 2)
                };
            case ReportSectionTypes.ForensicAnalysisDetails:
                return new List<ReportColumnConfig>
                {
                    new ReportColumnConfig(Strings.Config_Col_Num, Strings.Config_Col_Num, true, 60, ReportColumnKeys.Count, 1),
                    new ReportColumnConfig(Strings.Config_Col_Description, Strings.Config_Col_Description, true, 200, ReportColumnKeys.Location, 2),
                    new ReportColumnConfig(Strings.Config_Col_Info, Strings.Config_Col_Info, true, 350, ReportColumnKeys.Location, 3)
                };
            // Reached for any unmatched type, including an empty SectionType from the
            // parameterless constructor, and gives a generic two-column layout.
            default:
                return new List<ReportColumnConfig>
                {
                    new ReportColumnConfig(Strings.Config_Col_Count, Strings.Config_Col_Count, true, 100, ReportColumnKeys.Count, 1),
                    new ReportColumnConfig(Strings.Config_Col_Key, Strings.Config_Col_Key, true, 300, ReportColumnKeys.Location, 2)
                };
        }
    }

    /// <summary>
    /// Builds the copy through the parameterless constructor and then overwrites every property, so
    /// no variant repair or default columns are applied to it. AvailableVariants gets a new list,
    /// and each column is copied through ReportColumnConfig.Clone, so edits to the copy's
    /// collections do not reach this instance. If AvailableVariants or Columns is null, the List
    /// constructor or Select throws ArgumentNullException.
    /// </summary>
    public ReportSectionItem Clone()
    {
        return new ReportSectionItem
        {
            Id = this.Id,
            SectionType = this.SectionType,
            Title = this.Title,
            Description = this.Description,
            IntroductoryText = this.IntroductoryText,
            ConcludingText = this.ConcludingText,
            IsEnabled = this.IsEnabled,
            OrderIndex = this.OrderIndex,
            LayoutVariant = this.LayoutVariant,
            AvailableVariants = new List<string>(this.AvailableVariants),
            Columns = new ObservableCollection<ReportColumnConfig>(Columns.Select(c => c.Clone()))
        };
    }
}
