namespace GartaTro.UI;

/// <summary>
/// Sheet names, column headers, labels and log templates of the Excel exports (ExcelExportService.cs).
/// </summary>
public static class AppResources
{
    // Serilog message templates
    public const string Status_DataExportedToExcel = "{FileName} verileri Excel'e aktarıldı: {OutputPath}";
    public const string Status_IletisimExcelExport = "{Count} iletişim kaydı Excel'e aktarıldı: {OutputPath}";
    public const string Log_GetBaseStationsError = "Baz istasyonu listesi alınırken hata oluştu";
    public const string Status_BaseStationListExcelExport = "{Count} baz istasyonu Excel'e aktarıldı: {OutputPath}";
    public const string Status_MutualContactExcelExport = "Karşılıklı iletişim Excel'e aktarıldı: {Number1} - {Number2}, {Count} kayıt, {OutputPath}";
    public const string Status_CoLocationAnalysis = "{Count} ortak nokta sonucu Excel'e aktarıldı: {OutputPath}";
    public const string Status_CommonContacts = "{Count} ortak temas Excel'e aktarıldı: {FilePath}";
    public const string Status_CommonContactsExportFail = "Ortak temas listesi Excel'e aktarılamadı";
    public const string Status_CommonBaseStationExcelExport = "Ortak baz istasyonu analizi Excel'e aktarıldı: {FilePath}";
    public const string Status_CommonBaseStationExcelExportError = "Ortak baz istasyonu analizi Excel'e aktarılırken hata oluştu";
    public const string Status_TimelineExcelExportError = "Zaman çizelgesi Excel'e aktarılırken hata oluştu";
    public const string Status_SubscriberFullExportError = "Abone detay raporu Excel'e aktarılırken hata oluştu";

    // Sheet names (at most 31 characters)
    public const string Sheet_MutualContact = "Karşılıklı İletişim";
    public const string Status_SummarySheetName = "Özet";
    public const string Sheet_CoLocation = "Ortak Nokta";
    public const string UI_Label_MultiSubscriberLocal = "Çoklu Abone (Yerel)";
    public const string Ui_CommonContactAnalysis = "Ortak Temas Analizi";
    public const string Ui_CommonBaseStationAnalysis = "Ortak Baz İstasyonu Analizi";
    public const string UI_TimelineExport_SheetName = "Zaman Çizelgesi";
    public const string UI_TimelineExport_SummarySheetName = "Özet";
    public const string Ui_SubscriberFullDetail = "Abone Detay Raporu";
    public const string Ui_SubscriberFullContacts = "İletişimler";
    public const string Ui_SubscriberFullImei = "IMEI Kayıtları";
    public const string Ui_SubscriberFullBases = "Baz İstasyonları";
    public const string Ui_SubscriberFullSameName = "Aynı İsimli Aboneler";
    public const string Sheet_TargetSubscriber = "Hedef Abone";

    // Mutual contact summary
    public const string Ui_FieldNumber1 = "1. Numara";
    public const string Ui_FieldNumber2 = "2. Numara";
    public const string Status_ExportTotalRecords = "Toplam Kayıt";

    // Co-location
    public const string Status_ToponymicParserNoAddress = "Adres bilgisi yok";
    public const string App_ExactMatch = "Tam Eşleşme";
    public const string UI_Label_GroupLocation = "Merkez Grup";
    public const string UI_Label_MultiSubscriberLocalName = "Çoklu Abone";

    // Common base stations
    public const string UI_Info_ExportDate = "Dışa Aktarma Tarihi";
    public const string UI_Info_SubscribersLabel = "İncelenen Aboneler";
    public const string UI_Info_NotSelected = "Seçilmedi";
    public const string UI_Info_TotalStationLabel = "Toplam Baz İstasyonu";
    public const string Col_No = "No";
    public const string Col_BaseStation = "Baz İstasyonu";
    public const string Col_City = "İl";
    public const string Col_District = "İlçe";
    public const string Col_Address = "Adres";
    public const string UI_DataGrid_CommonContacted = "Ortak Kullanan Abone";
    public const string Col_TotalUsage = "Toplam Kullanım";
    public const string Col_UsageDetails = "Kullanım Detayları";

