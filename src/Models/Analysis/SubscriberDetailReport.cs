using GartaTro.UI.Helpers;
using GartaTro.UI.Models;
using System.Collections.Generic;

namespace GartaTro.UI.Models.Analysis
{
    /// <summary>
    /// Raporun Ek Rapor (Bilgi) alanındaki tek abone için veri modeli.
    /// </summary>
    public class SubscriberDetailReport
    {
        /// <summary>Numara.</summary>
        private string _phoneNumber = string.Empty;
        public string PhoneNumber
        {
            get => _phoneNumber;
            set => _phoneNumber = value;
        }

        /// <summary>Ad Soyad.</summary>
        private string _fullName = string.Empty;
        public string FullName
        {
            get => _fullName;
            set => _fullName = value;
        }

        /// <summary>Ad.</summary>
        private string _name;
        public string Name
        {
            get => _name;
            set => _name = value;
        }

        /// <summary>Soyad.</summary>
        private string _surname;
        public string Surname
        {
            get => _surname;
            set => _surname = value;
        }

        /// <summary>TC No.</summary>
        private string _identityNo;
        public string IdentityNo
        {
            get => _identityNo;
            set => _identityNo = value;
        }

        /// <summary>Doğum Tarihi (dd.MM.yyyy formatında).</summary>
        public string BirthDate
        {
            // Both get and set pass through DateHelper.FormatBirthDate. The stored value is
            // already normalized, and reads normalize again, so any input form is presented in a
            // single format.
            get => DateHelper.FormatBirthDate(_birthDate);
            set => _birthDate = DateHelper.FormatBirthDate(value);
        }
        /// <summary>
        /// Holds the value after formatting by the setter, not the raw input.
        /// </summary>
        private string _birthDate;

        /// <summary>Doğum yeri.</summary>
        private string _birthPlace;
        public string BirthPlace
        {
            get => _birthPlace;
            set => _birthPlace = value;
        }

        /// <summary>Baba Adı.</summary>
        private string _fatherName;
        public string FatherName
        {
            get => _fatherName;
            set => _fatherName = value;
        }

        /// <summary>Ana Adı.</summary>
        private string _motherName;
        public string MotherName
        {
            get => _motherName;
            set => _motherName = value;
        }

        /// <summary>Adres.</summary>
        private string _address;
        public string Address
        {
            get => _address;
            set => _address = value;
        }

        /// <summary>İl.</summary>
        private string _city;
        public string City
        {
            get => _city;
            set => _city = value;
        }

        /// <summary>İlçe.</summary>
        private string _district;
        public string District
        {
            get => _district;
            set => _district = value;
        }

        /// <summary>Şebeke (Turkcell, Vodafone, Türk Telekom...).</summary>
        private string _operator;
        public string Operator
        {
            get => _operator;
            set => _operator = value;
        }

        /// <summary>Abonelik Açılış Tarihi.</summary>
        private string _subscriptionStartDate;
        public string SubscriptionStartDate
        {
            get => _subscriptionStartDate;
            set => _subscriptionStartDate = value;
        }

        /// <summary>Abonelik Kapanış Tarihi (aktifse boş kalabilir).</summary>
        private string _subscriptionEndDate;
        public string SubscriptionEndDate
        {
            get => _subscriptionEndDate;
            set => _subscriptionEndDate = value;
        }

        /// <summary>Hat Durumu (Aktif/Pasif/İptal vb.).</summary>
        private string _status;
        public string Status
        {
            get => _status;
            set => _status = value;
        }

        /// <summary>Kayıt Dosyasında Olan Toplam Arama Sayısı.</summary>
        private int _totalCallCount;
        public int TotalCallCount
        {
            get => _totalCallCount;
            set => _totalCallCount = value;
        }

        /// <summary>Kayıt Dosyasında Olan Toplam Numaraya Gönderilen SMS Sayısı.</summary>
        private int _totalSmsCount;
        public int TotalSmsCount
        {
            get => _totalSmsCount;
            set => _totalSmsCount = value;
        }

        /// <summary>Kayıt Dosyasında Olan Toplam İnternet Bağlantı Sayısı.</summary>
        private int _totalGprsCount;
        public int TotalGprsCount
        {
            get => _totalGprsCount;
            set => _totalGprsCount = value;
        }

        /// <summary>Fiili Kullanıcı (Varsa). Abonenin hattını kullanan farklı kişi.</summary>
        private string _actualUser;
        public string ActualUser
        {
            get => _actualUser;
            set => _actualUser = value;
        }

