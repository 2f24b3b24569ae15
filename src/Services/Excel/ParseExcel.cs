namespace GartaTro.UI.Services.Excel;

/// <summary>
/// Kayıtların ait olduğu proje bulunamazsa açılacak yeni projenin adı ve hedef numarası.
/// Nothing sets a pending new project yet, so both are empty.
/// </summary>
public static class ParseExcel
{
    public static string GetProjectNameForNewProject() => string.Empty;

    public static string GetTargetPhoneForNewProject() => string.Empty;
}
