namespace TextConstants;

/// <summary>
/// Defaults and sentence pieces of the collective report data and subscriber paragraphs.
/// </summary>
public static class ReportCollective
{
    // CollectiveReportData defaults
    public const string DefaultTimeStart = "00:00";
    public const string DefaultTimeEnd = "23:59";
    public const string DefaultCourtName = "Ağır Ceza Mahkemesine";
    public const string DefaultCourtCity = "";
    public const string DefaultCaseNo = "-";
    public const string DefaultPlaintiff = "K.H.";
    public const string DefaultReportStyleType = "Standart";
    public const string DefaultCoLocationTolerance = "±60 dakika";
    public const string DefaultCoLocationDistanceTolerance = "±500 m";

    // SubscriberDetailReport
    public const string DefaultDetectionType = "HTS Kaydı";

    // "{Prefix}{kullanıcı}{PhoneMiddle}{numara}{IdentityNoUserSuffix}{TC + IdentityNoSuffix}{abone}{SuffixPeriod}"
    public const string SubscriberUsageUserLinePrefix = "Yapılan incelemede, ";
    public const string SubscriberPhoneMiddle = " tarafından kullanıldığı değerlendirilen ";
    public const string SubscriberIdentityNoUserSuffix = " numaralı hattın abonesinin ";
    public const string SubscriberIdentityNoSuffix = " T.C. kimlik numaralı ";
    public const string SubscriberUsageUserLineSuffixPeriod = " olduğu tespit edilmiştir.";

    // "{Prefix}{kullanıcı}{HtsMiddle}{numara}{HtsSuffix}"
    public const string SubscriberUsageHtsMiddle = " tarafından kullanılan ";
    public const string SubscriberUsageHtsSuffix = " numaralı hatta ait HTS kayıtları incelenmiştir.";

    public const string SubscriberPhoneNoUserSuffix = " numaralı hattın kullanıcı bilgisine ulaşılamamıştır.";
    public const string SubscriberEmptyRecordsSuffix = " numaralı hatta ait incelenen tarih aralığında HTS kaydı bulunmamaktadır.";

    // "{Prefix}{arama}{Between}{sms}{GprsBetween}{gprs:GprsFormat}{GprsSuffix}" / "...{sms}{NoGprsSuffix}"
    public const string SubscriberTrafficPrefix = "İncelenen dönemde hatta ait ";
    public const string SubscriberTrafficBetween = " adet görüşme, ";
    public const string SubscriberTrafficGprsBetween = " adet SMS ve ";
    public const string SubscriberTrafficGprsFormat = "N0";
    public const string SubscriberTrafficGprsSuffix = " adet GPRS (internet) bağlantı kaydı tespit edilmiştir.";
    public const string SubscriberTrafficNoGprsSuffix = " adet SMS kaydı tespit edilmiştir.";
}
