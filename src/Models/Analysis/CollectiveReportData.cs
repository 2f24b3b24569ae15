using GartaTro.UI.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GartaTro.UI.Models.Analysis
{
    /// <summary>
    /// Toplu tespit raporu veri modeli
    /// </summary>
    public class CollectiveReportData
    {
        /// <summary>
        /// Default heading used when the caller does not override the project name.
        /// </summary>
        private string _projectName = "HTS ANALİZ & GÖRSELLEŞTİRME MERKEZİ";
        public string ProjectName
        {
            get => _projectName;
            set => _projectName = value;
        }

        /// <summary>
        /// Set from the local clock when the instance is built. A report built before midnight and
        /// rendered after it keeps the earlier date.
        /// </summary>
        private DateTime _reportDate = DateTime.Now;
        public DateTime ReportDate
        {
            get => _reportDate;
            set => _reportDate = value;
        }

        /// <summary>
        /// Olay tarihi (genellikle en yaygın tarih)
        /// </summary>
        private DateTime? _eventDate;
        /// <summary>
        /// Nullable, so "no event date chosen" is distinct from any real date. Consumers must
        /// handle null before formatting.
        /// </summary>
        public DateTime? EventDate
        {
            get => _eventDate;
            set => _eventDate = value;
        }
        
        /// <summary>Olay tarihi başlangıç (04.08.2024)</summary>
        private DateTime? _eventDateStart;
        public DateTime? EventDateStart
        {
            get => _eventDateStart;
            set => _eventDateStart = value;
        }
        
        /// <summary>Olay tarihi bitiş (04.08.2024)</summary>
        private DateTime? _eventDateEnd;
        public DateTime? EventDateEnd
        {
            get => _eventDateEnd;
            set => _eventDateEnd = value;
        }
        
        /// <summary>Olay zamanı başlangıç saati (15:36)</summary>
        private string _eventTimeStart = TextConstants.ReportCollective.DefaultTimeStart;
        /// <summary>
        /// Times are kept as strings separate from the date fields. The event window is the date
        /// pair combined with these times, and nothing here checks that start precedes end.
        /// </summary>
        public string EventTimeStart
        {
            get => _eventTimeStart;
            set => _eventTimeStart = value;
        }
        
        /// <summary>Olay zamanı bitiş saati (16:06)</summary>
        private string _eventTimeEnd = TextConstants.ReportCollective.DefaultTimeEnd;
        public string EventTimeEnd
        {
            get => _eventTimeEnd;
            set => _eventTimeEnd = value;
        }
        
        /// <summary>Olay tarihi filtresi aktif mi? (Tarih aralığı kesişen hatlara filtreleme uygula)</summary>
        private bool _isEventDateFilterActive;
        /// <summary>
        /// When false, the event date and time window are carried but not applied as a filter on
        /// lines.
        /// </summary>
        public bool IsEventDateFilterActive
        {
            get => _isEventDateFilterActive;
            set => _isEventDateFilterActive = value;
        }
        
        /// <summary>Ortak Baz Bilgileri filtreleme - minimum abone sayısı (varsayılan: 2)</summary>
        private int _commonBaseMinSubscribers = 2;
        /// <summary>
        /// A common base station is reported only when at least this many subscribers hit it. The
        /// default of 2 is the smallest count that makes a station "common".
        /// </summary>
        public int CommonBaseMinSubscribers
        {
            get => _commonBaseMinSubscribers;
            set => _commonBaseMinSubscribers = value;
        }
        
        /// <summary>Ortak Baz Bilgileri filtreleme - minimum sinyal sayısı (varsayılan: 1)</summary>
        private int _commonBaseMinSignals = 1;
        /// <summary>
        /// The minimum signal count per station. The default of 1 means any single signal
        /// qualifies.
        /// </summary>
        public int CommonBaseMinSignals
        {
            get => _commonBaseMinSignals;
            set => _commonBaseMinSignals = value;
        }
        
        /// <summary>Ortak Baz Bilgileri - Sadece olay etkin tarih aralığındaki sinyalleri dikkate al (tarih ve zaman kesişimi)</summary>
        private bool _commonBaseOnlyEventDate;
        /// <summary>
        /// When true, only signals inside the event date and time window count toward common base
        /// stations. The thresholds above still apply.
        /// </summary>
        public bool CommonBaseOnlyEventDate
        {
            get => _commonBaseOnlyEventDate;
            set => _commonBaseOnlyEventDate = value;
        }

        /// <summary>Mahkeme adı</summary>
        private string _courtName = TextConstants.ReportCollective.DefaultCourtName;
        public string CourtName
        {
            get => _courtName;
            set => _courtName = value;
        }

        /// <summary>İl</summary>
        private string _courtCity = TextConstants.ReportCollective.DefaultCourtCity;
        public string CourtCity
        {
            get => _courtCity;
            set => _courtCity = value;
        }

        /// <summary>Esas No</summary>
        private string _caseNo = TextConstants.ReportCollective.DefaultCaseNo;
        public string CaseNo
        {
            get => _caseNo;
            set => _caseNo = value;
        }

        private string _complainant;
        public string Complainant
        {
            get => _complainant;
            set => _complainant = value;
        }

        private string _defendantsText;
        public string DefendantsText
        {
            get => _defendantsText;
            set => _defendantsText = value;
        }

        /// <summary>Müşteki/Suçtan Zarar Gören</summary>
        private string _plaintiff = TextConstants.ReportCollective.DefaultPlaintiff;
        public string Plaintiff
        {
            get => _plaintiff;
            set => _plaintiff = value;
        }

        /// <summary>Suç türü</summary>
        private string _crimeType;
        public string CrimeType
        {
            get => _crimeType;
            set => _crimeType = value;
        }

        /// <summary>Suç tarihi ve saati (Metin)</summary>
        private string _crimeDateText;
        public string CrimeDateText
        {
            get => _crimeDateText;
            set => _crimeDateText = value;
        }

        /// <summary>Görev tarihi</summary>
        private string _assignmentDate;
        public string AssignmentDate
        {
            get => _assignmentDate;
            set => _assignmentDate = value;
        }

        /// <summary>Ek süre (gün)</summary>
        private string _allowedDaysText;
        public string AllowedDaysText
        {
            get => _allowedDaysText;
            set => _allowedDaysText = value;
        }

        /// <summary>Mahkeme kararı bilgisi</summary>
        private string _courtDecreeText;
        public string CourtDecreeText
        {
            get => _courtDecreeText;
            set => _courtDecreeText = value;
        }

        /// <summary>SAYIN HAKİM! paragrafındaki olay detayları metni.</summary>
        private string _incidentDetailsText;
        public string IncidentDetailsText
        {
            get => _incidentDetailsText;
            set => _incidentDetailsText = value;
        }

        /// <summary>Rapor stil türü.</summary>
        private string _reportStyleType = TextConstants.ReportCollective.DefaultReportStyleType;
        public string ReportStyleType
        {
            get => _reportStyleType;
            set => _reportStyleType = value;
        }

        /// <summary>
        /// Tüm hatlardaki toplam HTS kayıt dosyası (dosya) sayısı.
        /// </summary>
        private int _totalHtsFileCount;
        /// <summary>
        /// A sum over all lines, so it can exceed the number of subscribers when one line has
        /// several files.
        /// </summary>
        public int TotalHtsFileCount
        {
            get => _totalHtsFileCount;
            set => _totalHtsFileCount = value;
        }

        /// <summary>
        /// Dijital Materyaller tablosu: şüpheli verisi olan numaralar/hatlar (Numara, Hat Sahibi, Kayıt Sayısı, Sahte IMEI, Hat Durumu).
        /// </summary>
        private List<DigitalMaterialItem> _digitalMaterials = new List<DigitalMaterialItem>();
        public List<DigitalMaterialItem> DigitalMaterials
        {
            get => _digitalMaterials;
            set => _digitalMaterials = value;
        }

        /// <summary>
        /// Ek Rapor (Bilgi) alanı: "*[Numara] numarasına ait detaylı HTS kayıtları..." ifadelerinin altında sütun tablolar (sayfa düzeninde).
        /// </summary>
        private List<SubscriberDetailReport> _subscribers = new List<SubscriberDetailReport>();
        /// <summary>
        /// Each entry yields one detail section. List order is the order they appear in.
        /// </summary>
        public List<SubscriberDetailReport> Subscribers
        {
            get => _subscribers;
            set => _subscribers = value;
        }
        
        /// <summary>
        /// Pairwise ortak aramalar - iki abone arasındaki ortak konum analizi
        /// </summary>
        private List<PairwiseCommunication> _pairwiseCommunications = new List<PairwiseCommunication>();
        public List<PairwiseCommunication> PairwiseCommunications
        {
            get => _pairwiseCommunications;
            set => _pairwiseCommunications = value;
        }
        
        /// <summary>
        /// Pairwise ayrıntılı rapor - Olay tarihi/zaman, IMEI, baz, haritada gösterim ve rapor olay tarih zamanındaki hat konumu
        /// </summary>
        private List<DetailedPairwiseReport> _detailedPairwiseReports = new List<DetailedPairwiseReport>();
        public List<DetailedPairwiseReport> DetailedPairwiseReports
        {
            get => _detailedPairwiseReports;
            set => _detailedPairwiseReports = value;
        }
        
        /// <summary>
        /// Hatlar Arasındaki Ortak IMEI
        /// </summary>
        private List<SharedImeiOverlap> _sharedImeis = new List<SharedImeiOverlap>();
        public List<SharedImeiOverlap> SharedImeis
        {
            get => _sharedImeis;
            set => _sharedImeis = value;
        }

        /// <summary>
        /// Sadece aboneler arası ortak IMEI kayıtları.
        /// </summary>
        public IEnumerable<SharedImeiOverlap> InterSubscriberSharedImeis =>
            SharedImeis.Where(a => a.IsInterSubscriber);

        /// <summary>
        /// Aboneler arası olmayan ortak IMEI kayıtları.
        /// </summary>
        public IEnumerable<SharedImeiOverlap> AllRecordsSharedImeis =>
            SharedImeis.Where(a => !a.IsInterSubscriber);
        
        /// <summary>
        /// Çapraz Referans Rehber - Bir aboneyle, diğer aboneler arasında ortak olan rehber numarası (iletişim halinde olan kişileri bulur)
        /// </summary>
        private List<CrossReferenceContactMatch> _crossReferenceMatches = new List<CrossReferenceContactMatch>();
        public List<CrossReferenceContactMatch> CrossReferenceMatches
        {
            get => _crossReferenceMatches;
            set => _crossReferenceMatches = value;
        }

        /// <summary>
        /// Olay gününden birkaç saat önce/sonra baz istasyonu ile bilinen konum eşleştirmesi sonuçları.
        /// </summary>
        private List<LocationAtTime> _eventDayLocations = new List<LocationAtTime>();
        public List<LocationAtTime> EventDayLocations
        {
            get => _eventDayLocations;
            set => _eventDayLocations = value;
        }

        /// <summary>
        /// Aboneler arasında ortak aranan rehber numaralarının tablosu.
        /// </summary>
        private List<CommonContactReportItem> _commonContacts = new List<CommonContactReportItem>();
        public List<CommonContactReportItem> CommonContacts
        {
            get => _commonContacts;
            set => _commonContacts = value;
        }
        
        /// <summary>
        /// Ortak Baz Bilgileri - Abonelerin baz istasyonlarının ortak tablosu
        /// </summary>
        private List<CommonBaseStationReportItem> _commonBaseStations = new List<CommonBaseStationReportItem>();
        public List<CommonBaseStationReportItem> CommonBaseStations
        {
            get => _commonBaseStations;
            set => _commonBaseStations = value;
        }

        /// <summary>Mutlak birlikte bulunma başlangıç tarihi.</summary>
        private DateTime? _coLocationStartDate;
        /// <summary>
        /// Window for co-location checks, kept apart from the event window so the two can differ.
        /// Null dates leave the window unset.
        /// </summary>
        public DateTime? CoLocationStartDate
        {
            get => _coLocationStartDate;
            set => _coLocationStartDate = value;
        }

        /// <summary>Mutlak birlikte bulunma bitiş tarihi.</summary>
        private DateTime? _coLocationEndDate;
        public DateTime? CoLocationEndDate
        {
            get => _coLocationEndDate;
            set => _coLocationEndDate = value;
        }

        /// <summary>Mutlak birlikte bulunma başlangıç saati (HH:mm).</summary>
        private string _coLocationStartTime = TextConstants.ReportCollective.DefaultTimeStart;
        /// <summary>
        /// Starts with the same default times as the event window, but changes to one do not
        /// propagate to the other.
        /// </summary>
        public string CoLocationStartTime
        {
            get => _coLocationStartTime;
            set => _coLocationStartTime = value;
        }

        /// <summary>Mutlak birlikte bulunma bitiş saati (HH:mm).</summary>
        private string _coLocationEndTime = TextConstants.ReportCollective.DefaultTimeEnd;
        public string CoLocationEndTime
        {
            get => _coLocationEndTime;
            set => _coLocationEndTime = value;
        }

        /// <summary>
        /// Zaman toleransı (dakika): hatlardan biri olay zamanında baz verisine hiç sahip değilse,
        /// diğer hattın olay zamanına en yakın baz kaydıyla ±X dakika karşılaştırılır.
        /// </summary>
        private int _coLocationToleranceMinutes = 60;
        /// <summary>
        /// Used only when one line has no base-station record at the event time. With the default
        /// 60, that line's record nearest the event is compared with the other line within 60
        /// minutes before or after.
        /// </summary>
        public int CoLocationToleranceMinutes
        {
            get => _coLocationToleranceMinutes;
            set => _coLocationToleranceMinutes = value;
        }

        /// <summary>Rapor başlık metni (örn. "±60 dakika").</summary>
        private string _coLocationToleranceText = TextConstants.ReportCollective.DefaultCoLocationTolerance;
        /// <summary>
        /// Display text only; it is not derived from CoLocationToleranceMinutes. Changing the
        /// number without updating this text makes the report heading disagree with the
        /// computation.
        /// </summary>
        public string CoLocationToleranceText
        {
            get => _coLocationToleranceText;
            set => _coLocationToleranceText = value;
        }

        /// <summary>
        /// Mesafe toleransı (metre): iki hattın baz koordinatı arasındaki mesafe bu değeri geçerse birlikte bulunma sayılmaz.
        /// </summary>
        private int _coLocationDistanceToleranceMeters = 500;
        /// <summary>
        /// Two lines count as co-located only when their base coordinates are at most this far
        /// apart. With the default 500, stations 600 m apart are excluded.
        /// </summary>
        public int CoLocationDistanceToleranceMeters
        {
            get => _coLocationDistanceToleranceMeters;
            set => _coLocationDistanceToleranceMeters = value;
        }

        /// <summary>Rapor başlık metni (örn. "±500 m").</summary>
        private string _coLocationDistanceToleranceText = TextConstants.ReportCollective.DefaultCoLocationDistanceTolerance;
        /// <summary>
        /// Like the time text, this heading is set independently of the meter value and must be
        /// kept in step by the caller.
        /// </summary>
        public string CoLocationDistanceToleranceText
        {
            get => _coLocationDistanceToleranceText;
            set => _coLocationDistanceToleranceText = value;
        }

        /// <summary>Birlikte bulunma sonuçları (mod/şartlara göre filtrelenmiş).</summary>
        private List<CoLocationResult> _coLocationResults = new List<CoLocationResult>();
        /// <summary>
        /// Holds results already filtered by the active mode and conditions; this class applies no
        /// further filtering.
        /// </summary>
        public List<CoLocationResult> CoLocationResults
        {
            get => _coLocationResults;
            set => _coLocationResults = value;
        }
    }
}
