using CommunityToolkit.Mvvm.ComponentModel;

namespace GartaTro.UI.Models.Reporting;

/// <summary>
/// One column of a report section: its key, header, visibility, width, format and position.
/// </summary>
public partial class ReportColumnConfig : ObservableObject
{
    [ObservableProperty] private string key = string.Empty;
    [ObservableProperty] private string header = string.Empty;
    [ObservableProperty] private bool isVisible = true;
    [ObservableProperty] private int width;
    [ObservableProperty] private string format = string.Empty;
    [ObservableProperty] private int orderIndex;

    public ReportColumnConfig()
    {
    }

    public ReportColumnConfig(string key, string header, bool isVisible, int width, string format, int orderIndex)
    {
        Key = key;
        Header = header;
        IsVisible = isVisible;
        Width = width;
        Format = format;
        OrderIndex = orderIndex;
    }

    public ReportColumnConfig Clone() => new(Key, Header, IsVisible, Width, Format, OrderIndex);
}
