namespace MILAREL.Localization;

/// <summary>
/// Texts, formats and the accent colour of the geo base-station items (GeoBaseStationItem.cs).
/// </summary>
public static class Strings
{
    // Equals the empty result of BaseStationParser.FormatCityDistrictMahalle, which LocationSummary compares with.
    public const string Dash = "-";
    public const string ColonSpace = ": ";
    public const string CommaSpace = ", ";
    public const string DateFormat = "dd.MM.yyyy HH:mm";
    public const string TimeFormat = "HH:mm";
    public const string HexAccent = "#3B82F6";

    public const string GeoNoCoordinates = "Koordinat yok";
    public const string GeoIdSuffix = " kayıt)";
    public const string GeoRecordSuffix = " kayıt";
    public const string GeoTabSubscribers = "Aboneler";
    public const string HistoryTotal = "Toplam";
    public const string GeoIndividualBaseStation = "Tekil Baz İstasyonu";
    public const string GeoCoLocation = "Ortak Konum";
    public const string GeoClose = "Yakın Baz";
    public const string GeoStatusNoDistance = "Aynı Baz (Mesafe Yok)";
    public const string GeoTimeUnknown = "Bilinmiyor";
    public const string GeoTimeGapPrefix = "En kısa zaman farkı: ";
    public const string GeoNoActivity = "Kayıtlı aktivite yok";

    public const string CoLocSPerson = "Kişilik";
    public const string CoLocGroup = "Grup";
    public const string CoLocSPersonAndClose = "Kişi Yakın Konumda (";
    public const string CoLocPairAndClose = "İkili Yakın Konum (";
    public const string CoLocSAwayCloseParent = " mesafede)";
    public const string CoLocDuplicateStation = "Mükerrer Baz İstasyonu";
}
