namespace GartaTro.UI;

/// <summary>
/// Named UI texts of the analysis models and report column defaults (column headers, placeholders).
/// </summary>
public static class Strings
{
    // Report column headers (ReportSectionItem.GetDefaultColumnsForType)
    public const string Config_Col_Word = "Kelime";
    public const string Config_Col_Count = "Adet";
    public const string Config_Col_Label = "Etiket";
    public const string Config_Col_Contact = "Kişi";
    public const string Config_Col_Rank = "Sıra";
    public const string Config_Col_Key = "Tanım";
    public const string Config_Col_Duration = "Süre";
    public const string Config_Col_DialDigits = "Numara";
    public const string Config_Col_Total = "Toplam";
    public const string Config_Col_SIMUsage = "SIM Kullanımı";
    public const string Config_Col_IMEI = "IMEI";
    public const string Config_Col_Model = "Model";
    public const string Config_Col_Subscribers = "Aboneler";
    public const string Config_Col_PhoneNumber = "Telefon Numarası";
    public const string Config_Col_NightCount = "Gece Sayısı";
    public const string Config_Col_PrimaryContact = "Birincil Temas";
    public const string Config_Col_Rehber = "Rehber";
    public const string Config_Col_FullName = "Ad Soyad";
    public const string Config_Col_CallCount = "Arama Sayısı";
    public const string Config_Col_Num = "No";
    public const string Config_Col_FormTitle = "Başlık";
    public const string Config_Col_Description = "Açıklama";
    public const string Config_Col_Info = "Bilgi";
    public const string Col_CommonInterlocutor3 = "Ortak Muhatap";
    public const string Col_CommonInterlocutor4 = "Ortak Muhatap Detayı";
    public const string Queries_Query_SimUsage = "SIM Bazlı Arama";
    public const string Queries_Query_SimUsage_Misscall = "SIM Bazlı Cevapsız Arama";

    // Co-location / movement segments (LocationAtTime.cs)
    public const string LocationAtTime_DefaultSignalType = "Arama";
    public const string LocationAtTimeGrupla_Dash = " - ";
    public const string MovementSegmentItem_TekOlay = "Tek olay";

    // Pairwise communication (PairwiseCommunication.cs)
    public const string PairwiseCommunication_ZeroDuration = "00:00:00";

    // Shared IMEI overlap (SharedImeiOverlap.cs)
    public const string SharedImeiAnalysis_ScopeIntraSubscriber = "Abone İçi";
    public const string SharedImeiAnalysis_ScopeCrossSubscriber = "Aboneler Arası Paylaşılan Cihaz";
    public const string SharedImeiAnalysis_ScopeSubscriberSet = "Abonenin Kendi Hatları";
    public const string SharedImeiAnalysis_TransitionShared = "Ortak Kullanım";

    // Timeline (TimelineAnalysisService.Records.cs)
    public const string Subscriber_Unavailable = "Abone bilgisi yok";
    public const string Common_0_Seconds = "0 sn";
    public const string Timeline_Text_Message = "SMS";
    public const string Timeline_Landline_Call = "Sabit Hat Araması";
}