        /// <summary>Detaylı HTS (şüpheli) kaydı var mı?</summary>
        private bool _hasHtsRecords = true;
        /// <summary>
        /// Defaults to true, so a newly created subscriber counts as having records until a loader
        /// clears it. While true, emptiness depends on the counters and counterpart summaries.
        /// </summary>
        public bool HasHtsRecords
        {
            get => _hasHtsRecords;
            set => _hasHtsRecords = value;
        }

        /// <summary>
        /// Holds a prepared summary text for this subscriber; nothing in this class computes it.
        /// </summary>
        private string _crimeDateLocationSummary;
        public string CrimeDateLocationSummary
        {
            get => _crimeDateLocationSummary;
            set => _crimeDateLocationSummary = value;
        }

        private string _incidentLocationStatement;
        public string IncidentLocationStatement
        {
            get => _incidentLocationStatement;
            set => _incidentLocationStatement = value;
        }
        
        /// <summary>
        /// Fiili kullanıcı bilgisi var ve abone adından farklı mı?
        /// </summary>
        public bool IsActualUserDifferent => 
            !string.IsNullOrWhiteSpace(ActualUser) && 
            !string.Equals(ActualUser.Trim(), FullName.Trim(), System.StringComparison.OrdinalIgnoreCase);

        /// <summary>Hedef cihaz olarak işaretli mi? (PDF raporu bu aboneleri isim listelerinden çıkarır; toplu analiz işaretlemez.)</summary>
        public bool IsTargetDevice { get; set; }
        
        /// <summary>
        /// Kullanıcı bilgisini uygun formatta döndürür (metin paragrafı için).
        /// </summary>
        public string UsageStatement
        {
            // Chooses one of three sentence forms. If a distinct actual user exists and the
            // subscriber name is present, the sentence names both the user and the registered
            // holder. If only a holder is known (actual user or subscriber name), it names that
            // person. Otherwise it falls back to the bare phone number.
            get
            {
                // The identity number is placed before the subscriber's name only when it holds
                // non-whitespace text. It is trimmed first, then given its suffix; when absent,
                // nothing is inserted, not even the suffix.
                var idPart = string.IsNullOrWhiteSpace(IdentityNo)
                    ? string.Empty
                    : IdentityNo.Trim() + TextConstants.ReportCollective.SubscriberIdentityNoSuffix;
                // A non-blank ActualUser wins over FullName, even when the two match ignoring
                // case. In that case the second branch runs and names the actual user's trimmed
                // text.
                var usageHolder = !string.IsNullOrWhiteSpace(ActualUser) ? ActualUser.Trim() : FullName.Trim();
                // The FullName check keeps the two-person form from printing an empty registered
                // holder. IsActualUserDifferent alone would also be true against an empty
                // FullName.
                if (IsActualUserDifferent && !string.IsNullOrWhiteSpace(FullName))
                {
                    // The order of pieces is user, phone, registered holder (optional identity
                    // number, then name). FullName is inserted untrimmed here, unlike usageHolder.
                    return $"{TextConstants.ReportCollective.SubscriberUsageUserLinePrefix}{usageHolder}{TextConstants.ReportCollective.SubscriberPhoneMiddle}{PhoneNumber}{TextConstants.ReportCollective.SubscriberIdentityNoUserSuffix}{idPart}{FullName}{TextConstants.ReportCollective.SubscriberUsageUserLineSuffixPeriod}";
                }
                else if (!string.IsNullOrWhiteSpace(usageHolder))
                {
                    return $"{TextConstants.ReportCollective.SubscriberUsageUserLinePrefix}{usageHolder}{TextConstants.ReportCollective.SubscriberUsageHtsMiddle}{PhoneNumber}{TextConstants.ReportCollective.SubscriberUsageHtsSuffix}";
                }
                // Reached only when both ActualUser and FullName are blank or whitespace.
                return PhoneNumber + TextConstants.ReportCollective.SubscriberPhoneNoUserSuffix;
            }
        }
        
        /// <summary>
        /// HTS kaydı yoksa (sayımlar 0 ve karşı taraf özeti yok)
        /// </summary>
        public bool IsEmptyOrNoRecords => !HasHtsRecords || 
            (TotalCallCount == 0 && TotalSmsCount == 0 && TotalGprsCount == 0 && 
             (CounterpartSummaries == null || 
              !System.Linq.Enumerable.Any(CounterpartSummaries)));
        
        /// <summary>
        /// Boş kayıt paragrafı için metin.
        /// </summary>
        public string EmptyRecordsStatement =>
            PhoneNumber + TextConstants.ReportCollective.SubscriberEmptyRecordsSuffix;
        
