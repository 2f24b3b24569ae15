/*
 * Two phone numbers and a contact count, stored as given without checks.
 */
namespace GartaTro.UI.Models.ContactAnalysis;

public class SubscriberPair
{
    public string PhoneNumber1 { get; set; } = string.Empty;
    public string PhoneNumber2 { get; set; } = string.Empty;
    public int ContactCount { get; set; }
}
