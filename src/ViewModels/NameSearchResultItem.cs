namespace GartaTro.UI.ViewModels;

/// <summary>
/// İsim aramasının bir satırı: bulunan ad soyad, numara, dosya ve kaynak (abone listesi / GSM kayıtları).
/// </summary>
public class NameSearchResultItem
{
    public string FullName { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
}
