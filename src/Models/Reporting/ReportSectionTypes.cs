namespace GartaTro.UI.Models.Reporting;

/// <summary>
/// Section type names that ReportSectionItem switches on. Each equals the SectionType that
/// ReportTemplate gives the matching section (StringTable.XSectionType()).
/// </summary>
public static class ReportSectionTypes
{
    public const string WordCloud = "CoverSectionType";
    public const string TopLocations = "SecondSectionType";
    public const string TopCalledNumbers = "ThirdSectionType";
    public const string TopCallDurations = "FourthSectionType";
    public const string CallCountsPerSim = "SubscriberSectionType";
    public const string PairwiseMeetings = "PairwiseSectionType";
    public const string SharedImei = "SharedImeiSectionType";
    public const string CoLocation = "CoLocationSectionType";
    public const string EventTimeline = "EventTimelineSectionType";
    public const string ForensicCaseId = "ConclusionSectionType";
    public const string ForensicAnalysisDetails = "ExecutiveSummarySectionType";
}
