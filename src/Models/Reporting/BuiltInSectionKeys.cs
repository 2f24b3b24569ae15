namespace GartaTro.UI.Models.Reporting;

/// <summary>
/// Keys of the built-in report sections: each equals the SectionType that ReportTemplate gives the
/// matching section (StringTable.XSectionType()); the decree and materials have no template section.
/// </summary>
public static class BuiltInSectionKeys
{
    public const string CourtDecree = "CourtDecree";
    public const string DigitalMaterials = "DigitalMaterials";
    public const string PairwiseContacts = "PairwiseSectionType";
    public const string CommonContacts = "GetString298";
    public const string SharedImei = "SharedImeiSectionType";
    public const string CoLocation = "CoLocationSectionType";
    public const string EventDayTimeline = "EventTimelineSectionType";
}
