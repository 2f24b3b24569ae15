/*
 * Builds an A4-style on-screen preview of an expert report from a ReportTemplate and a
 * CollectiveReportData, then exports the same pair to Word or PDF through ReportTemplateService.
 * The constructor fills the whole preview once through PopulatePreviewData, where template fields
 * override report data for header values. For each report section, a text fragment in that
 * section's LayoutVariant picks which of several grids is shown; the first matching keyword wins.
 * The save handlers drive a loading overlay through SetLoading from progress callbacks, then offer
 * to open the saved file. Preview lists are capped (50, 100, 200 or 250 rows) and count notes
 * report the full totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Models.Reporting;
using GartaTro.UI.Services.Export;
using Serilog;

namespace GartaTro.UI.Views
{
    /// <summary>
    /// Bilirkişi raporunun A4 sayfa düzeninde canlı önizleme ekranı.
    /// </summary>
    public partial class ReportPreviewWindow : Window
    {
        /// <summary>
        /// Read again at click time by the save handlers. PopulatePreviewData calls
        /// EnsureDefaultSections on this same instance, so the export receives the template as
        /// changed by that call.
        /// </summary>
        private readonly ReportTemplate _template;
        /// <summary>
        /// Source of every list and count in the preview; the same instance is passed unchanged to
        /// both exports.
        /// </summary>
        private readonly CollectiveReportData _reportData;
        private readonly ReportTemplateService _reportTemplateService;
        /// <summary>
        /// Passed as-is to the service; the saved file's full path comes back from the service, not
        /// from this field.
        /// </summary>
        private readonly string _outputDirectory;

        /// <summary>
        /// One entry of ListSubscribersPreview per subscriber. HasImeis is set from the same
        /// UsedImeis check that fills ImeiSummaryText, so it is true exactly when that text is
        /// non-empty.
        /// </summary>
        public class SubscriberPreviewItem
        {
            public string HeaderText { get; set; } = string.Empty;
            public string IdentityDetailText { get; set; } = string.Empty;
            public string TrafficSummaryText { get; set; } = string.Empty;
            public string ImeiSummaryText { get; set; } = string.Empty;
            public bool HasImeis { get; set; }
        }

        /// <summary>
        /// Row shape shared by the two grids of the two-stage IMEI layout: inter-subscriber and
        /// all-records. ConsumingNumbersText holds the phone numbers joined with ", ".
        /// </summary>
        public class SharedImeiPreviewItem
        {
            public string IMEI { get; set; } = string.Empty;
            public int TotalUsageCount { get; set; }
            public string ConsumingNumbersText { get; set; } = string.Empty;
        }

        public class CoLocationPreviewRow
        {
            public string TimeWindow { get; set; } = string.Empty;
            public string SuspectDisplay { get; set; } = string.Empty;
            public string SignalTimesDisplay { get; set; } = string.Empty;
            public string DistanceDisplay { get; set; } = string.Empty;
            public string BaseDisplay { get; set; } = string.Empty;
        }

        /// <summary>
        /// One row per co-location participant, produced by BuildCoLocationPreviewRows. Both the
        /// structured grid and the default co-location grid are bound to lists of this type. Blank
        /// TimeWindow, DistanceDisplay, LocationSummary or BaseDisplay on later rows of a result
        /// mimic merged cells.
        /// </summary>
        public class CoLocationStructuredPreviewRow
        {
            public string TimeWindow { get; set; } = string.Empty;
            public string ParticipantName { get; set; } = string.Empty;
            public string ParticipantNumber { get; set; } = string.Empty;
            public string SignalTimes { get; set; } = string.Empty;
            public string DistanceDisplay { get; set; } = string.Empty;
            public string LocationSummary { get; set; } = string.Empty;
            public string BaseDisplay { get; set; } = string.Empty;
        }

        /// <summary>
        /// One row per co-location result in the distance layout. ForensicEvaluation is chosen only
        /// from IsExactMatch.
        /// </summary>
        public class CoLocationDistancePreviewRow
        {
            public string TimeWindow { get; set; } = string.Empty;
            public string SuspectDisplay { get; set; } = string.Empty;
            public string DistanceDisplay { get; set; } = string.Empty;
            public string BaseDisplay { get; set; } = string.Empty;
            public string ForensicEvaluation { get; set; } = string.Empty;
        }

        /// <summary>
        /// One row per base-station group in the frequency layout. SessionCount is the number of
        /// results in that group, and CriticalityBadge is derived from it.
        /// </summary>
        public class CoLocationFrequencyPreviewRow
        {
            public string MultiSubscriberBadge { get; set; } = string.Empty;
            public string BaseStation { get; set; } = string.Empty;
            public string Participants { get; set; } = string.Empty;
            public int SessionCount { get; set; }
            public string TimeRange { get; set; } = string.Empty;
            public string CriticalityBadge { get; set; } = string.Empty;
        }

        /// <summary>
        /// Row of the default chronological event-day layout; StepNo is a running "Adım n" label.
        /// </summary>
        public class TimelineStepPreviewRow
        {
            public string StepNo { get; set; } = string.Empty;
            public string DateText { get; set; } = string.Empty;
            public string SubscriberInfo { get; set; } = string.Empty;
            public string BaseStation { get; set; } = string.Empty;
            public string LocationText { get; set; } = string.Empty;
            public string Address { get; set; } = string.Empty;
        }

        /// <summary>
        /// Row of the compressed-segment event-day layout; its values come from
        /// MovementSegmentItem.BuildCompressedSegments.
        /// </summary>
        public class TimelineSegmentPreviewRow
        {
            public string SegmentName { get; set; } = string.Empty;
            public string SubscriberInfo { get; set; } = string.Empty;
            public string TimeWindow { get; set; } = string.Empty;
            public string DurationText { get; set; } = string.Empty;
            public string BaseAndLocation { get; set; } = string.Empty;
            public string MovementStatus { get; set; } = string.Empty;
        }

        /// <summary>
        /// Row of the two-hour matrix layout. SubAInfo, SubBInfo and SubCInfo hold at most the
        /// first three distinct subscribers found in the event-day locations.
        /// </summary>
        public class TimelineMatrixPreviewRow
        {
            public string HourRange { get; set; } = string.Empty;
            public string SubAInfo { get; set; } = string.Empty;
            public string SubBInfo { get; set; } = string.Empty;
            public string SubCInfo { get; set; } = string.Empty;
            public string ComparisonEvaluation { get; set; } = string.Empty;
        }

        /// <summary>
        /// Row of the phase layout. PhaseBadge and DirectionEvaluation come from the row's index
        /// third within the time-sorted signals, not from the signal content.
        /// </summary>
        public class TimelinePhasePreviewRow
        {
            public string PhaseBadge { get; set; } = string.Empty;
            public string DateText { get; set; } = string.Empty;
            public string SubscriberInfo { get; set; } = string.Empty;
            public string BaseStation { get; set; } = string.Empty;
            public string LocationText { get; set; } = string.Empty;
            public string DirectionEvaluation { get; set; } = string.Empty;
        }

        /// <summary>
        /// The preview is built only here, so it reflects the template and data as they stand at
        /// construction. The Word and PDF handlers read the fields again when clicked.
        /// </summary>
        public ReportPreviewWindow(ReportTemplate template, CollectiveReportData reportData, ReportTemplateService reportTemplateService, string outputDirectory)
        {
            // Must run before any field assignment or PopulatePreviewData call, because every
            // named Txt*, Grid* and Section* element is created by it.
            InitializeComponent();
            _template = template;
            _reportData = reportData;
            _reportTemplateService = reportTemplateService;
            _outputDirectory = outputDirectory;

            PopulatePreviewData();
        }

        /// <summary>
        /// Fills every preview element in order: header, party rows, section visibility, summary,
        /// subscribers, pairwise, common contacts, shared IMEI, co-location, event-day timeline,
        /// signature. It all runs inside one try block. An exception logs, shows a warning, and
        /// leaves the later sections unfilled while the window stays open.
        /// </summary>
        private void PopulatePreviewData()
        {
            try
            {
                // Each of these values prefers the template when it is non-whitespace. Otherwise
                // it falls back to the report data, which may itself be null.
                var court = !string.IsNullOrWhiteSpace(_template.CourtName) ? _template.CourtName : _reportData.CourtName;
                var caseNo = !string.IsNullOrWhiteSpace(_template.CaseNo) ? _template.CaseNo : _reportData.CaseNo;
                // The generated name is only displayed here. The save handlers get the real path
                // back from the service.
                var plannedFile = ReportFileNameHelper.GenerateFileName(court, caseNo, ".docx");

                TxtPlannedFileName.Text = plannedFile;
                TxtFormatBadge.Text = _template.Name;

                // Only a null court triggers the default text. An empty string taken from report
                // data stays empty. ToUpper uses the current culture, which affects the Turkish
                // dotted and dotless i.
                TxtCourtName.Text = (court ?? "AĞIR CEZA MAHKEMESİNE").ToUpper();
                // ?? binds tighter than ?:, so "" only replaces a null report-data city. ToUpper
                // applies to whichever branch is chosen.
                TxtCourtCity.Text = (!string.IsNullOrWhiteSpace(_template.CourtCity) ? _template.CourtCity : _reportData.CourtCity ?? "").ToUpper();
                // Collapsing the city line when it is blank avoids an empty line under the court
                // name.
                if (string.IsNullOrWhiteSpace(TxtCourtCity.Text))
                {
                    TxtCourtCity.Visibility = Visibility.Collapsed;
                }

                // A whitespace-only case number is shown as "-", so the header never has a blank
                // value.
                TxtCaseNo.Text = string.IsNullOrWhiteSpace(caseNo) ? "-" : caseNo;
                TxtExpertInfo.Text = $"{_template.ExpertName} ({_template.ExpertTitle})";
                TxtExpertRegNo.Text = _template.ExpertRegistrationNo;
                TxtReportSubject.Text = _template.ReportSubject;
                // The report date is the local date when the window opens, in dd.MM.yyyy form.
                TxtReportDate.Text = DateTime.Now.ToString("dd.MM.yyyy");
                // Fallback chain: template crime-date text, then the report's EventDate formatted
                // dd.MM.yyyy, then a whole-file phrase when neither exists.
                TxtEventDate.Text = !string.IsNullOrWhiteSpace(_template.CrimeDateText)
                    ? _template.CrimeDateText
                    : (_reportData.EventDate != null ? _reportData.EventDate.Value.ToString("dd.MM.yyyy") : "Tüm Dosya Kapsamı");

                // Taraf bilgileri ve dinamik satır görünürlükleri
                var complainant = !string.IsNullOrWhiteSpace(_template.Complainant) ? _template.Complainant : _reportData.Complainant;
                // The header row and value row are shown or collapsed together, so the table never
                // shows a label without a value.
                if (!string.IsNullOrWhiteSpace(complainant))
                {
                    TxtComplainant.Text = complainant;
                    BorderRowComplainantHeader.Visibility = Visibility.Visible;
                    BorderRowComplainantValue.Visibility = Visibility.Visible;
                }
                else
                {
                    BorderRowComplainantHeader.Visibility = Visibility.Collapsed;
                    BorderRowComplainantValue.Visibility = Visibility.Collapsed;
                }

                // Same precedence and paired-row visibility as the complainant block.
                var defendants = !string.IsNullOrWhiteSpace(_template.DefendantsText) ? _template.DefendantsText : _reportData.DefendantsText;
                if (!string.IsNullOrWhiteSpace(defendants))
                {
                    TxtDefendants.Text = defendants;
                    BorderRowDefendantsHeader.Visibility = Visibility.Visible;
                    BorderRowDefendantsValue.Visibility = Visibility.Visible;
                }
                else
                {
                    BorderRowDefendantsHeader.Visibility = Visibility.Collapsed;
                    BorderRowDefendantsValue.Visibility = Visibility.Collapsed;
                }

                // Same precedence and paired-row visibility as the complainant block.
                var crimeType = !string.IsNullOrWhiteSpace(_template.CrimeType) ? _template.CrimeType : _reportData.CrimeType;
                if (!string.IsNullOrWhiteSpace(crimeType))
                {
                    TxtCrimeType.Text = crimeType;
                    BorderRowCrimeTypeHeader.Visibility = Visibility.Visible;
                    BorderRowCrimeTypeValue.Visibility = Visibility.Visible;
                }
                else
                {
                    BorderRowCrimeTypeHeader.Visibility = Visibility.Collapsed;
                    BorderRowCrimeTypeValue.Visibility = Visibility.Collapsed;
                }

                // Runs before the Include* flags and the Sections lookups below are read.
                _template.EnsureDefaultSections();

                // Seçimli Bölüm Görünürlükleri
                SectionExecutiveSummary.Visibility = _template.IncludeExecutiveSummary ? Visibility.Visible : Visibility.Collapsed;
                // The event-day timeline section is not switched here. It has its own enabled
                // logic further down, based on its section entry.
                SectionSubscriberDetails.Visibility = _template.IncludeSubscriberDetails ? Visibility.Visible : Visibility.Collapsed;
                SectionPairwiseContacts.Visibility = _template.IncludePairwiseContacts ? Visibility.Visible : Visibility.Collapsed;
                SectionCommonContacts.Visibility = _template.IncludeCommonContacts ? Visibility.Visible : Visibility.Collapsed;
                SectionSharedImei.Visibility = _template.IncludeSharedImei ? Visibility.Visible : Visibility.Collapsed;
                SectionCoLocation.Visibility = _template.IncludeCoLocation ? Visibility.Visible : Visibility.Collapsed;
                SectionConclusion.Visibility = _template.IncludeConclusion ? Visibility.Visible : Visibility.Collapsed;

                // Collects only the subscribers whose actual user differs from the registered
                // holder; the summary note below is built from this list.
                var differentUserSubs = _reportData.Subscribers.Where(s => s.IsActualUserDifferent).ToList();
                string actualUserNoteText = "";
                if (differentUserSubs.Any())
                {
                    // Entries take the form "ActualUser (PhoneNumber - Kayıtlı: FullName)" and are
                    // joined with "; ". With two such subscribers the note lists two entries.
                    var actualUserList = string.Join("; ", differentUserSubs.Select(s => $"{s.ActualUser} ({s.PhoneNumber} - Kayıtlı: {s.FullName})"));
                    // The two leading newlines start the note as a separate paragraph. With no
                    // differing subscribers the note stays empty, so nothing is appended.
                    actualUserNoteText = $"\n\nAdli dosya kapsamındaki veriler ile operatör kayıtları karşılaştırıldığında; incelenen hatlardan bir kısmının dosyada bahsi geçen fiili kullanıcıları ile resmi kayıtlı hat sahipleri arasında farklılıklar tespit edilmiştir ({actualUserList}).";
                }

                // Only the subscriber count is data-driven in the fixed summary text; the
                // actual-user note is appended at the end.
                TxtExecutiveSummary.Text = $"Sayın Mahkemenizin yukarıda dosya numarası yazılı davası kapsamında görevlendirilen bilirkişimizce; dosyada mevcut telekomünikasyon (HTS - CDR) arama, aranma, mesajlaşma ve sinyal kayıtları adli bilişim teknikleriyle incelenmiştir. " +
                                           $"İncelemeye konu projede {_reportData.Subscribers.Count} adet abone yönünden HTS kayıtları üzerinde çapraz ilişki, irtibat yoğunluğu, ortak cihaz kullanımı ve baz istasyonu konumlandırma analizleri gerçekleştirilmiştir." + actualUserNoteText;

                var previews = new List<SubscriberPreviewItem>();
                // One preview item per subscriber, in the order of _reportData.Subscribers.
                foreach (var sub in _reportData.Subscribers)
                {
                    // The identity phrase appears only when IdentityNo is non-whitespace. The TCKN
                    // field below shows IdentityNo again, or "-" when it is null.
                    var identityPhrase = string.IsNullOrWhiteSpace(sub.IdentityNo) ? "" : sub.IdentityNo + " T.C. Kimlik numaralı ";
                    // The address is trimmed and prefixed with its separator only when present, so
                    // a missing address adds nothing to the line.
                    var addrPart = string.IsNullOrWhiteSpace(sub.Address) ? "" : " | Adres: " + sub.Address.Trim();
                    var detailIdentity = $"Resmi Hat Sahibi: {identityPhrase}{sub.FullName} | TCKN: {sub.IdentityNo ?? "-"} | Doğum Tarihi: {sub.BirthDate ?? "-"} | Doğum Yeri: {sub.BirthPlace ?? "-"}{addrPart}";
                    // Subscribers with a differing actual user are headed by that user's name. All
                    // others are headed by the registered name and number.
                    var headerLine = sub.IsActualUserDifferent
                        ? $"• {sub.ActualUser} kullanımında olan {sub.PhoneNumber} numaralı hat:"
                        : $"• {sub.FullName} - {sub.PhoneNumber}";

                    var trafficLine = sub.TrafficSummaryText;
                    // UsedImeis is read twice: once for the text and once for HasImeis. An empty
                    // set gives an empty line and HasImeis false.
                    var imeiLine = sub.UsedImeis.Any() ? "Tespit Edilen IMEI Cihazları: " + string.Join(", ", sub.UsedImeis) : "";
                    previews.Add(new SubscriberPreviewItem
                    {
                        HeaderText = headerLine,
                        IdentityDetailText = detailIdentity,
                        TrafficSummaryText = trafficLine,
                        ImeiSummaryText = imeiLine,
                        HasImeis = sub.UsedImeis.Any()
                    });
                }
                // A new list is assigned, not updated, so this binding is set once per preview
                // build.
                ListSubscribersPreview.ItemsSource = previews;

                // İkili temas şablonunun önizlemesi
                var pairwiseSection = _template.Sections.FirstOrDefault(s => s.SectionType == "PairwiseContacts");
                // FirstOrDefault takes the first PairwiseContacts section. With no section or no
                // variant, the fallback text matches none of the keywords below, so the 7-column
                // branch is used.
                string pairwiseVariant = pairwiseSection?.LayoutVariant ?? "7 Sütunlu Özet Temas Tablosu (Mevcut Standart)";

                // Empty data is checked before the variant, so any layout shows the no-contact
                // sentence with all three grids hidden.
                if (!_reportData.PairwiseCommunications.Any())
                {
                    TxtPairwiseIntro.Text = "İncelenen hedef abonelerin kendi aralarında doğrudan bir çağrı veya SMS teması saptanmamıştır.";
                    GridPairwisePreview.Visibility = Visibility.Collapsed;
                    GridPairwiseDirectionalPreview.Visibility = Visibility.Collapsed;
                    GridPairwiseChronologicalPreview.Visibility = Visibility.Collapsed;
                }
                else if (pairwiseVariant.Contains("9 Sütun") || pairwiseVariant.Contains("Yönlü") || pairwiseVariant.Contains("Karşı BAZ"))
                {
                    TxtPairwiseIntro.Text = "Hedef abonelerin birbirleri arasındaki arama/aranma süre ve adetleri ile SMS sayıları yönlü adli dağılım dökümü:";
                    GridPairwisePreview.Visibility = Visibility.Collapsed;
                    GridPairwiseChronologicalPreview.Visibility = Visibility.Collapsed;
                    GridPairwiseDirectionalPreview.Visibility = Visibility.Visible;

                    // Anonymous rows bind to the grid columns by property name. A renamed property
                    // silently leaves its column empty instead of failing.
                    var directionalRows = _reportData.PairwiseCommunications.Select(p => new
                    {
                        SubANameStr = p.NameA,
                        SubANumStr = p.NumberA,
                        SubBNameStr = p.NameB + " (" + p.NumberB + ")",
                        CallsAtoBCount = p.CallsAtoB,
                        DurationAtoBTxt = p.DurationAtoBText,
                        CallsBtoACount = p.CallsBtoA,
                        DurationBtoATxt = p.DurationBtoAText,
                        SmsPairStr = $"{p.SmsAtoB} / {p.SmsBtoA}",
                        TotalDurationTxt = p.TotalDuration
                    }).ToList();

                    GridPairwiseDirectionalPreview.ItemsSource = directionalRows;
                }
                else if (pairwiseVariant.Contains("Kronolojik"))
                {
                    TxtPairwiseIntro.Text = "Hedef hatlar arasında gerçekleşen iletişimin tarih, saat ve karşılıklı baz istasyonu bazında kronolojik dökümü:";
                    GridPairwisePreview.Visibility = Visibility.Collapsed;
                    GridPairwiseDirectionalPreview.Visibility = Visibility.Collapsed;
                    GridPairwiseChronologicalPreview.Visibility = Visibility.Visible;

                    // Flattens every record of every detailed pair report, sorts all of them by
                    // CallDateTime ascending, and keeps the first 250. Only PairwiseCommunications
                    // was checked for emptiness, so an empty DetailedPairwiseReports gives an
                    // empty grid. The duration prefers a non-empty Record1 value, then Record2,
                    // then "-". The type defaults to "GSM" and is uppercased.
                    var chronologicalRows = _reportData.DetailedPairwiseReports
                        .SelectMany(d => d.Records.Select(r => new { d.NumberA, d.NameA, d.NumberB, d.NameB, Record = r }))
                        .OrderBy(x => x.Record.CallDateTime)
                        .Take(250)
                        .Select(x => new
                        {
                            DateTimeStr = x.Record.DateTimeDisplay,
                            FromNameNumStr = x.NameA + " (" + x.NumberA + ")",
                            FromBaseStr = GartaTro.UI.Models.Analysis.CoLocationResult.CleanCoordinateZeros(x.Record.Record1?.BaseNumber ?? "-"),
                            ToNameNumStr = x.NameB + " (" + x.NumberB + ")",
                            ToBaseStr = GartaTro.UI.Models.Analysis.CoLocationResult.CleanCoordinateZeros(x.Record.Record2?.BaseNumber ?? "-"),
                            DurationStr = x.Record.Record1 != null && !string.IsNullOrEmpty(x.Record.Record1.Duration) ? x.Record.Record1.Duration : x.Record.Record2?.Duration ?? "-",
                            TypeStr = (x.Record.Record1?.RecordType ?? x.Record.Record2?.RecordType ?? "GSM").ToUpper()
                        })
                        .ToList();

                    GridPairwiseChronologicalPreview.ItemsSource = chronologicalRows;
                }
                else
                {
                    // The default layout binds the model collection itself, not projected rows,
                    // and applies no cap.
                    TxtPairwiseIntro.Text = "Hedef abonelerin birbirleri arasındaki arama ve mesajlaşma kayıtları dökümü:";
                    GridPairwisePreview.Visibility = Visibility.Visible;
                    GridPairwiseDirectionalPreview.Visibility = Visibility.Collapsed;
                    GridPairwiseChronologicalPreview.Visibility = Visibility.Collapsed;
                    GridPairwisePreview.ItemsSource = _reportData.PairwiseCommunications;
                }

                // Müşterek temasların seçilen varyanta göre önizlemesi
                var commonContactsSection = _template.Sections.FirstOrDefault(s => s.SectionType == "CommonContacts");
                // With no CommonContacts section or no variant, the fallback text matches none of
                // the keywords, so the 5-column default branch runs.
                string commonContactsVariant = commonContactsSection?.LayoutVariant ?? "5 Sütunlu Özet Dağılım Tablosu (Mevcut Standart)";

                // As with pairwise, empty data overrides the chosen variant and hides all three
                // grids.
                if (!_reportData.CommonContacts.Any())
                {
                    TxtCommonIntro.Text = "Hedef abonelerin kendi aralarında veya ortak üçüncü şahıslarla ortak rehber / temas kesişimi saptanmamıştır.";
                    GridCommonContactsPreview.Visibility = Visibility.Collapsed;
                    GridCommonPriorityPreview.Visibility = Visibility.Collapsed;
                    GridCommonCrossReferencePreview.Visibility = Visibility.Collapsed;
                }
                else if (commonContactsVariant.Contains("Öncelik") || commonContactsVariant.Contains("Yoğunluk") || commonContactsVariant.Contains("Kritik"))
                {
                    TxtCommonIntro.Text = "Hedef aboneler arasındaki ortak temasların kesişim derecesi ve temas sıklığına göre öncelik kırılımlı dökümü:";
                    GridCommonContactsPreview.Visibility = Visibility.Collapsed;
                    GridCommonCrossReferencePreview.Visibility = Visibility.Collapsed;
                    GridCommonPriorityPreview.Visibility = Visibility.Visible;

                    // Sorts by the number of matching subscribers descending, then by total calls
                    // descending, and keeps 100. For example (3 subs, 10 calls), (3, 40), (2, 99)
                    // are ordered (3,40), (3,10), (2,99).
                    var priorityRows = _reportData.CommonContacts
                        .OrderByDescending(c => c.MatchingSubscriberCount)
                        .ThenByDescending(c => c.TotalCalls)
                        .Take(100)
                        .Select(c => new
                        {
                            PriorityLevel = c.PriorityLevel,
                            ContactName = c.FullName,
                            ContactNumber = c.PhoneNumber,
                            IntersectionCount = $"{c.MatchingSubscriberCount} Abone",
                            ContactDetails = c.ContactDetails,
                            TotalCalls = c.TotalCalls
                        })
                        .ToList();

                    GridCommonPriorityPreview.ItemsSource = priorityRows;
                }
                else if (commonContactsVariant.Contains("Rehber") || commonContactsVariant.Contains("Cross") || commonContactsVariant.Contains("Farklı Kayıt"))
                {
                    TxtCommonIntro.Text = "Ortak üçüncü şahısların farklı hedef abonelerin rehber/iletişim kayıtlarında tespit edilen unvan, lakap ve kayıt farklılıkları dökümü:";
                    GridCommonContactsPreview.Visibility = Visibility.Collapsed;
                    GridCommonPriorityPreview.Visibility = Visibility.Collapsed;
                    GridCommonCrossReferencePreview.Visibility = Visibility.Visible;

                    // Keeps the source order with no sort, capped at 100. The note falls back to
                    // ContactDetails when CrossReferenceNote is blank or exactly "-".
                    var crossRows = _reportData.CommonContacts
                        .Take(100)
                        .Select(c => new
                        {
                            ContactName = c.FullName,
                            ContactNumber = c.PhoneNumber,
                            IntersectionCount = $"{c.MatchingSubscriberCount} Abone",
                            TotalCalls = c.TotalCalls,
                            CrossReferenceNote = string.IsNullOrWhiteSpace(c.CrossReferenceNote) || c.CrossReferenceNote == "-" ? c.ContactDetails : c.CrossReferenceNote,
                            PriorityLevel = c.PriorityLevel
                        })
                        .ToList();

                    GridCommonCrossReferencePreview.ItemsSource = crossRows;
                }
                else
                {
                    TxtCommonIntro.Text = "Hedef abonelerin iki veya daha fazlası tarafından irtibat kurulan ortak üçüncü şahıs ve telefon hatları:";
                    GridCommonContactsPreview.Visibility = Visibility.Visible;
                    GridCommonPriorityPreview.Visibility = Visibility.Collapsed;
                    GridCommonCrossReferencePreview.Visibility = Visibility.Collapsed;
                    // The default layout is also capped at 100, copied into a list.
                    GridCommonContactsPreview.ItemsSource = _reportData.CommonContacts.Take(100).ToList();
                }

                // Ortak IMEI Cihaz Kullanımının Önizleme Gösterimi
                var sharedImeiSection = _template.Sections.FirstOrDefault(s => s.SectionType == "SharedImei");
                // With no SharedImei section or no variant, the fallback matches no keyword, so
                // the two-stage layout runs. Unlike the other sections, there is no overall
                // emptiness check before the variant.
                string imeiVariant = sharedImeiSection?.LayoutVariant ?? "2 Aşamalı Özet Cihaz Tablosu (Mevcut Standart)";

                // Keyword order decides ties: a variant containing both "Geçiş" and "Detay" takes
                // this chronological branch.
                if (imeiVariant.Contains("Kronolojik") || imeiVariant.Contains("Geçiş") || imeiVariant.Contains("El Değiştirme") || imeiVariant.Contains("Nöbet"))
                {
                    TxtSharedImeiVariantIntro.Text = "Tespit edilen ortak IMEI numaralarının şüpheliler ve şahıslar arasındaki kullanım tarih aralıkları ve devir kronolojisi:";
                    TxtSharedImeiVariantIntro.Visibility = Visibility.Visible;
                    PanelTwoStageImeiPreview.Visibility = Visibility.Collapsed;
                    GridImeiDetailedRecordsPreview.Visibility = Visibility.Collapsed;
                    GridImeiChronologicalPreview.Visibility = Visibility.Visible;

                    // Uses an IMEI's own Transitions when it has any. Otherwise it creates one
                    // transition per consuming number, each copying the IMEI-level first and last
                    // dates and total usage count. UserInfo is the number itself, so the display
                    // reads "N (N)". FirstDate is a string, so OrderBy compares text, not parsed
                    // dates; the first 100 are kept.
                    var chronoRows = _reportData.SharedImeis
                        .SelectMany(i => i.Transitions.Any() ? i.Transitions : i.ConsumingNumbers.Select(num => new GartaTro.UI.Models.Analysis.SharedImeiTransitionItem
                        {
                            IMEI = i.IMEI,
                            PhoneNumber = num,
                            UserInfo = num,
                            FirstDate = i.FirstUsageDate,
                            LastDate = i.LastUsageDate,
                            UsageCount = i.TotalUsageCount,
                            StatusNote = i.IsInterSubscriber ? "Aboneler Arası" : "3. Şahısla Ortak"
                        }))
                        .OrderBy(t => t.FirstDate)
                        .Take(100)
                        .Select(t => new
                        {
                            IMEI = t.IMEI,
                            UserDisplayName = t.UserInfo + " (" + t.PhoneNumber + ")",
                            FirstDateText = string.IsNullOrWhiteSpace(t.FirstDate) ? "-" : t.FirstDate,
                            LastDateText = string.IsNullOrWhiteSpace(t.LastDate) ? "-" : t.LastDate,
                            TotalUsageCount = t.UsageCount,
                            StatusNote = t.StatusNote
                        })
                        .ToList();

                    GridImeiChronologicalPreview.ItemsSource = chronoRows;
                }
                else if (imeiVariant.Contains("Detay") || imeiVariant.Contains("Günlük") || imeiVariant.Contains("Sinyal"))
                {
                    TxtSharedImeiVariantIntro.Text = "Ortak cihazların kullanımına ilişkin detaylı zaman ve abone sinyal kayıtları dökümü:";
                    TxtSharedImeiVariantIntro.Visibility = Visibility.Visible;
                    PanelTwoStageImeiPreview.Visibility = Visibility.Collapsed;
                    GridImeiChronologicalPreview.Visibility = Visibility.Collapsed;
                    GridImeiDetailedRecordsPreview.Visibility = Visibility.Visible;

                    // Flattens the usage records of every shared IMEI, orders them by the DateText
                    // string, and keeps 200. DirectionType is the same fixed label on every row.
                    var detailRows = _reportData.SharedImeis
                        .SelectMany(i => i.UsageRecords)
                        .OrderBy(r => r.DateText)
                        .Take(200)
                        .Select(r => new
                        {
                            DateText = r.DateText,
                            SubscriberInfo = r.SubscriberInfo,
                            PhoneNumber = r.PhoneNumber,
                            Imei = r.Imei,
                            DirectionType = "HTS Sinyal Eşleşmesi"
                        })
                        .ToList();

                    GridImeiDetailedRecordsPreview.ItemsSource = detailRows;
                }
                else
                {
                    // The two-stage layout has no common intro. Each of its two grids carries its
                    // own empty-state message instead.
                    TxtSharedImeiVariantIntro.Visibility = Visibility.Collapsed;
                    PanelTwoStageImeiPreview.Visibility = Visibility.Visible;
                    GridImeiChronologicalPreview.Visibility = Visibility.Collapsed;
                    GridImeiDetailedRecordsPreview.Visibility = Visibility.Collapsed;

                    // Inter-subscriber and all-records IMEIs come from two separate collections
                    // and are projected the same way.
                    var subInter = _reportData.InterSubscriberSharedImeis.Select(i => new SharedImeiPreviewItem
                    {
                        IMEI = i.IMEI,
                        TotalUsageCount = i.TotalUsageCount,
                        ConsumingNumbersText = string.Join(", ", i.ConsumingNumbers)
                    }).ToList();
                    GridInterSubImeiPreview.ItemsSource = subInter;

                    // When this list is empty, the explanatory sentence replaces the grid. The
                    // same applies to the all-records list below.
                    if (!subInter.Any())
                    {
                        TxtInterSubImeiIntro.Text = "Hedef abonelerin kendi aralarında ortak IMEI / cihaz kullanımı saptanmamıştır.";
                        TxtInterSubImeiIntro.Visibility = Visibility.Visible;
                        GridInterSubImeiPreview.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        TxtInterSubImeiIntro.Visibility = Visibility.Collapsed;
                        GridInterSubImeiPreview.Visibility = Visibility.Visible;
                    }

                    var allRec = _reportData.AllRecordsSharedImeis.Select(i => new SharedImeiPreviewItem
                    {
                        IMEI = i.IMEI,
                        TotalUsageCount = i.TotalUsageCount,
                        ConsumingNumbersText = string.Join(", ", i.ConsumingNumbers)
                    }).ToList();
                    GridAllRecordsImeiPreview.ItemsSource = allRec;

                    if (!allRec.Any())
                    {
                        TxtAllRecordsImeiIntro.Text = "Hedef abonelerin dosyadaki diğer hatlar / 3. şahıslar nezdinde ortak IMEI kullanımı saptanmamıştır.";
                        TxtAllRecordsImeiIntro.Visibility = Visibility.Visible;
                        GridAllRecordsImeiPreview.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        TxtAllRecordsImeiIntro.Visibility = Visibility.Collapsed;
                        GridAllRecordsImeiPreview.Visibility = Visibility.Visible;
                    }
                }

                // Lokasyon Birlikteliği Analizinin Önizleme Gösterimi (CoLocation)
                var coLocSection = _template.Sections.FirstOrDefault(s => s.SectionType == "CoLocation");
                // The fallback variant contains "Birliktelik", so with no CoLocation section or no
                // variant the frequency branch below is taken, not the final else.
                string coLocVariant = coLocSection?.LayoutVariant ?? "Kompakt Adli Birliktelik Tablosu (Mevcut Standart)";
                // Null results are treated as an empty list, so the count and LINQ calls below
                // need no null checks.
                var coLocResults = _reportData.CoLocationResults ?? new List<CoLocationResult>();
                // Used only in the displayed text; a blank tolerance text is shown as "500 Metre".
                var distTol = !string.IsNullOrWhiteSpace(_reportData.CoLocationDistanceToleranceText) ? _reportData.CoLocationDistanceToleranceText : "500 Metre";

                // All four grids are hidden first and each branch turns on exactly one. The empty
                // case leaves all four hidden.
                GridCoLocationPreview.Visibility = Visibility.Collapsed;
                GridCoLocationStructuredPreview.Visibility = Visibility.Collapsed;
                GridCoLocationDistancePreview.Visibility = Visibility.Collapsed;
                GridCoLocationFrequencyPreview.Visibility = Visibility.Collapsed;

                if (!coLocResults.Any())
                {
                    // CoLocationToleranceText is interpolated unguarded; a null value interpolates
                    // as an empty string.
                    TxtCoLocationIntro.Text = $"Seçilen tarih aralığında, {_reportData.CoLocationToleranceText} zaman ve {distTol} mesafe toleransı dahilinde hedef aboneler arasında lokasyon birlikteliği (kesişim) saptanmamıştır.";
                    BorderCoLocationSummary.Visibility = Visibility.Collapsed;
                    TxtCoLocationCountNote.Text = "";
                }
                else
                {
                    // Near matches are every result that is not exact. For example, 12 results
                    // with 8 exact give 4 near. The multi-subscriber count is taken separately and
                    // may overlap either group.
                    var sameBaseCount = coLocResults.Count(r => r.IsExactMatch);
                    var nearCount = coLocResults.Count - sameBaseCount;
                    var multiSubCount = coLocResults.Count(r => r.IsMultiSubscriber);
                    // Counts distinct non-blank participant numbers across all results, so one
                    // subscriber seen in many sessions counts once.
                    var uniqueContacts = coLocResults.SelectMany(r => r.Participants.Select(p => p.Number)).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().Count();

                    BorderCoLocationSummary.Visibility = Visibility.Visible;
                    // The multi-subscriber part is added only when its count is above zero. The
                    // chosen variant text is echoed into the summary.
                    TxtCoLocationExecutiveSummary.Text = $"• Analiz Kriteri: {_reportData.CoLocationToleranceText} zaman toleransı | {distTol} mesafe toleransı\n" +
                                                         $"• Tespit Edilen Birliktelik: Toplam {coLocResults.Count} oturum (1. Seviye Aynı Baz: {sameBaseCount} adet | 2. Seviye Yakın Konum: {nearCount} adet{(multiSubCount > 0 ? $" | Çoklu Ortak Baz: {multiSubCount} adet" : "")})\n" +
                                                         $"• Kesişen Farklı Hedef Numara Sayısı: {uniqueContacts} abone\n" +
                                                         $"• Uygulanan Şablon Tarzı: {coLocVariant}\n" +
                                                         $"• Açıklama: Aşağıdaki tabloda aynı zaman penceresinde sinyal kesişimi sağlayan şüpheliler eşleştirilmiş olup, seçilen formatta özetlenmiştir.";

                    // The first matching keyword group wins, so the order of these tests sets
                    // precedence between variants that share words.
                    if (coLocVariant.Contains("Yapılandırılmış") || coLocVariant.Contains("Hizalı") || coLocVariant.Contains("Ayrık") || coLocVariant.Contains("Excel"))
                    {
                        GridCoLocationStructuredPreview.Visibility = Visibility.Visible;
                        TxtCoLocationIntro.Text = "Hedef abonelerin baz sinyal zamanları ve ortak/ayrık baz istasyonlarının Excel standardı dökümü (Gereksiz baz tekrarları elenmiştir):";
                        // The cap of 100 applies to results before expansion, so one row per
                        // participant can yield more than 100 grid rows.
                        var rows = BuildCoLocationPreviewRows(coLocResults.Take(100));
                        GridCoLocationStructuredPreview.ItemsSource = rows;
                    }
                    else if (coLocVariant.Contains("Olay Yeri") || coLocVariant.Contains("Mesafe") || coLocVariant.Contains("Kuş Uçuşu") || coLocVariant.Contains("Yarıçap") || coLocVariant.Contains("GPRS"))
                    {
                        GridCoLocationDistancePreview.Visibility = Visibility.Visible;
                        TxtCoLocationIntro.Text = "Hedef abonelerin olay yeri ve kritik noktalara olan kuş uçuşu mesafe dağılımı ve adli değerlendirmesi:";
                        // One row per result, up to 100. The evaluation label depends only on
                        // IsExactMatch.
                        var distRows = coLocResults.Take(100).Select(res => new CoLocationDistancePreviewRow
                        {
                            TimeWindow = res.TimeWindow,
                            SuspectDisplay = res.Matches,
                            DistanceDisplay = res.DistanceDisplay,
                            BaseDisplay = res.DisplayBaseNumber,
                            ForensicEvaluation = res.IsExactMatch ? "Olay Mahalli İle Uyumlu Sinyal" : "Yakın Konum / Kaçış Hattı"
                        }).ToList();
                        GridCoLocationDistancePreview.ItemsSource = distRows;
                    }
                    else if (coLocVariant.Contains("Matris") || coLocVariant.Contains("Frekans") || coLocVariant.Contains("Çoklu") || coLocVariant.Contains("Grup") || coLocVariant.Contains("Birliktelik"))
                    {
                        GridCoLocationFrequencyPreview.Visibility = Visibility.Visible;
                        TxtCoLocationIntro.Text = "Ortak baz istasyonlarında tekrarlanan birliktelikler ve çoklu abone kesişim yoğunluk matrisi:";
                        // Groups results by displayed base number, orders groups from largest to
                        // smallest, and keeps 50. Rows therefore describe bases, not sessions.
                        var grouped = coLocResults.GroupBy(r => r.DisplayBaseNumber).OrderByDescending(g => g.Count()).Take(50).ToList();
                        var freqRows = new List<CoLocationFrequencyPreviewRow>();
                        foreach (var g in grouped)
                        {
                            // The group's first result supplies the badge and, when no participant
                            // names exist, the Matches text used for Participants.
                            var f = g.First();
                            var participantsList = g.SelectMany(r => r.Participants.Select(p => p.Name)).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
                            var names = participantsList.Any() ? string.Join(", ", participantsList) : f.Matches;
                            var count = g.Count();
                            // Thresholds by session count: 5 or more is high frequency, 2 to 4 is
                            // repeated, and 1 is a single session. For example, a base with 3
                            // sessions gets the repeated badge.
                            var critBadge = count >= 5 ? "🔴 Yüksek Frekans" : count >= 2 ? "🟡 Tekrarlanan Temas" : "⚪ Tekil Oturum";
                            // Min and Max compare the TimeWindow strings as text. With a single
                            // session both are equal, so the range shows one value instead of "a -
                            // a".
                            var firstDt = g.Min(x => x.TimeWindow) ?? "-";
                            var lastDt = g.Max(x => x.TimeWindow) ?? "-";
                            var range = firstDt == lastDt ? firstDt : firstDt + " - " + lastDt;
                            freqRows.Add(new CoLocationFrequencyPreviewRow
                            {
                                MultiSubscriberBadge = f.MultiSubscriberBadge,
                                BaseStation = g.Key,
                                Participants = names,
                                SessionCount = count,
                                TimeRange = range,
                                CriticalityBadge = critBadge
                            });
                        }
                        GridCoLocationFrequencyPreview.ItemsSource = freqRows;
                    }
                    else
                    {
                        // Reached only when no keyword group matched. It uses the same participant
                        // expansion as the structured layout.
                        GridCoLocationPreview.Visibility = Visibility.Visible;
                        TxtCoLocationIntro.Text = "Hedef abonelerin incelenen dönemde tespit edilen lokasyon birliktelikleri dökümü (Excel Formatında Gruplanmış):";
                        var rows = BuildCoLocationPreviewRows(coLocResults.Take(100));
                        GridCoLocationPreview.ItemsSource = rows;
                    }

                    // The note compares the total result count with 100, whatever number of rows
                    // the chosen layout shows. N0 adds group separators, for example 1.234 under a
                    // Turkish culture.
                    if (coLocResults.Count > 100)
                    {
                        TxtCoLocationCountNote.Text = $"ℹ️ Toplam {coLocResults.Count:N0} adet lokasyon birlikteliği oturumu tespit edilmiştir ({sameBaseCount} aynı baz, {nearCount} yakın konum). (Önizleme performansı için ilk döküm gösterilmektedir. Word ve PDF çıktısında tamamı yer alacaktır.)";
                    }
                    else
                    {
                        TxtCoLocationCountNote.Text = $"Toplam {coLocResults.Count} adet lokasyon birlikteliği oturumu tespit edilmiştir ({sameBaseCount} aynı baz, {nearCount} yakın konum).";
                    }
                }

                // Olay gününün zaman çizelgesi (güzergah) önizlemesi
                var eventDaySection = _template.Sections.FirstOrDefault(s => s.SectionType == "EventDayTimeline");
                // When the section exists, its IsEnabled flag decides. Only when it is absent does
                // the template-level IncludeEventDayTimeline apply.
                var evtDayEnabled = eventDaySection?.IsEnabled ?? _template.IncludeEventDayTimeline;
                // The fallback variant matches none of the keywords below, so the step-by-step
                // default runs.
                var evtDayVariant = eventDaySection?.LayoutVariant ?? "Kronolojik Adım Adım Güzergah Akışı (Standart Adli Çizelge)";

                if (!evtDayEnabled)
                {
                    SectionEventDayTimeline.Visibility = Visibility.Collapsed;
                }
                else
                {
                    SectionEventDayTimeline.Visibility = Visibility.Visible;

                    // Null locations are treated as an empty list, which leads to the no-record
                    // message.
                    var locations = _reportData.EventDayLocations ?? new List<LocationAtTime>();
                    // This date comes only from the report data's CrimeDateText; the header event
                    // date above prefers the template.
                    var displayDate = !string.IsNullOrWhiteSpace(_reportData.CrimeDateText) ? _reportData.CrimeDateText : "Belirtilen Olay Tarihi";

                    // All four timeline grids are hidden first and each branch shows one; the
                    // empty case leaves all hidden.
                    GridTimelineStepPreview.Visibility = Visibility.Collapsed;
                    GridTimelineSegmentPreview.Visibility = Visibility.Collapsed;
                    GridTimelineMatrixPreview.Visibility = Visibility.Collapsed;
                    GridTimelineCrimePhasePreview.Visibility = Visibility.Collapsed;

                    if (!locations.Any())
                    {
                        TxtTimelineIntro.Text = "İncelenen hedef abonelerin belirtilen olay gününde (" + displayDate + ") baz istasyonu ve hareket güzergahı kaydı bulunmamaktadır veya olay tarihi filtresi girilmemiştir.";
                        BorderTimelineSummary.Visibility = Visibility.Collapsed;
                        TxtTimelineCountNote.Text = "";
                    }
                    else
                    {
                        var totalSignals = locations.Count;
                        // Counts distinct phone numbers and distinct cleaned base stations;
                        // minimum and maximum DateTime give the HH:mm span shown in the summary.
                        var uniqueSubs = locations.Select(l => l.PhoneNumber).Distinct().Count();
                        var uniqueBases = locations.Select(l => l.BaseStationCleaned).Distinct().Count();
                        var minTime = locations.Min(l => l.DateTime);
                        var maxTime = locations.Max(l => l.DateTime);

                        BorderTimelineSummary.Visibility = Visibility.Visible;
                        TxtTimelineExecutiveSummary.Text = $"• İnceleme Tarihi: {displayDate} ({minTime:HH:mm} - {maxTime:HH:mm})\n" +
                                                           $"• İncelenen Hedef Abone Sayısı: {uniqueSubs} şahıs\n" +
                                                           $"• Toplam Sinyal Sayısı: {totalSignals} adet | Farklı Baz İstasyonu Sayısı: {uniqueBases} adet\n" +
                                                           $"• Uygulanan Adli Şablon: {evtDayVariant}\n" +
                                                           $"• Açıklama: Aşağıdaki çizelgede şüphelilerin olay tarihindeki baz hareketleri ve güzergah akışı seçilen formatta sunulmuştur.";

                        // The first matching keyword group decides the layout, in the order
                        // segment, matrix, phase, then the default steps.
                        if (evtDayVariant.Contains("Sıkıştırılmış") || evtDayVariant.Contains("Duraklama") || evtDayVariant.Contains("Koridor") || evtDayVariant.Contains("Birleştiren"))
                        {
                            GridTimelineSegmentPreview.Visibility = Visibility.Visible;
                            TxtTimelineIntro.Text = "Hedef abonenin olay gününde aynı bazda kaldığı süreler ve birleştirilmiş duraklama segmentleri:";
                            // Compression is done by MovementSegmentItem.BuildCompressedSegments;
                            // the preview only caps the result at 100 segments.
                            var segments = MovementSegmentItem.BuildCompressedSegments(locations);
                            var segRows = segments.Take(100).Select(seg => new TimelineSegmentPreviewRow
                            {
                                SegmentName = $"Segment {seg.SegmentIndex}",
                                SubscriberInfo = $"{seg.FullName} ({seg.PhoneNumber})",
                                TimeWindow = seg.TimeWindow,
                                DurationText = seg.DurationText,
                                BaseAndLocation = $"{seg.BaseStation} ({seg.LocationText})",
                                MovementStatus = seg.MovementStatus
                            }).ToList();
                            GridTimelineSegmentPreview.ItemsSource = segRows;
                        }
                        else if (evtDayVariant.Contains("Matris") || evtDayVariant.Contains("Saatlik") || evtDayVariant.Contains("Eşzamanlı") || evtDayVariant.Contains("Yan Yana"))
                        {
                            GridTimelineMatrixPreview.Visibility = Visibility.Visible;
                            TxtTimelineIntro.Text = "Hedef şüphelilerin olay günündeki saatlik konum dağılımı ve eşzamanlı baz karşılaştırması:";

                            // Takes the first three distinct number-and-name pairs in list order.
                            // Anonymous types compare by value, so one number with two names
                            // counts as two subscribers.
                            var subs = locations.Select(l => new { l.PhoneNumber, l.FullName }).Distinct().Take(3).ToList();
                            var matrix = new List<TimelineMatrixPreviewRow>();
                            // Twelve two-hour buckets from 00-02 to 22-24. A signal at 23:40 has
                            // Hour 23 and falls into 22-24. Buckets with no signals are skipped,
                            // not shown as empty rows.
                            for (int h = 0; h < 24; h += 2)
                            {
                                var startH = h;
                                var endH = h + 2;
                                var group = locations.Where(l => l.DateTime.Hour >= startH && l.DateTime.Hour < endH).ToList();
                                if (group.Any())
                                {
                                    // Each column uses the first signal of that subscriber found
                                    // in the bucket, in the unsorted order of locations. "-" marks
                                    // no signal or no such subscriber.
                                    var baseA = subs.Count > 0 ? group.FirstOrDefault(l => l.PhoneNumber == subs[0].PhoneNumber)?.BaseStationCleaned ?? "-" : "-";
                                    var baseB = subs.Count > 1 ? group.FirstOrDefault(l => l.PhoneNumber == subs[1].PhoneNumber)?.BaseStationCleaned ?? "-" : "-";
                                    var baseC = subs.Count > 2 ? group.FirstOrDefault(l => l.PhoneNumber == subs[2].PhoneNumber)?.BaseStationCleaned ?? "-" : "-";

                                    // A meeting means one distinct base shared by at least two
                                    // subscribers with a signal. For example, B1, B1, "-" is a
                                    // meeting; B1, B2, "-" is different places; B1, "-", "-" is a
                                    // single movement.
                                    var uniqueInGroup = new[] { baseA, baseB, baseC }.Where(b => b != "-").Distinct().ToList();
                                    var compareEval = uniqueInGroup.Count == 1 && uniqueInGroup[0] != "-" && new[] { baseA, baseB, baseC }.Count(b => b != "-") > 1
                                        ? "🔴 Aynı Bazda Buluşma"
                                        : uniqueInGroup.Count > 1 ? "Farklı Konumlarda" : "Tekil Hareket";

                                    matrix.Add(new TimelineMatrixPreviewRow
                                    {
                                        HourRange = $"{startH:D2}:00 - {endH:D2}:00",
                                        SubAInfo = subs.Count > 0 ? $"{subs[0].FullName}: {baseA}" : "-",
                                        SubBInfo = subs.Count > 1 ? $"{subs[1].FullName}: {baseB}" : "-",
                                        SubCInfo = subs.Count > 2 ? $"{subs[2].FullName}: {baseC}" : "-",
                                        ComparisonEvaluation = compareEval
                                    });
                                }
                            }
                            GridTimelineMatrixPreview.ItemsSource = matrix;
                        }
                        else if (evtDayVariant.Contains("Kaçış") || evtDayVariant.Contains("Mesafe") || evtDayVariant.Contains("Olay Yeri") || evtDayVariant.Contains("Aşama") || evtDayVariant.Contains("Faz"))
                        {
                            GridTimelineCrimePhasePreview.Visibility = Visibility.Visible;
                            TxtTimelineIntro.Text = "Şüphelinin olay anı öncesi, anı ve sonrasındaki hareket adımları ve kaçış güzergahı dökümü:";
                            // Phases are assigned by index thirds of the time-sorted list, using
                            // integer division. With 10 signals, third is 3 and twoThird is 6:
                            // indices 0-2 are phase 1, 3-5 are phase 2 and 6-9 are phase 3. With 2
                            // signals, index 0 is phase 2 and index 1 is phase 3.
                            var sorted = locations.OrderBy(l => l.DateTime).ToList();
                            var total = sorted.Count;
                            var third = total / 3;
                            var twoThird = total * 2 / 3;

                            var phases = new List<TimelinePhasePreviewRow>();
                            // The thirds use the full total but only the first 100 rows are
                            // emitted. With 300 signals, third is 100, so every shown row is phase
                            // 1.
                            for (int i = 0; i < Math.Min(total, 100); i++)
                            {
                                var loc = sorted[i];
                                var phase = i < third ? "🟡 1. Faz: Öncesi" : i < twoThird ? "🔴 2. Faz: Olay Anı" : "🔵 3. Faz: Sonrası";
                                var directionEval = i < third ? "İntikal & Yaklaşma" : i < twoThird ? "Olay Mahalli Çevresi" : "Uzaklaşma / Kaçış";
                                phases.Add(new TimelinePhasePreviewRow
                                {
                                    PhaseBadge = phase,
                                    DateText = loc.DateTime.ToString("dd.MM.yyyy HH:mm"),
                                    SubscriberInfo = $"{loc.FullName} ({loc.PhoneNumber})",
                                    BaseStation = loc.BaseStationCleaned,
                                    LocationText = loc.LocationText,
                                    DirectionEvaluation = directionEval
                                });
                            }
                            GridTimelineCrimePhasePreview.ItemsSource = phases;
                        }
                        else
                        {
                            GridTimelineStepPreview.Visibility = Visibility.Visible;
                            TxtTimelineIntro.Text = "Hedef abonelerin olay tarihindeki saatlik baz istasyonu hareketleri ve kronolojik güzergah akışı:";
                            // The counter is captured by the Select lambda and increments as
                            // ToList enumerates, so steps run 1..n in time order. Enumerating the
                            // query a second time would continue from n+1.
                            int step = 1;
                            var steps = locations.OrderBy(l => l.DateTime).Take(100).Select(loc => new TimelineStepPreviewRow
                            {
                                StepNo = $"Adım {step++}",
                                DateText = loc.DateTime.ToString("dd.MM.yyyy HH:mm"),
                                SubscriberInfo = $"{loc.FullName} ({loc.PhoneNumber})",
                                BaseStation = loc.BaseStationCleaned,
                                LocationText = loc.LocationText,
                                Address = string.IsNullOrWhiteSpace(loc.Address) ? "-" : loc.Address
                            }).ToList();
                            GridTimelineStepPreview.ItemsSource = steps;
                        }

                        // The note uses the raw signal total for every variant, even where segment
                        // or matrix rows are fewer.
                        TxtTimelineCountNote.Text = totalSignals > 100
                            ? $"ℹ️ Toplam {totalSignals:N0} adet sinyal adımı tespit edilmiştir. (Önizleme performansı için ilk döküm gösterilmektedir. Word ve PDF çıktısında tamamı yer alacaktır.)"
                            : $"Toplam {totalSignals} adet sinyal adımı tespit edilmiştir.";
                    }
                }

                // İmza bilgileri
                TxtSignExpertName.Text = _template.ExpertName;
                TxtSignExpertTitle.Text = _template.ExpertTitle;
                TxtSignExpertReg.Text = "Sicil No: " + _template.ExpertRegistrationNo;
            }
            catch (Exception ex)
            {
                // Logged through Serilog's static Log. The message box shows ex.Message only.
                Log.Error(ex, "Rapor önizleme verileri yüklenirken hata oluştu");
                MessageBox.Show("Önizleme oluşturulurken bir hata meydana geldi:\n" + ex.Message, "Önizleme Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// async void suits an event handler, and the try/catch keeps any export failure from
        /// escaping to the dispatcher. The overlay disables both save buttons until
        /// SetLoading(false) runs on either path.
        /// </summary>
        private async void BtnSaveWord_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SetLoading(true, "Word belgesi başlatılıyor...", 10, "WORD RAPORU OLUŞTURULUYOR");
                // Yield and the short delay give the UI thread a turn to render the overlay before
                // the export call starts.
                await Task.Yield();
                await Task.Delay(50);

                // Progress<T> captures the UI SynchronizationContext at creation, so each report
                // from the service runs SetLoading on the UI thread where touching controls is
                // allowed.
                var progress = new Progress<(string Message, int Percent)>(update =>
                {
                    SetLoading(true, update.Message, update.Percent, "WORD RAPORU OLUŞTURULUYOR");
                });

                // ConfigureAwait(true) resumes on the UI thread, which the SetLoading calls and
                // the message box that follow require.
                var filePath = await _reportTemplateService.CreateWordReportAsync(_template, _reportData, _outputDirectory, progress).ConfigureAwait(true);

                // Shows 100% for 250 ms so the completion state is visible, then hides the overlay
                // before the success dialog opens.
                SetLoading(true, "Belge başarıyla kaydedildi!", 100, "TAMAMLANDI");
                await Task.Delay(250);
                SetLoading(false, "", 0, "BİLİRKİŞİ RAPORU OLUŞTURULUYOR");

                ShowExportSuccess(filePath);
            }
            catch (Exception ex)
            {
                // Resetting the overlay first re-enables the save buttons before the error is
                // reported.
                SetLoading(false, "", 0, "BİLİRKİŞİ RAPORU OLUŞTURULUYOR");
                Log.Error(ex, "Word raporu kaydedilirken hata oluştu");
                MessageBox.Show("Word belgesi kaydedilirken hata oluştu:\n" + ex.Message, "Kayıt Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Mirrors the Word handler step for step; only the service method and the stage and
        /// message texts differ.
        /// </summary>
        private async void BtnSavePdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SetLoading(true, "PDF belgesi başlatılıyor...", 10, "PDF RAPORU DERLENİYOR");
                await Task.Yield();
                await Task.Delay(50);

                var progress = new Progress<(string Message, int Percent)>(update =>
                {
                    SetLoading(true, update.Message, update.Percent, "PDF RAPORU DERLENİYOR");
                });

                var filePath = await _reportTemplateService.CreatePdfReportAsync(_template, _reportData, _outputDirectory, progress).ConfigureAwait(true);

                SetLoading(true, "PDF başarıyla kaydedildi!", 100, "TAMAMLANDI");
                await Task.Delay(250);
                SetLoading(false, "", 0, "BİLİRKİŞİ RAPORU OLUŞTURULUYOR");

                ShowExportSuccess(filePath);
            }
            catch (Exception ex)
            {
                SetLoading(false, "", 0, "BİLİRKİŞİ RAPORU OLUŞTURULUYOR");
                Log.Error(ex, "PDF raporu kaydedilirken hata oluştu");
                MessageBox.Show("PDF belgesi kaydedilirken hata oluştu:\n" + ex.Message, "Kayıt Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Shows or hides the overlay and disables both save buttons while loading; the close
        /// button is left enabled. The percentage is clamped for both the bar and the label, so 120
        /// shows %100 and -5 shows %0.
        /// </summary>
        private void SetLoading(bool isLoading, string message = "", int percentage = 0, string stage = "BİLİRKİŞİ RAPORU OLUŞTURULUYOR")
        {
            LoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
            TxtLoadingStage.Text = stage;
            TxtLoadingMessage.Text = message;
            ProgressBarLoading.Value = Math.Clamp(percentage, 0, 100);
            TxtLoadingPercent.Text = $"%{Math.Clamp(percentage, 0, 100)}";
            BtnSaveWord.IsEnabled = !isLoading;
            BtnSavePdf.IsEnabled = !isLoading;
        }

        /// <summary>
        /// Asks the user whether to open the saved file and, on Yes, opens it with the shell.
        /// UseShellExecute must be true to open a document with its associated application, because
        /// it defaults to false on .NET Core. A failure to open is only logged, with no message to
        /// the user.
        /// </summary>
        private static void ShowExportSuccess(string filePath)
        {
            if (MessageBox.Show($"Bilirkişi raporu başarıyla kaydedildi:\n{filePath}\n\nDosyayı şimdi açmak ister misiniz?", "Rapor Kaydedildi", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = filePath,
                        UseShellExecute = true
                    });
                }
                catch (Exception exp)
                {
                    Log.Error(exp, "Dosya açılamadı: {Path}", filePath);
                }
            }
        }

        /// <summary>
        /// Expands each result into one row per participant, or a single summary row when it has
        /// none. Results treated as exact print time, distance, location and base only on their
        /// first row, so the block reads like merged cells. Non-exact results give each participant
        /// its own location and base.
        /// </summary>
        private static List<CoLocationStructuredPreviewRow> BuildCoLocationPreviewRows(IEnumerable<CoLocationResult> results)
        {
            var rows = new List<CoLocationStructuredPreviewRow>();
            foreach (var res in results)
            {
                var count = res.Participants.Count;
                var isExact = res.IsExactMatch;

                // A non-exact result whose participants' trimmed, non-empty base numbers collapse
                // to one value is shown as exact. For example, "123 " and "123" both give "123".
                // If all bases are empty, the distinct count is 0 and the result stays non-exact.
                if (!isExact && count > 1)
                {
                    var distinctBasesRef = res.Participants.Select(p => p.BaseNumber?.Trim()).Where(b => !string.IsNullOrEmpty(b)).Distinct().ToList();
                    if (distinctBasesRef.Count == 1) isExact = true;
                }

                if (count > 0)
                {
                    // The shared location prefers LocationSummary unless it is blank or "-".
                    // Otherwise it is formatted from the result's own City, District and Mahalle.
                    var stackedFallback = !string.IsNullOrWhiteSpace(res.LocationSummary) && res.LocationSummary != "-"
                        ? res.LocationSummary
                        : Services.Excel.BaseStationParser.FormatCityDistrictMahalle(res.City, res.District, res.Mahalle);

                    for (int j = 0; j < count; j++)
                    {
                        var p = res.Participants[j];
                        // Time window and distance appear only on the first participant row of
                        // each result.
                        var displayTime = (j == 0) ? res.TimeWindow : string.Empty;
                        var displayDist = (j == 0) ? res.DistanceDisplay : string.Empty;

                        var locText = isExact
                            ? (j == 0 ? stackedFallback : string.Empty)
                            : Services.Excel.BaseStationParser.FormatCityDistrictMahalle(p.City ?? res.City, p.District ?? res.District, p.Mahalle ?? res.Mahalle);

                        var baseText = isExact
                            ? (j == 0 ? res.DisplayBaseNumber : string.Empty)
                            : (!string.IsNullOrWhiteSpace(p.BaseNumber) ? p.DisplayBaseNumber : res.DisplayBaseNumber);

                        rows.Add(new CoLocationStructuredPreviewRow
                        {
                            TimeWindow = displayTime,
                            ParticipantName = p.Name,
                            ParticipantNumber = p.Number,
                            SignalTimes = p.FormattedSignalTimes,
                            DistanceDisplay = displayDist,
                            LocationSummary = locText,
                            BaseDisplay = baseText
                        });
                    }
                }
                else
                {
                    // With no participants, the result's Matches text stands in for the name, and
                    // "-" fills the number and signal-time columns.
                    rows.Add(new CoLocationStructuredPreviewRow
                    {
                        TimeWindow = res.TimeWindow,
                        ParticipantName = res.Matches,
                        ParticipantNumber = "-",
                        SignalTimes = "-",
                        DistanceDisplay = res.DistanceDisplay,
                        LocationSummary = res.LocationSummary,
                        BaseDisplay = res.DisplayBaseNumber
                    });
                }
            }
            return rows;
        }
    }
}
