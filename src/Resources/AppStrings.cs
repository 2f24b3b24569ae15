namespace GartaTro.UI;

/// <summary>
/// Short words of the shared-IMEI result texts (SharedImeiResult.cs gives each value beside its use).
/// </summary>
public static class AppStrings
{
    public const string ScopeTarget = "Hedef";
    public const string ScopeSharedDevice = "Paylaşılan Cihaz";
    public const string ScopeOwnMainLines = "Kullanan Ana Hatlar";
    public const string NumberSeparator = ", ";
    public const string UnknownDevice = "Bilinmiyor";
    public const string SmartphoneCategory = "Akıllı Telefon";
    public const string CategorySuffixFormat = " ({0})";
}
