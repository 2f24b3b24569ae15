namespace GartaTro.UI.Models.Analysis;

/// <summary>
/// Çapraz referans analizinde bulunan bir eşleşmeyi temsil eder.
/// </summary>
public class CrossReferenceContactMatch
{
    /// <summary>
    /// Aranan kişinin ismi
    /// </summary>
    public string TargetPersonName { get; set; } = string.Empty;

    /// <summary>
    /// Aranan kişinin bildiğimiz numarası (rehberde kayıtlı olan)
    /// </summary>
    public string KnownNumber { get; set; } = string.Empty;

    /// <summary>
    /// Bu ismi gördüğümüz kaydın ait olduğu numara (yani kimin rehberinde saklı)
    /// </summary>
    public string DiscovererNumber { get; set; } = string.Empty;

    /// <summary>
    /// Numara sahibininin ismi (kim bu numarayı kaydettiriyor)
    /// </summary>
    public string DiscovererName { get; set; } = string.Empty;

    /// <summary>
    /// Rehberde daha önceden bulunan ve bu farklı isimle görünen numara.
    /// </summary>
    public string FoundNumber { get; set; } = string.Empty;

    /// <summary>
    /// Bu numaranın diğer rehberde ne adla geçtiği
    /// </summary>
    public string FoundAsName { get; set; } = string.Empty;
}
