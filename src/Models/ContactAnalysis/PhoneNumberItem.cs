/*
 * A phone number entry whose ToString returns DisplayName, so anything formatting it as text shows
 * that prepared label.
 */
namespace GartaTro.UI.Models.ContactAnalysis;

public class PhoneNumberItem
{
    public string PhoneNumber { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty; // "1 - Ad Soyad - Telefon"

    public override string ToString()
    {
        return DisplayName;
    }
}
