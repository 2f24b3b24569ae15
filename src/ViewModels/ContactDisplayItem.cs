namespace GartaTro.UI.ViewModels;

/// <summary>
/// Bir abone sekmesindeki rehber (iletişim) satırı: kişi adı, numarası ve iletişim sayısı.
/// </summary>
public class ContactDisplayItem
{
    public string Name { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public int ContactCount { get; set; }
}
