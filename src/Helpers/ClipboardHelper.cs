using System.Runtime.InteropServices;
using System.Windows;
using Serilog;

namespace GartaTro.UI.Helpers;

/// <summary>
/// Pano işlemleri; pano başka bir program tarafından kilitliyse hata fırlatmak yerine false döner.
/// </summary>
public static class ClipboardHelper
{
    public static bool SetText(string text)
    {
        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch (COMException ex)
        {
            Log.Warning(ex, "Panoya yazılamadı");
            return false;
        }
    }

    public static string? GetText() => Clipboard.ContainsText() ? Clipboard.GetText() : null;
}
