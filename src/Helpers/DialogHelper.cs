using System.Windows;

namespace GartaTro.UI.Helpers;

/// <summary>
/// Bilgi, uyarı ve hata mesajlarını MessageBox ile gösterir.
/// </summary>
public static class DialogHelper
{
    public static void ShowInfo(string message, string title) =>
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    public static void ShowWarning(string message, string title) =>
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);

    public static void ShowError(string message, string title) =>
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
}
