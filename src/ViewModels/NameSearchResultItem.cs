namespace GartaTro.UI.ViewModels;

/// <summary>
/// İsim aramasında bulunan bir satır: ad soyad, numara, dosya ve kaynak tablo.
/// </summary>
public class NameSearchResultItem
{
    public string FullName { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
}
