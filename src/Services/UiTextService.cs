namespace GartaTro.UI.Services;

/// <summary>
/// Placeholder texts that the report tables filter out of name and location lists (ReportTemplateService.PdfDrawing.cs).
/// </summary>
public static class UiTextService
{
    public const string SubscriberUnknown = "Bilinmeyen Abone";
    public const string BaseStationUnknownShort = "Bilinmiyor";
    // Equals the empty result of BaseStationParser.FormatCityDistrictMahalle.
    public const string EmptyPlaceholder = "-";
    public const string UnsignedCoordLabel = "Koordinat yok";
    public const string BsLocationUnknown = "Baz konumu bilinmiyor";
    public const string SurveyUnsigned = "Konum tespit edilemedi";
    public const string DateFallbackUnknown = "Bilinmiyor";
}
