/*
 * Plain data holder pairing a project title and file count with a requesting authority and queried
 * number.
 */
namespace GartaTro.UI.ViewModels;

public class ProjectGroup
{
    public string Title { get; set; } = string.Empty;
    public int FileCount { get; set; }

    public string RequestingAuthority { get; set; }
    public string QueriedNumber { get; set; }
}