    // Timeline summary
    public const string UI_TimelineExport_Summary_TotalRecords = "Toplam Kayıt";
    public const string UI_TimelineExport_Summary_RecordsWithBaseInfo = "Baz Bilgisi Olan Kayıt";
    public const string UI_TimelineExport_Summary_UniqueStations = "Benzersiz Baz İstasyonu";
    public const string UI_TimelineExport_Summary_FirstRecord = "İlk Kayıt";
    public const string UI_TimelineExport_Summary_LastRecord = "Son Kayıt";

    // Subscriber full detail
    public const string Ui_CreatedDateTime = "Oluşturulma Tarihi";
    public const string Att_GSM = "GSM No";
    public const string UI_Info_NotAvailable = "Bilgi yok";
    public const string Ui_NameSurname = "Ad Soyad";
    public const string Ui_IdentityNumber = "T.C. Kimlik No";
    public const string Att_BirthDate = "Doğum Tarihi";
    public const string Ui_FatherName = "Baba Adı";
    public const string Ui_Address = "Adres";
    public const string Ui_RegistrationDate = "Kayıt Tarihi";
    public const string Ui_Format_DateTime = "dd.MM.yyyy HH:mm";
    public const string Ui_BillingAddress = "Fatura Adresi";
    public const string UI_ColHeader_SubscriptionStatus = "Abonelik Durumu";
    public const string UI_ColHeader_Mernis = "MERNİS Adresi";
    public const string Ui_SubscribeDate = "Abonelik Tarihi";
    public const string UI_ColHeader_UnsubscribeDate = "Abonelik İptal Tarihi";
    public const string Ui_PrepaidPostpaid = "Ön Ödemeli / Faturalı";
    public const string Ui_ResellerInfo = "Bayi Bilgisi";
    public const string Ui_FullDetail_SectionInfo = "ABONE BİLGİLERİ";
    public const string UI_SubscriberExport_NotesSection = "NOTLAR VE İŞARETLER";
    public const string UI_SubscriberExport_BookmarkStatus = "İşaret Durumu";
    public const string UI_SubscriberExport_BookmarkTagged = "İşaretli";
    public const string UI_SubscriberExport_BookmarkUntagged = "İşaretsiz";
    public const string UI_SubscriberExport_NotesList = "Notlar";

    // Subscriber route analysis
    public const string Status_ExportTotalTrip = "Toplam Yol";
    public const string UI_Route_Km = "km";
    public const string Status_RouteStepSummary = "Güzergah Adımları";
    public const string Att_Direction = "Yön";
    public const string Col_StartTime = "Başlangıç Zamanı";
    public const string UI_Info_FromBase = "Çıkış Bazı";
    public const string UI_Info_ToBase = "Varış Bazı";
    public const string Status_RouteMatchingRecords = "Eşleşen Kayıtlar";
    public const string Status_TargetCdrLocs = "Hedef Abone Konum Kayıtları";
    public const string Col_Records = "kayıt";
    public const string Att_DateTime = "Tarih / Saat";
    public const string Att_BaseNo = "Baz No";
    public const string Col_Operator = "Operatör";
    public const string Col_Latitude = "Enlem";
    public const string Col_Longitude = "Boylam";
    public const string Status_CompetitorAccuracy = "Karşı Taraflara Mesafe";
    public const string UI_TrackMap_Competitor = "Karşı Taraf";
    public const string App_Base = "Baz";
    public const string UI_TrackMap_Competitor_Dist = "Mesafe";
    public const string Col_SaniyeFarki = "Saniye Farkı";
    public const string UI_Speed_Kmh = "Hız (km/s)";
}
