namespace GartaTro.UI.Models.Reporting;

/// <summary>
/// Column kinds passed as the format of the default report columns (ReportSectionItem).
/// </summary>
public static class ReportColumnKeys
{
    public const string Count = "count";
    public const string Location = "location";
    public const string Word = "word";
}
