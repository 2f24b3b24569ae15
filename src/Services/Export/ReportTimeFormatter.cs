using System.Text.RegularExpressions;

namespace GartaTro.UI.Services.Export;

/// <summary>
/// Evens out report texts before they are compared with placeholder texts.
/// </summary>
public static class ReportTimeFormatter
{
    /// <summary>
    /// Collapses whitespace and drops the separators left at either end, so "Bilinmiyor / -"
    /// compares as "Bilinmiyor"; null gives an empty string.
    /// </summary>
    public static string NormalizeLocationValue(string? value) =>
        Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim().Trim('-', '/', ',').Trim();
}
