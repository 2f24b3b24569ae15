using ClosedXML.Excel;

namespace GartaTro.UI.Helpers;

/// <summary>
/// Writes long joined texts into cells without passing Excel's 32,767-character cell limit.
/// </summary>
public static class ClosedXmlExtensions
{
    /// <summary>
    /// Writes value as text, cut to maxLength characters; null writes an empty text.
    /// </summary>
    public static IXLCell SetSafeValue(this IXLCell cell, string? value, int maxLength = 32000)
    {
        cell.Value = Truncate(value, maxLength);
        return cell;
    }

    /// <summary>
    /// Range form, used on merged ranges: the same text goes to the range as a whole.
    /// </summary>
    public static IXLRange SetSafeValue(this IXLRange range, string? value, int maxLength = 32000)
    {
        range.Value = Truncate(value, maxLength);
        return range;
    }

    private static string Truncate(string? value, int maxLength) =>
        value == null ? string.Empty : value.Length > maxLength ? value.Substring(0, maxLength) : value;
}