        /// <summary>
        /// Trafik özeti metni; kayıt yoksa boş kayıt ifadesi.
        /// </summary>
        public string TrafficSummaryText
        {
            get
            {
                // The empty-record sentence takes priority. A subscriber flagged as having no HTS
                // records gets it even when the counters are non-zero.
                if (IsEmptyOrNoRecords)
                {
                    return EmptyRecordsStatement;
                }
                
                // The GPRS clause appears only for a positive count. A zero count uses the shorter
                // sentence rather than printing "0" connections. Negative counts also take the
                // short form.
                if (TotalGprsCount > 0)
                {
                    // Only the GPRS count goes through a format string. Call and SMS counts use
                    // default integer formatting, so a digit-grouping format affects the GPRS
                    // figure alone.
                    return $"{TextConstants.ReportCollective.SubscriberTrafficPrefix}{TotalCallCount}{TextConstants.ReportCollective.SubscriberTrafficBetween}{TotalSmsCount}{TextConstants.ReportCollective.SubscriberTrafficGprsBetween}{TotalGprsCount.ToString(TextConstants.ReportCollective.SubscriberTrafficGprsFormat)}{TextConstants.ReportCollective.SubscriberTrafficGprsSuffix}";
                }
                else
                {
                    return $"{TextConstants.ReportCollective.SubscriberTrafficPrefix}{TotalCallCount}{TextConstants.ReportCollective.SubscriberTrafficBetween}{TotalSmsCount}{TextConstants.ReportCollective.SubscriberTrafficNoGprsSuffix}";
                }
            }
        }

        /// <summary>Bu numarayla kullanılan IMEI'ler.</summary>
        private List<string> _usedImeis = new List<string>();
        /// <summary>
        /// Each IMEI is kept as text; this list does no de-duplication.
        /// </summary>
        public List<string> UsedImeis
        {
            get => _usedImeis;
            set => _usedImeis = value;
        }

        /// <summary>Abonenin rehberinden çıkardığımız ek numaralar.</summary>
        private List<string> _additionalNumbers = new List<string>();
        public List<string> AdditionalNumbers
        {
            get => _additionalNumbers;
            set => _additionalNumbers = value;
        }

        /// <summary>Tarih aralığı metni.</summary>
        private string _dateRangeText;
        public string DateRangeText
        {
            get => _dateRangeText;
            set => _dateRangeText = value;
        }

        /// <summary>
        /// Rapor tablosundaki Tespit Türü sütunu için değer.
        /// </summary>
        private string _detectionType = TextConstants.ReportCollective.DefaultDetectionType;
        /// <summary>
        /// Starts with the shared default detection type, so the table column is never blank unless
        /// a caller overwrites it.
        /// </summary>
        public string DetectionType
        {
            get => _detectionType;
            set => _detectionType = value;
        }
        
        /// <summary>Mahkeme kararı bilgisi</summary>
        private string _courtOrderText;
        public string CourtOrderText
        {
            get => _courtOrderText;
            set => _courtOrderText = value;
        }

        /// <summary>
        /// GPRS bağlantı yapılan baz lokasyon bilgisi.
        /// Formatı: "LAC.CID (Alt bölge/İl - Adres [Tarih])" şeklinde ayrı satırlarda görüntülenir
        /// </summary>
        private string _gprsDistrictsSummary;
        public string GprsDistrictsSummary
        {
            get => _gprsDistrictsSummary;
            set => _gprsDistrictsSummary = value;
        }

        /// <summary>
        /// GPRS baz bilgisi mahalle özeti. İçerik formatı GprsDistrictsSummary ile aynıdır.
        /// </summary>
        private string _gprsNeighborhoodsSummary;
        public string GprsNeighborhoodsSummary
        {
            get => _gprsNeighborhoodsSummary;
            set => _gprsNeighborhoodsSummary = value;
        }

        /// <summary>
        /// CALLINFO'dan IMEI+numara bazlı tekil karşı taraf özeti (trafik dökümü tablosu için).
        /// </summary>
        private List<CounterpartCallSummary> _counterpartSummaries = new List<CounterpartCallSummary>();
        /// <summary>
        /// An empty list counts as "no counterpart summary" in IsEmptyOrNoRecords, and so does a
        /// null one.
        /// </summary>
        public List<CounterpartCallSummary> CounterpartSummaries
        {
            get => _counterpartSummaries;
            set => _counterpartSummaries = value;
        }

        /// <summary>
        /// Olay tarihinden birkaç saat önce/sonra baz istasyonu bağlantısı bilinen konumlar.
        /// </summary>
        private List<CrimeDateGprsStationInfo> _crimeDateGprsStations = new List<CrimeDateGprsStationInfo>();
        /// <summary>
        /// Defaults to an empty list, so readers can enumerate it without a null check unless a
        /// caller assigns null.
        /// </summary>
        public List<CrimeDateGprsStationInfo> CrimeDateGprsStations
        {
            get => _crimeDateGprsStations;
            set => _crimeDateGprsStations = value;
        }
    }
}
