/*
 * Holds one step of a flow shown as a list: icon, title, time, details and badge colours are plain
 * settable strings. Each starts from a StringTable default, except Details, which starts empty.
 */
using App.Strings;

namespace GartaTro.UI.Models.Analysis;

/// <summary>
/// Ana rapor / PDF "baz geçiş" akışı (NTM merkezi modeli).
/// </summary>
public class CallFlowStep
{
    private string _icon = StringTable.Shared_UiString_105();
    public string Icon
    {
        get => _icon;
        set => _icon = value;
    }

    private string _title = StringTable.Forensic_UiString_7();
    public string Title
    {
        get => _title;
        set => _title = value;
    }

    private string _time = StringTable.Forensic_UiString_16();
    public string Time
    {
        get => _time;
        set => _time = value;
    }

    private string _details = string.Empty;
    public string Details
    {
        get => _details;
        set => _details = value;
    }

    private string _badgeColor = StringTable.Chip_UiString_19();
    public string BadgeColor
    {
        get => _badgeColor;
        set => _badgeColor = value;
    }

    private string _badgeBg = StringTable.Forensic_UiString_2();
    public string BadgeBg
    {
        get => _badgeBg;
        set => _badgeBg = value;
    }

    /// <summary>
    /// Defaults to false. Nothing in this class sets it, so whoever builds the list of steps must
    /// mark the final one.
    /// </summary>
    private bool _isLast;
    public bool IsLast
    {
        get => _isLast;
        set => _isLast = value;
    }
}
