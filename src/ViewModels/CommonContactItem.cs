namespace GartaTro.UI.ViewModels;

/// <summary>
/// Ortak rehber analizinde en az iki abonenin görüştüğü bir irtibat; CallCountsBySubscriber abone
/// numarasına göre görüşme sayısını tutar.
/// </summary>
public class CommonContactItem
{
    public string PhoneNumber { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public int TotalCalls { get; set; }
    public int MatchingSubscriberCount { get; set; }
    public Dictionary<string, int> CallCountsBySubscriber { get; set; } = new();
}
