namespace GartaTro.UI.Helpers;

/// <summary>
/// Zaman çizelgesi kayıtlarında boş alanlar için gösterilen yer tutucu metinler.
/// </summary>
public static class ForensicRecordDisplayHelper
{
    public const string DisplayNA = "-";
    public const string DisplayCallDurationZeroPlaceholder = "0";
    public const string DisplayZeroBytes = "0 B";
    public const string DisplayMappingPending = "Baz eşleştirmesi bekleniyor";
    public const string DisplayNetworkUnknown = "Şebeke bilgisi yok";
    public const string DisplayInternetSession = "İnternet Oturumu (GPRS)";
    public const string DisplayWapSession = "WAP Oturumu";
}
