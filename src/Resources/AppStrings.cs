namespace GartaTro.UI;

/// <summary>
/// Short words of the shared-IMEI result texts (SharedImeiResult.cs gives each value beside its use).
/// </summary>
public static class AppStrings
{
    public const string HO_Wrd = "Hedef";
    public const string JC_Wrd = "Paylaşılan Cihaz";
    public const string HP_Wrd = "Kullanan Ana Hatlar";
    public const string L9_Wrd = ", ";
    public const string AM_Wrd = "Bilinmiyor";
    public const string AL_Wrd = "Akıllı Telefon";
    public const string W_Wrd = " ({0})";
}
