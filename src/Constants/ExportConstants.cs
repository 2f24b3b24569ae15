namespace GartaTro.UI.Constants;

/// <summary>
/// Sheet names, headers, formats, colours and log templates of the modern Excel reports (ExcelExportService.CommonContactsAndCoLocation.cs).
/// </summary>
public static class ExportConstants
{
    // Genel
    public const string ExcelFontName = "Segoe UI";
    public const double ExcelFontSize = 10;
    public const string DateTimeFormat = "dd.MM.yyyy HH:mm:ss";
    public const string FileTimestampFormat = "yyyyMMdd_HHmmss";
    public const string FileNameFormat = "Analiz_Raporu_{0}.xlsx";
    public const string ReportDate = "Rapor Tarihi";

    // Renkler
    public const string HeaderFontColor = "#1F4E79";
    public const string ModernHeaderColor = "#1976D2";
    public const string BorderColor = "#CBD5E1";
    public const string ModernBorderColor = "#94A3B8";
    public const string VeryLightGray = "#F8FAFC";

    // Ortak temaslar
    public const string CommonContactsSheetName = "Ortak Temaslar";
    public const string CommonContactsReportTitle = "ORTAK TEMAS ANALİZİ RAPORU";
    public const string AssociatedPhoneNumber = "İlişkili Telefon Numarası";
    public const string TotalCommonContacts = "Toplam Ortak Temas";
    public const string PhoneNumber = "Telefon Numarası";
    public const string MatchingTimesCount = "Eşleşme Sayısı";
    public const string TotalCallsCount = "Toplam Çağrı";
    public const string CallDetails = "Çağrı Detayları";
    public const string CommonContactsExportCompletedMessage = "Ortak temas raporu Excel'e aktarıldı: {FilePath}";
    public const string CommonContactsExportErrorMessage = "Ortak temas raporu Excel'e aktarılırken hata oluştu";

    // Baz istasyonu konumları
    public const string BaseStationExcelStartingMessage = "Baz istasyonu konum raporu Excel'e aktarılıyor";
    public const string BaseStationSheetName = "Baz İstasyonları";
    public const string BaseStationLocationReport = "BAZ İSTASYONU KONUM RAPORU";
    public const string CellIdColumn = "CellID";
    public const string OperatorColumn = "Operatör";
    public const string CitySubscriberColumn = "Şehir / Abone No";
    public const string CitySubscriberFormat = "{0} / {1}";
    public const string InteractionCountColumn = "İletişim";
    public const string UsageInformation = "Kullanım Bilgisi";
    public const string LocationQualityColumn = "Konum Kalitesi";
    public const string AddressColumn = "Adres";
    public const string LocationCoordinatesColumn = "Koordinat";
    public const string BaseStationExcelRecordCountMessage = "Baz istasyonu konum raporu kaydedildi: {FilePath}";

    // Ortak nokta (birliktelik)
    public const string CoLocationSheetName = "Ortak Nokta Analizi";
    public const string CoLocationReportTitle = "ORTAK NOKTA (BİRLİKTELİK) ANALİZİ RAPORU";
    public const string CoLocationTotalMatches = "Toplam Eşleşme";
    public const string CoLocationUniqueParticipants = "Benzersiz Katılımcı";
    public const string CoLocationTimeHeader = "Zaman Aralığı";
    public const string CoLocationNameHeader = "Ad Soyad";
    public const string CoLocationNumberHeader = "Numara";
    public const string CoLocationStayTimeHeader = "Sinyal Zamanları";
    public const string CoLocationDistanceHeader = "Mesafe";
    public const string CoLocationLocationHeader = "İl/İlçe/Mah";
    public const string CoLocationBaseNumberHeader = "Baz Numaraları";
    public const string CoLocationExportCompletedMessage = "Ortak nokta raporu Excel'e aktarıldı: {FilePath}";
    public const string CoLocationExportErrorMessage = "Ortak nokta raporu Excel'e aktarılırken hata oluştu";
}
