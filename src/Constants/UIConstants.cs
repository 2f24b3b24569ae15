namespace GartaTro.UI.Constants;

/// <summary>
/// Shared table headers and UI placeholders used by the Excel reports.
/// </summary>
public static class UIConstants
{
    public static class TableHeaders
    {
        public const string BaseStation = "Baz İstasyonu";
        public const string NameSurname = "Ad Soyad";
    }

    public static class UI
    {
        public const string NotSpecified = "Belirtilmemiş";
        public const string OrderNumberHeader = "Sıra No";
    }
}
