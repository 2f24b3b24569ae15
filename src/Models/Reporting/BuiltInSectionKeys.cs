namespace GartaTro.UI.Models.Reporting;

/// <summary>
/// Keys of the built-in report sections; the same names the preview windows compare SectionType with.
/// </summary>
public static class BuiltInSectionKeys
{
    public const string CourtDecree = "CourtDecree";
    public const string DigitalMaterials = "DigitalMaterials";
    public const string PairwiseContacts = "PairwiseContacts";
    public const string CommonContacts = "CommonContacts";
    public const string SharedImei = "SharedImei";
    public const string CoLocation = "CoLocation";
    public const string EventDayTimeline = "EventDayTimeline";
}
