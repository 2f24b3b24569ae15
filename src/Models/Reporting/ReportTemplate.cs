/*
 * Holds one report template's settings: case and expert header fields, a report style, per-section
 * include flags, and an ordered, observable list of report sections, with change-notifying
 * properties generated by the MVVM toolkit from the annotated fields. The constructor runs
 * EnsureDefaultSections, which fills an empty list with eleven default sections, or tops up a
 * non-empty list with up to five section types and re-sorts it. Include flags and each section's
 * IsEnabled are kept in step in two directions: seeding reads the flags into new sections, and
 * SyncLegacyBooleans copies section states back into the flags after moves, resets and cloning.
 * Moves and re-sorts renumber OrderIndex from 1 so that list position and index agree.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using App.Strings;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GartaTro.UI.Models.Reporting;

public partial class ReportTemplate : ObservableObject
{
    /// <summary>
    /// Every new instance gets its own GUID string as its Id; Clone either keeps it or draws a
    /// fresh one, depending on keepId.
    /// </summary>
    [ObservableProperty] private string id = Guid.NewGuid().ToString();
    [ObservableProperty] private string name = StringTable.DefaultTemplateName();
    [ObservableProperty] private string description = StringTable.DefaultTemplateDescription();
    [ObservableProperty] private bool isBuiltIn;
    
    /// <summary>
    /// Header fields start either empty or with a StringTable default. Being plain strings, they
    /// can be shared safely between a template and its MemberwiseClone copy.
    /// </summary>
    [ObservableProperty] private string expertName = string.Empty;
    [ObservableProperty] private string expertTitle = StringTable.CachedString665();
    [ObservableProperty] private string expertRegistrationNo = string.Empty;
    [ObservableProperty] private string courtName = StringTable.CachedString667();
    [ObservableProperty] private string courtCity = StringTable.CachedString668();
    [ObservableProperty] private string caseNo = StringTable.CachedString669();

    /// <summary>
    /// The nullable fields default to null, except plaintiff, which starts with a StringTable
    /// value.
    /// </summary>
    [ObservableProperty] private string? complainant;
    [ObservableProperty] private string? plaintiff = StringTable.CachedString670();
    [ObservableProperty] private string reportSubject = StringTable.CachedString671();
    [ObservableProperty] private string? defendantsText;
    [ObservableProperty] private string? crimeType;
    [ObservableProperty] private string? crimeDateText;
    [ObservableProperty] private string? assignmentDateText;
    [ObservableProperty] private string? allowedDaysText;
    [ObservableProperty] private string? courtDecreeText;
    [ObservableProperty] private string? incidentDetailsText;
    
    [ObservableProperty] private string reportStyleType = StringTable.CachedString663();
    
    /// <summary>
    /// All include flags start true. Field initializers run before the constructor body, so the
    /// seeding done by the constructor always sees true here and creates every flag-driven section
    /// enabled.
    /// </summary>
    [ObservableProperty] private bool includeCoverPage = true;
    [ObservableProperty] private bool includeExecutiveSummary = true;
    [ObservableProperty] private bool includeSubscriberDetails = true;
    [ObservableProperty] private bool includePairwiseContacts = true;
    [ObservableProperty] private bool includeCommonContacts = true;
    [ObservableProperty] private bool includeSharedImei = true;
    [ObservableProperty] private bool includeCoLocation = true;
    [ObservableProperty] private bool includeEventDayTimeline = true;
    [ObservableProperty] private bool includeConclusion = true;

    /// <summary>
    /// Starts as an empty, non-null collection, which sends the constructor's EnsureDefaultSections
    /// call down the seeding path.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ReportSectionItem> sections = new();

    /// <summary>
    /// Because Sections is empty at this point, a freshly constructed template always ends up with
    /// the eleven seeded sections.
    /// </summary>
    public ReportTemplate()
    {
        EnsureDefaultSections();
    }

    /// <summary>
    /// Has two paths. An empty list gets the full default set, and a non-empty list is repaired in
    /// place, with its existing sections, their order and their enabled states kept.
    /// </summary>
    public void EnsureDefaultSections()
    {
        // Sections can be assigned null through its generated setter, so it is replaced with an
        // empty collection and then falls into the seeding path below.
        if (Sections == null)
        {
            Sections = new ObservableCollection<ReportSectionItem>();
        }

        // A non-empty list is kept and only topped up, so sections the user has customised
        // survive.
        if (Sections.Count > 0)
        {
            foreach (var section in Sections)
            {
                // forceReset false is passed so that column setups already present on a section
                // are kept, not overwritten.
                section.EnsureDefaultColumns(forceReset: false);
            }

            // Section types are collected into a set so that each missing-type check below is a
            // single lookup. Duplicate or null types in the list do not break the set
            // construction.
            var existingTypes = new HashSet<string>(Sections.Select(s => s.SectionType));

            // Only these five section types are added back when absent. The numeric arguments (2,
            // 3, 4, 8, 10) match the numbers used for the same types in the full seed list further
            // down.
            if (!existingTypes.Contains(StringTable.SecondSectionType()))
            {
                // The last argument is null here, while the seed path passes explicit columns.
                // Each item goes through EnsureDefaultColumns again in the re-sort loop below.
                Sections.Add(new ReportSectionItem(StringTable.SecondSectionId(), StringTable.SecondSectionType(), StringTable.SecondSectionTitle(), StringTable.SecondSectionDescription(), 2, StringTable.SecondVariant(), new List<string> { StringTable.SecondVariant(), StringTable.SecondVariant2() }, StringTable.SecondSectionNote(), StringTable.CachedString628(), null));
            }
            if (!existingTypes.Contains(StringTable.ThirdSectionType()))
            {
                Sections.Add(new ReportSectionItem(StringTable.ThirdSectionId(), StringTable.ThirdSectionType(), StringTable.ThirdSectionTitle(), StringTable.ThirdSectionDescription(), 3, StringTable.ThirdVariant(), new List<string> { StringTable.ThirdVariant(), StringTable.ThirdVariant2() }, StringTable.ThirdSectionNote(), StringTable.CachedString628(), null));
            }
            if (!existingTypes.Contains(StringTable.FourthSectionType()))
            {
                Sections.Add(new ReportSectionItem(StringTable.FourthSectionId(), StringTable.FourthSectionType(), StringTable.FourthSectionTitle(), StringTable.FourthSectionDescription(), 4, StringTable.FourthVariant(), new List<string> { StringTable.FourthVariant(), StringTable.FourthVariant2() }, StringTable.FourthSectionNote(), StringTable.CachedString628(), null));
            }
            if (!existingTypes.Contains(StringTable.SharedImeiSectionType()))
            {
                // IsEnabled is taken from the matching include flag, so an added section honours a
                // flag the user has already cleared.
                Sections.Add(new ReportSectionItem(StringTable.SharedImeiSectionId(), StringTable.SharedImeiSectionType(), StringTable.SharedImeiSectionTitle(), StringTable.SharedImeiSectionDescription(), 8, StringTable.SharedImeiVariant(), ReportSectionItem.SharedImeiVariantOptions.ToList(), StringTable.SharedImeiSectionNote(), StringTable.CachedString628(), new List<ReportColumnConfig>
                {
                    new ReportColumnConfig(StringTable.GetString235(), StringTable.SharedImeiColumn1Header(), true, 160, StringTable.DefaultColumnFormat(), 0),
                    new ReportColumnConfig(StringTable.SharedImeiColumn2Key(), StringTable.SharedImeiColumn2Header(), true, 110, StringTable.DefaultColumnFormat(), 0),
                    new ReportColumnConfig(StringTable.SharedImeiColumn3Key(), StringTable.SharedImeiColumn3Header(), true, 260, StringTable.DefaultColumnFormat(), 0)
                }) { IsEnabled = IncludeSharedImei });
            }
            // Works like the shared-IMEI case, taking its enabled state from
            // IncludeEventDayTimeline.
            if (!existingTypes.Contains(StringTable.EventTimelineSectionType()))
            {
                Sections.Add(new ReportSectionItem(StringTable.EventTimelineSectionId(), StringTable.EventTimelineSectionType(), StringTable.EventTimelineSectionTitle(), StringTable.EventTimelineSectionDescription(), 10, StringTable.EventTimelineVariant(), ReportSectionItem.EventTimelineVariantOptions.ToList(), StringTable.EventTimelineSectionNote(), StringTable.CachedString628(), new List<ReportColumnConfig>
                {
                    new ReportColumnConfig(StringTable.EventTimelineColumn1Key(), StringTable.EventTimelineColumn1Header(), true, 60, StringTable.DefaultColumnFormat(), 0),
                    new ReportColumnConfig(StringTable.EventTimelineColumn2Key(), StringTable.EventTimelineColumn2Header(), true, 110, StringTable.DefaultColumnFormat(), 0),
                    new ReportColumnConfig(StringTable.GetString291(), StringTable.EventTimelineColumn3Header(), true, 150, StringTable.DefaultColumnFormat(), 0),
                    new ReportColumnConfig(StringTable.EventTimelineColumn4Key(), StringTable.EventTimelineColumn4Header(), true, 220, StringTable.DefaultColumnFormat(), 0),
                    new ReportColumnConfig(StringTable.EventTimelineColumn5Key(), StringTable.EventTimelineColumn5Header(), true, 110, StringTable.DefaultColumnFormat(), 0)
                }) { IsEnabled = IncludeEventDayTimeline });
            }

            // Appended sections sit at the end of the collection, so the list is sorted by
            // OrderIndex to move them into place. OrderBy is stable, so sections with equal
            // indices keep their current relative order.
            var orderedSections = Sections.OrderBy(s => s.OrderIndex).ToList();
            // The collection is cleared and refilled rather than replaced, so that anything bound
            // to this same collection instance sees the new order.
            Sections.Clear();
            foreach (var item in orderedSections)
            {
                // This also reaches the sections appended above, including those created with null
                // columns.
                item.EnsureDefaultColumns(forceReset: false);
                Sections.Add(item);
            }
            // Gaps and ties are flattened to 1..N. For example, existing indices 1, 2, 5 plus
            // appended 8 become 1, 2, 3, 4.
            NormalizeOrderIndices();
            // The return stops the repair path from also running the seeding below.
            return;
        }

        // The defaults are built into a local list first and only added to Sections once all
        // eleven are built.
        var seeded = new List<ReportSectionItem>();

        // The numeric arguments run 1 through 11 in seed order. Sections that have an include flag
        // take their IsEnabled from it.
        seeded.Add(new ReportSectionItem(StringTable.CoverSectionId(), StringTable.CoverSectionType(), StringTable.CoverSectionTitle(), StringTable.CoverSectionDescription(), 1, StringTable.CoverVariant(), new List<string> { StringTable.CoverVariant(), StringTable.CoverVariant2() }, StringTable.CoverSectionNote(), StringTable.CachedString628(), new List<ReportColumnConfig>
        {
            new ReportColumnConfig(StringTable.CoverColumn1Key(), StringTable.CoverColumn1Header(), true, 180, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.CoverColumn2Key(), StringTable.CoverColumn2Header(), true, 350, StringTable.DefaultColumnFormat(), 0)
        }) { IsEnabled = IncludeCoverPage });

        // The second, third and fourth sections are created enabled regardless of any include
        // flag.
        seeded.Add(new ReportSectionItem(StringTable.SecondSectionId(), StringTable.SecondSectionType(), StringTable.SecondSectionTitle(), StringTable.SecondSectionDescription(), 2, StringTable.SecondVariant(), new List<string> { StringTable.SecondVariant(), StringTable.SecondVariant2() }, StringTable.SecondSectionNote(), StringTable.CachedString628(), new List<ReportColumnConfig>
        {
            new ReportColumnConfig(StringTable.GetString93(), StringTable.SecondColumn1Header(), true, 380, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.SecondColumn2Key(), StringTable.SecondColumn2Header(), true, 80, StringTable.DefaultColumnFormat(), 0)
        }) { IsEnabled = true });

        seeded.Add(new ReportSectionItem(StringTable.ThirdSectionId(), StringTable.ThirdSectionType(), StringTable.ThirdSectionTitle(), StringTable.ThirdSectionDescription(), 3, StringTable.ThirdVariant(), new List<string> { StringTable.ThirdVariant(), StringTable.ThirdVariant2() }, StringTable.ThirdSectionNote(), StringTable.CachedString628(), new List<ReportColumnConfig>
        {
            new ReportColumnConfig(StringTable.ThirdColumn1Key(), StringTable.ThirdColumn1Header(), true, 80, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.GetString94(), StringTable.ThirdColumn2Header(), true, 450, StringTable.DefaultColumnFormat(), 0)
        }) { IsEnabled = true });

        seeded.Add(new ReportSectionItem(StringTable.FourthSectionId(), StringTable.FourthSectionType(), StringTable.FourthSectionTitle(), StringTable.FourthSectionDescription(), 4, StringTable.FourthVariant(), new List<string> { StringTable.FourthVariant(), StringTable.FourthVariant2() }, StringTable.FourthSectionNote(), StringTable.CachedString628(), new List<ReportColumnConfig>
        {
            new ReportColumnConfig(StringTable.FourthColumn1Key(), StringTable.CachedString694(), true, 90, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.FourthColumn2Key(), StringTable.FourthColumn2Header(), true, 260, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.FourthColumn3Key(), StringTable.FourthColumn3Header(), true, 110, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.FourthColumn4Key(), StringTable.FourthColumn4Header(), true, 100, StringTable.DefaultColumnFormat(), 0)
        }) { IsEnabled = true });

        seeded.Add(new ReportSectionItem(StringTable.SubscriberSectionId(), StringTable.SubscriberSectionType(), StringTable.SubscriberSectionTitle(), StringTable.SubscriberSectionDescription(), 5, StringTable.SubscriberVariant(), new List<string> { StringTable.SubscriberVariant(), StringTable.SubscriberVariant2(), StringTable.SubscriberVariant3() }, StringTable.SubscriberSectionNote(), StringTable.CachedString628(), new List<ReportColumnConfig>
        {
            new ReportColumnConfig(StringTable.FourthColumn1Key(), StringTable.SubscriberColumn1Header(), true, 60, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.GetString265(), StringTable.SubscriberColumn2Header(), true, 120, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.SubscriberColumn3Key(), StringTable.SubscriberColumn3Header(), true, 220, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.SubscriberColumn4Key(), StringTable.SubscriberColumn4Header(), true, 220, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.SubscriberColumn5Key(), StringTable.SubscriberColumn5Header(), true, 200, StringTable.DefaultColumnFormat(), 0)
        }) { IsEnabled = IncludeSubscriberDetails });

        // PairwiseVariantOptions is passed as it is, whereas the other shared option sets are
        // passed through ToList.
        seeded.Add(new ReportSectionItem(StringTable.PairwiseSectionId(), StringTable.PairwiseSectionType(), StringTable.PairwiseSectionTitle(), StringTable.PairwiseSectionDescription(), 6, StringTable.CachedString726(), ReportSectionItem.PairwiseVariantOptions, StringTable.PairwiseSectionNote(), StringTable.CachedString628(), new List<ReportColumnConfig>
        {
            new ReportColumnConfig(StringTable.PairwiseColumn1Key(), StringTable.PairwiseColumn1Header(), true, 160, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.PairwiseColumn2Key(), StringTable.PairwiseColumn2Header(), true, 110, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.PairwiseColumn3Key(), StringTable.PairwiseColumn3Header(), true, 100, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.PairwiseColumn4Key(), StringTable.PairwiseColumn4Header(), true, 85, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.PairwiseColumn5Key(), StringTable.PairwiseColumn5Header(), true, 100, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.PairwiseColumn6Key(), StringTable.PairwiseColumn6Header(), true, 85, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.PairwiseColumn7Key(), StringTable.PairwiseColumn7Header(), true, 100, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.PairwiseColumn8Key(), StringTable.PairwiseColumn8Header(), true, 90, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.PairwiseColumn9Key(), StringTable.PairwiseColumn9Header(), true, 80, StringTable.DefaultColumnFormat(), 0)
        }) { IsEnabled = IncludePairwiseContacts });

        // The type value comes from GetString298, and SyncLegacyBooleans compares against the same
        // call to update IncludeCommonContacts.
        seeded.Add(new ReportSectionItem(StringTable.CommonContactsSectionId(), StringTable.GetString298(), StringTable.CommonContactsSectionTitle(), StringTable.CommonContactsSectionDescription(), 7, StringTable.CommonContactsVariant(), ReportSectionItem.CommonContactsVariantOptions.ToList(), StringTable.CommonContactsSectionNote(), StringTable.CachedString628(), new List<ReportColumnConfig>
        {
            new ReportColumnConfig(StringTable.GetString101(), StringTable.CommonContactsColumn1Header(), true, 160, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.PairwiseColumn2Key(), StringTable.CommonContactsColumn2Header(), true, 110, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.CommonContactsColumn3Key(), StringTable.CommonContactsColumn3Header(), true, 85, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.CommonContactsColumn4Key(), StringTable.CommonContactsColumn4Header(), true, 85, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.CommonContactsColumn5Key(), StringTable.CommonContactsColumn5Header(), true, 200, StringTable.DefaultColumnFormat(), 0)
        }) { IsEnabled = IncludeCommonContacts });

        seeded.Add(new ReportSectionItem(StringTable.SharedImeiSectionId(), StringTable.SharedImeiSectionType(), StringTable.SharedImeiSectionTitle(), StringTable.SharedImeiSectionDescription(), 8, StringTable.SharedImeiVariant(), ReportSectionItem.SharedImeiVariantOptions.ToList(), StringTable.SharedImeiSectionNote(), StringTable.CachedString628(), new List<ReportColumnConfig>
        {
            new ReportColumnConfig(StringTable.GetString235(), StringTable.SharedImeiColumn1Header(), true, 160, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.SharedImeiColumn2Key(), StringTable.SharedImeiColumn2Header(), true, 110, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.SharedImeiColumn3Key(), StringTable.SharedImeiColumn3Header(), true, 260, StringTable.DefaultColumnFormat(), 0)
        }) { IsEnabled = IncludeSharedImei });

        seeded.Add(new ReportSectionItem(StringTable.CoLocationSectionId(), StringTable.CoLocationSectionType(), StringTable.CoLocationSectionTitle(), StringTable.CoLocationSectionDescription(), 9, StringTable.CoLocationVariant(), ReportSectionItem.CoLocationVariantOptions.ToList(), StringTable.CoLocationSectionNote(), StringTable.CachedString628(), new List<ReportColumnConfig>
        {
            new ReportColumnConfig(StringTable.CoLocationColumn1Key(), StringTable.CoLocationColumn1Header(), true, 140, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.CoLocationColumn2Key(), StringTable.CoLocationColumn2Header(), true, 120, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.CoLocationColumn3Key(), StringTable.CoLocationColumn3Header(), true, 110, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.CoLocationColumn4Key(), StringTable.CoLocationColumn4Header(), true, 85, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.CoLocationColumn5Key(), StringTable.CoLocationColumn5Header(), true, 220, StringTable.DefaultColumnFormat(), 0)
        }) { IsEnabled = IncludeCoLocation });

        seeded.Add(new ReportSectionItem(StringTable.EventTimelineSectionId(), StringTable.EventTimelineSectionType(), StringTable.EventTimelineSectionTitle(), StringTable.EventTimelineSectionDescription(), 10, StringTable.EventTimelineVariant(), ReportSectionItem.EventTimelineVariantOptions.ToList(), StringTable.EventTimelineSectionNote(), StringTable.CachedString628(), new List<ReportColumnConfig>
        {
            new ReportColumnConfig(StringTable.EventTimelineColumn1Key(), StringTable.EventTimelineColumn1Header(), true, 60, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.EventTimelineColumn2Key(), StringTable.EventTimelineColumn2Header(), true, 110, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.GetString291(), StringTable.EventTimelineColumn3Header(), true, 150, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.EventTimelineColumn4Key(), StringTable.EventTimelineColumn4Header(), true, 220, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.EventTimelineColumn5Key(), StringTable.EventTimelineColumn5Header(), true, 110, StringTable.DefaultColumnFormat(), 0)
        }) { IsEnabled = IncludeEventDayTimeline });

        // Unlike the other sections, which pass CachedString628 in this position, the conclusion
        // passes its own second note string.
        seeded.Add(new ReportSectionItem(StringTable.ConclusionSectionId(), StringTable.ConclusionSectionType(), StringTable.ConclusionSectionTitle(), StringTable.ConclusionSectionDescription(), 11, StringTable.ConclusionVariant(), new List<string> { StringTable.ConclusionVariant(), StringTable.ConclusionVariant2() }, StringTable.ConclusionSectionNote(), StringTable.ConclusionSectionNote2(), new List<ReportColumnConfig>
        {
            new ReportColumnConfig(StringTable.ConclusionColumn1Key(), StringTable.ConclusionColumn1Header(), true, 80, StringTable.DefaultColumnFormat(), 0),
            new ReportColumnConfig(StringTable.ConclusionColumn2Key(), StringTable.ConclusionColumn2Header(), true, 450, StringTable.DefaultColumnFormat(), 0)
        }) { IsEnabled = IncludeConclusion });

        // The seeded OrderIndex numbers are not normalized here, since seeding adds the items one
        // by one in their 1..11 order.
        foreach (var item in seeded)
        {
            Sections.Add(item);
        }
    }

    /// <summary>
    /// Swaps the section with its predecessor, renumbers the list and refreshes the include flags.
    /// It returns false and changes nothing when the section is already first (index 0) or not in
    /// the list (index -1), which is why the check is idx &lt;= 0.
    /// </summary>
    public bool MoveSectionUp(ReportSectionItem section)
    {
        var idx = Sections.IndexOf(section);
        if (idx <= 0) return false;
        // With three sections, moving the one at index 2 up calls Move(2, 1).
        // NormalizeOrderIndices then sets OrderIndex 1, 2, 3 by the new positions.
        Sections.Move(idx, idx - 1);
        NormalizeOrderIndices();
        SyncLegacyBooleans();
        return true;
    }

    /// <summary>
    /// Mirrors MoveSectionUp, returning false when the section is absent (-1) or already last
    /// (Count - 1). An empty list gives -1, so it also returns false.
    /// </summary>
    public bool MoveSectionDown(ReportSectionItem section)
    {
        var idx = Sections.IndexOf(section);
        if (idx < 0 || idx >= Sections.Count - 1) return false;
        Sections.Move(idx, idx + 1);
        NormalizeOrderIndices();
        SyncLegacyBooleans();
        return true;
    }

    /// <summary>
    /// Makes OrderIndex one-based and contiguous, following the current list position. It must run
    /// after any change to list order so that later sorts by OrderIndex reproduce that order.
    /// </summary>
    public void NormalizeOrderIndices()
    {
        for (var i = 0; i < Sections.Count; i++)
        {
            Sections[i].OrderIndex = i + 1;
        }
    }

    /// <summary>
    /// Copies each section's IsEnabled into the include flag for its type. Sections with a null
    /// type or a type not listed here leave every flag untouched. A flag whose section type is
    /// absent keeps its previous value, and if two sections share a type, the later one in list
    /// order wins.
    /// </summary>
    public void SyncLegacyBooleans()
    {
        foreach (var section in Sections)
        {
            var type = section.SectionType;
            if (type == null)
            {
                continue;
            }

            if (type == StringTable.CoverSectionType())
            {
                IncludeCoverPage = section.IsEnabled;
            }
            else if (type == StringTable.ExecutiveSummarySectionType())
            {
                IncludeExecutiveSummary = section.IsEnabled;
            }
            else if (type == StringTable.SubscriberSectionType())
            {
                IncludeSubscriberDetails = section.IsEnabled;
            }
            else if (type == StringTable.PairwiseSectionType())
            {
                IncludePairwiseContacts = section.IsEnabled;
            }
            else if (type == StringTable.GetString298())
            {
                IncludeCommonContacts = section.IsEnabled;
            }
            else if (type == StringTable.SharedImeiSectionType())
            {
                IncludeSharedImei = section.IsEnabled;
            }
            else if (type == StringTable.CoLocationSectionType())
            {
                IncludeCoLocation = section.IsEnabled;
            }
            else if (type == StringTable.EventTimelineSectionType())
            {
                IncludeEventDayTimeline = section.IsEnabled;
            }
            else if (type == StringTable.ConclusionSectionType())
            {
                IncludeConclusion = section.IsEnabled;
            }
        }
    }

    /// <summary>
    /// Clearing first forces EnsureDefaultSections onto the seeding path, which reads the current
    /// include flags into the new sections. The sync afterwards copies those states back, so flags
    /// and sections agree.
    /// </summary>
    public void ResetSectionsToDefault()
    {
        Sections.Clear();
        EnsureDefaultSections();
        SyncLegacyBooleans();
    }

    /// <summary>
    /// Returns a copy whose Sections collection and section items are distinct from this
    /// template's. It keeps the Id only when keepId is true, and otherwise uses a new GUID.
    /// </summary>
    public ReportTemplate Clone(bool keepId = false)
    {
        // MemberwiseClone copies every field, including the delegate fields behind the change
        // events, so the clone would at first notify this template's subscribers.
        var clone = (ReportTemplate)MemberwiseClone();
        // The clone starts with no change subscribers of its own.
        typeof(ObservableObject).GetField(nameof(PropertyChanged), BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(clone, null);
        // Both events are cleared before any property is set on the clone. Otherwise setting Id or
        // Sections below would raise change events on handlers attached to the original. If the
        // field lookup returns null, the ?. skips the call.
        typeof(ObservableObject).GetField(nameof(PropertyChanging), BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(clone, null);
        if (!keepId)
        {
            clone.Id = Guid.NewGuid().ToString();
        }
        // Without this line, both templates would share one collection, and reordering either
        // would reorder the other. Each section is cloned too, so editing a clone's section leaves
        // the original unchanged.
        clone.Sections = new ObservableCollection<ReportSectionItem>(Sections.Select(s => s.Clone()));
        // Re-derives the clone's include flags from its copied sections, so they match even if the
        // original's flags had drifted from its section states.
        clone.SyncLegacyBooleans();
        return clone;
    }
}
