namespace GartaTro.UI.Services;

/// <summary>
/// Bir projenin kayıt tablolarına veri yazıldığını dinleyenlere bildirir.
/// </summary>
public static class DatabaseChangeNotifier
{
    public static event Action<int>? ProjectTableDataChanged;

    public static void NotifyProjectTableData(int projectId) => ProjectTableDataChanged?.Invoke(projectId);
}
