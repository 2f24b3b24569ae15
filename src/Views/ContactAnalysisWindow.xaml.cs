/*
 * Hosts the contact-analysis window. It binds to a ContactAnalysisViewModel, runs a step-by-step
 * guide for whichever tab is active, turns double-clicks on network results into navigation, opens
 * the map module with the co-location settings, and draws the network graph inside a WebView2
 * page. On Loaded the view model is initialized first and the WebView2 after it, and phone numbers
 * passed in before load start an automatic analysis once that initialization ends. Graph payloads
 * are serialized to JSON and pushed into the page through renderGraph. Until the page posts a
 * graphReady message, the latest payload waits in _pendingGraphJson and is sent on readiness. The
 * page also reports node clicks and PNG exports, and the exports are saved through a file dialog.
 */
using System.IO;
using System.Diagnostics;
using GartaTro.UI.Controls;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using ClosedXML.Excel;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.ViewModels;
using CommunityToolkit.Mvvm.Messaging;

namespace GartaTro.UI.Views
{
    /// <summary>
    /// ContactAnalysisWindow.xaml için etkileşim mantığı
    /// Kontak Analizi - Çoktan seçmeli sekmeler içeren modüler ekran
    /// </summary>
    public partial class ContactAnalysisWindow : Window
    {
        /// <summary>
        /// Injected through the constructor and used as DataContext. It is also the source of graph
        /// updates and the target of the navigation and auto-analysis commands.
        /// </summary>
        private readonly ContactAnalysisViewModel _viewModel;
        /// <summary>
        /// Becomes true only when the graph page posts a graphReady message. Until then no
        /// renderGraph call is attempted and serialized payloads are queued in _pendingGraphJson
        /// instead.
        /// </summary>
        private bool _isGraphReady = false;
        /// <summary>
        /// Holds at most one serialized payload that arrived before the page was ready, and a newer
        /// payload replaces an older one. For example, two graph updates before graphReady leave
        /// only the second, which is sent and then cleared when graphReady arrives.
        /// </summary>
        private string? _pendingGraphJson;
        /// <summary>
        /// Assigned only at the end of a successful WebView2 setup. Because an exception skips that
        /// assignment, a failed setup is attempted again the next time the graph view is selected.
        /// </summary>
        private bool _isWebView2Initialized = false;
        /// <summary>
        /// Kept so that the auto-analysis handler added by SetPhoneNumbers can await the same
        /// initialization instead of starting a second one.
        /// </summary>
        private Task? _initializationTask;

        /// <summary>
        /// Wires the view model and subscribes to graph updates and guide step changes. All
        /// asynchronous startup is deferred to Loaded because a constructor cannot await.
        /// </summary>
        public ContactAnalysisWindow(ContactAnalysisViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;

            _viewModel.NetworkGraphUpdated += OnNetworkGraphUpdated;

            // Detaching on Closed keeps the view model's event and the guide overlay from holding
            // references to this window. UnregisterAll removes every messenger registration whose
            // recipient is the view model.
            this.Closed += (s, e) => {
                _viewModel.NetworkGraphUpdated -= OnNetworkGraphUpdated;
                GuideOverlay.StepChanged -= GuideOverlay_StepChanged;
                WeakReferenceMessenger.Default.UnregisterAll(_viewModel);
            };

            Loaded += async (s, e) =>
            {
                // The task is stored before the first await, so it is already set when later
                // Loaded handlers in the same dispatch check it.
                _initializationTask = _viewModel.InitializeAsync();
                await _initializationTask;
                // Starts only after view-model initialization completes. If the user switches to
                // the graph view earlier, NetworkViewMode_Checked starts the same setup itself,
                // and the flag check inside the method makes whichever call comes second return
                // early once setup has succeeded.
                await InitializeNetworkGraphWebViewAsync();
            };

            GuideOverlay.StepChanged += GuideOverlay_StepChanged;
        }

        /// <summary>
        /// Projeyi ayarla (Dışarıdan çağrılabilir)
        /// </summary>
        public void SetCurrentProject(string projectName)
        {
            _viewModel.CurrentProjectName = projectName;
        }

        // Startup argümanlarından gelen parametreleri ayarla
        public void SetPhoneNumbers(string phoneNumber1, string phoneNumber2)
        {
            // Both numbers go to the view model unchanged. Whether an analysis may start with them
            // is decided later by AnalyzeCommand.CanExecute.
            _viewModel.PhoneNumber1 = phoneNumber1;
            _viewModel.PhoneNumber2 = phoneNumber2;
            
            // Auto-analysis is deferred to Loaded and awaits the initialization task, so it runs
            // after the view model is initialized.
            // This holds only if this method is called before the window loads; a call afterwards
            // registers a handler that never fires.
            this.Loaded += async (s, e) => {
                // Loaded handlers run in subscription order, so the constructor's handler has
                // already assigned _initializationTask by the time this runs. The null branch
                // applies only if that assignment never happened.
                if (_initializationTask != null)
                {
                    await _initializationTask;
                }
                // When the command reports that it cannot run, no analysis starts and nothing is
                // reported to the user.
                if (_viewModel.AnalyzeCommand.CanExecute(null))
                {
                    _viewModel.AnalyzeCommand.Execute(null);
                }
            };
        }

        /// <summary>
        /// Kapat butonu - Pencereyi kapat
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // ==================== INTERACTIVE ON-SCREEN GUIDES ====================

        /// <summary>
        /// Kullanım Rehberi butonu - Aktif sekmeye göre rehberi başlat
        /// </summary>
        private void HowToUse_Click(object sender, RoutedEventArgs e)
        {
            // The selected tab index picks the step list: 1 is the network tab, 2 co-location, 3
            // shared IMEI and 4 the timeline. Index 0 and any other value fall through to the
            // mutual-contact steps. Errors while building or starting the guide are only logged.
            try
            {
                List<GuideStep> steps;
                switch (AnalysisTabs.SelectedIndex)
                {
                    case 1:
                        steps = GetNetworkTabSteps();
                        break;
                    case 2:
                        steps = GetCoLocationTabSteps();
                        break;
                    case 3:
                        steps = GetSharedImeiTabSteps();
                        break;
                    case 4:
                        steps = GetTimelineTabSteps();
                        break;
                    default:
                        steps = GetMutualContactTabSteps();
                        break;
                }
                // Each Get*Steps call builds a new list, so the overlay never receives an instance
                // shared with an earlier run.
                GuideOverlay.StartGuide(steps);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "ContactAnalysisWindow HowToUse_Click hatası");
            }
        }

        /// <summary>
        /// Builds the six mutual-contact steps. Each TargetElementName has to match a case in the
        /// switch in GuideOverlay_StepChanged, otherwise that step resolves to no element.
        /// </summary>
        private List<GuideStep> GetMutualContactTabSteps()
        {
            return new List<GuideStep>
            {
                new GuideStep
                {
                    // StepNumber values are written by hand in ascending order and are not derived
                    // from the step's position in the list.
                    StepNumber = 1,
                    Title = "[Karşılıklı Temas] 1. Olay Tarihi & Zaman Penceresi Filtresi",
                    Description = "Suç veya olay anını kapsayan tarih ve saat aralığını belirleyin. Filtreyi aktif ederek hedef zaman dilimi dışındaki CDR kayıtlarını dışarıda bırakabilirsiniz.",
                    ForensicTip = "CMK 135 uyarınca mahkeme veya savcılık kararındaki yetki sınırları dışındaki tarihler adli raporda delil olarak kullanılamaz. İncelemenin müzekkere tarih aralığına kilitlenmesi yasal zorunluluktur.",
                    TargetElementName = "DateFilterPanel"
                },
                new GuideStep
                {
                    StepNumber = 2,
                    Title = "[Karşılıklı Temas] 2. İncelenecek İki Şüpheliyi / Muhatabı Seçin",
                    Description = "Açılır kutulardan 1. hedef aboneyi ve temas trafiği araştırılacak 2. muhatap numarayı seçin veya manuel olarak yazın.",
                    ForensicTip = "Her iki numaranın da dosyada kayıtlı şüpheli olması halinde sistem iki operatörün HTS dökümünü çapraz doğrular. Numaraların uluslararası formatta (905...) olması operatörler arası eşleşmeyi garanti eder.",
                    TargetElementName = "TargetSubscribersPanel"
                },
                new GuideStep
                {
                    StepNumber = 3,
                    Title = "[Karşılıklı Temas] 3. Karşılıklı Eşleştirme Analizini Başlatın",
                    Description = "Mavi renkli '🔍 Analiz Et' butonuna tıklayarak veritabanı taramasını başlatın. Rehber açıkken de butona doğrudan tıklayabilirsiniz!",
                    ForensicTip = "Sistem yalnızca basit numara eşleşmesi yapmaz; arama başlangıç saniyesinden baz geçişlerine kadar iki taraflı mutabakat sağlar ve şebeke gecikmelerini tolere eder.",
                    TargetElementName = "ActionButtonsPanel"
                },
                new GuideStep
                {
                    StepNumber = 4,
                    Title = "[Karşılıklı Temas] 4. Kimlik & Mülkiyet Bilgilerini Teyit Edin",
                    Description = "Analiz tamamlandığında her iki abonenin TC Kimlik Numarası, Ad-Soyad ve ikamet ili/ilçesi bilgi kartlarında karşılaştırmalı olarak gösterilir.",
                    ForensicTip = "Abonelik sahibinin gerçek kullanıcı olup olmadığı (GSM bayii açık hatları/patates hat şüphesi) bu aşamada MERNİS ve Nüfus kayıtlarıyla teyit edilmelidir.",
                    TargetElementName = "SubscriberInfoBand"
                },
                new GuideStep
                {
                    StepNumber = 5,
                    Title = "[Karşılıklı Temas] 5. İrtibat Yönü ve İnisiyatif Analizi",
                    Description = "Toplam görüşme sayısı, toplam süre ve en önemlisi '1. Abone → 2. Abone' ile '2. Abone → 1. Abone' çağrı dağılımını inceleyin.",
                    ForensicTip = "Aramayı başlatan taraf adli fezlekelerde 'talimat veren / inisiyatif alan' şahıs olarak değerlendirilir. Sıfır (0) saniyelik çağrılar ise suç örgütü jargonunda 'çaldırıp kapatma / operasyonel sinyalleşme' olarak not düşülmelidir.",
                    TargetElementName = "StatisticsCardsPanel"
                },
                new GuideStep
                {
                    StepNumber = 6,
                    Title = "[Karşılıklı Temas] 6. Eşleşen HTS Dökümü & Karşılıklı Baz İstasyonları",
                    Description = "Görüşme anında her iki abonenin sinyal aldığı baz istasyonları (Baz₁ - Baz₂), süreler ve cihaz IMEI'leri kronolojik sırada listelenir. '📗 Excel'e Aktar' butonuyla tablo adli rapor ekine dönüştürülür.",
                    ForensicTip = "Konuşma sırasında iki tarafın da aynı baz veya komşu hücrede olması, şahısların fiziki olarak buluşmak üzere olduğunu gösteren en güçlü teknik karinedir.",
                    TargetElementName = "MatchedRecordsDataGrid"
                }
            };
        }

        /// <summary>
        /// Builds the four network-tab steps. The pair count quoted in step 3 grows quadratically;
        /// for example, 5 selected numbers give 5×4/2 = 10 pairs to scan.
        /// </summary>
        private List<GuideStep> GetNetworkTabSteps()
        {
            return new List<GuideStep>
            {
                new GuideStep
                {
                    StepNumber = 1,
                    Title = "[Şebeke Analizi] 1. Dosyadaki Şüpheli ve Aboneleri Seçin",
                    Description = "Soruşturma dosyasında yer alan şüphelilerden analize dahil edilecek olanları işaretleyin. '✓ Tümünü Seç' butonu ile dosyadaki tüm kişileri tek hamlede şebeke analizine alabilirsiniz.",
                    ForensicTip = "Örgütlü suç veya çete soruşturmalarında tüm şüphelilerin birlikte seçilmesi, hiyerarşik iletişim matrisini ve şüpheliler arasındaki 'aracı / köprü' şahısları ortaya çıkarır.",
                    TargetElementName = "NetworkSubscribersCard"
                },
                new GuideStep
                {
                    StepNumber = 2,
                    Title = "[Şebeke Analizi] 2. Harici / Manuel Numaraları Ekleyin",
                    Description = "Dosyada abone kaydı bulunmayan ancak fiziki takip, tape veya ihbar tutanaklarında adı geçen harici şüpheli numaraları tek tek veya topluca yapıştırarak analiz havuzuna ekleyin.",
                    ForensicTip = "Yabancı uyruklu hatlar veya geçici kullanılan açık hatlar dosyaya abone olarak işlenmemiş olsa bile, şebeke matrisine eklenerek dosyadaki şüphelilerle teması anında tespit edilebilir.",
                    TargetElementName = "NetworkManualInputPanel"
                },
                new GuideStep
                {
                    StepNumber = 3,
                    Title = "[Şebeke Analizi] 3. Şebeke İletişim Matrisi Analizini Başlatın",
                    Description = "'▶ İletişim Analizini Başlat' butonuna tıklayın. Sistem seçilen tüm numaralar arasındaki olası tüm ikili kombinasyonları (N×(N-1)/2) saniyeler içinde tarar.",
                    ForensicTip = "Yüksek hacimli verilerde yüz binlerce satır CDR kaydı taranarak yalnızca irtibat tespit edilen şüpheli çiftleri ayıklanır. Rehber açıkken de analiz başlatılabilir.",
                    TargetElementName = "AnalyzeNetworkButton"
                },
                new GuideStep
                {
                    StepNumber = 4,
                    Title = "[Şebeke Analizi] 4. Sonuç Matrisi, Çift Tıklama Detayı & Raporlama",
                    Description = "Temas kuran tüm taraflar, toplam görüşme sayısı, toplam süre, ilk ve son irtibat tarihleri listelenir. Herhangi bir satıra ÇİFT TIKLAYARAK doğrudan o iki şahsın detaylı görüşme dökümüne gidebilirsiniz. '📥 Excel'e Aktar' butonuyla tabloyu raporlayabilirsiniz.",
                    ForensicTip = "Ağır Ceza Mahkemeleri için hazırlanan fezlekelerde, aralarında yoğun irtibat bulunan şüphelilerin ilk temas tarihi (örgüte giriş/tanışma) ve son temas tarihi (eylem sonrası kopuş) kritik delildir.",
                    TargetElementName = "NetworkResultsCard"
                }
            };
        }

        /// <summary>
        /// Builds the four co-location steps, which walk from choosing subscribers, through the
        /// time and tolerance parameters, to the analyze button and the results card.
        /// </summary>
        private List<GuideStep> GetCoLocationTabSteps()
        {
            return new List<GuideStep>
            {
                new GuideStep
                {
                    StepNumber = 1,
                    Title = "[Lokasyon & Beraberlik] 1. Birlikteliği Araştırılacak Şüphelileri Belirleyin",
                    Description = "Olay yerinde veya belirli bir adreste aynı anda bulunup bulunmadığı araştırılacak şüphelileri listeden seçin veya harici numara kutusuna ekleyin.",
                    ForensicTip = "Fiziki takip tutanaklarında aynı ortamda görüldüğü iddia edilen şahısların HTS kayıtları üzerinden baz birlikteliğinin doğrulanması Yargıtay denetiminde aranan birincil şarttır.",
                    TargetElementName = "CoLocationSubscribersCard"
                },
                new GuideStep
                {
                    StepNumber = 2,
                    Title = "[Lokasyon & Beraberlik] 2. Olay Tarihi, Saat ve Zaman Toleransını Ayarlayın",
                    Description = "Suçun işlendiği tarih ve saat penceresini belirleyin. Ardından iki şahsın aynı bazda sinyal verme toleransını (5, 10, 15, 30, 60 dakika) seçin.",
                    ForensicTip = "Ağır Ceza Mahkemeleri uygulamalarında 15-30 dakikalık tolerans güçlü fiili karine kabul edilir. Şahısların birbirlerini aramamış olsalar bile aynı bazdan sinyal vermeleri 'fiziki buluşma' delilidir.",
                    TargetElementName = "CoLocationParametersCard"
                },
                new GuideStep
                {
                    StepNumber = 3,
                    Title = "[Lokasyon & Beraberlik] 3. Lokasyon Kesişim Analizini Çalıştırın",
                    Description = "'▶ Lokasyon Kesişimini Analiz Et' butonuna tıklayarak seçili abonelerin ortak baz istasyonu kayıtlarını sorgulayın.",
                    ForensicTip = "Analiz motoru, hedef şahısların tüm arama, aranma, SMS ve GPRS oturumlarındaki baz istasyonu ID'lerini (Cell ID) karşılaştırarak kesişimleri kronolojik olarak eşleştirir.",
                    TargetElementName = "CoLocationAnalyzeButton"
                },
                new GuideStep
                {
                    StepNumber = 4,
                    Title = "[Lokasyon & Beraberlik] 4. Ortak Baz Kesişimleri & Fezleke Raporlaması",
                    Description = "Aynı baz istasyonu adı, şehir, ilçe, her iki şahsın sinyal zamanları ve aradaki dakika farkı listelenir. '📥 Excel'e Aktar' butonuyla sonuçlar mahkemeye sunulacak tabloya dönüştürülür.",
                    ForensicTip = "Olay saatine yakın dakikalarda gerçekleşen kesişimler, şüphelilerin olay mahallinde birlikte bulunduğunun teknik ispatıdır. Her satırdaki zaman farkı sütunu yakınlığı ortaya koyar.",
                    TargetElementName = "CoLocationResultsCard"
                }
            };
        }

        /// <summary>
        /// Builds the three shared-IMEI steps. The first step points at the header bar, not at the
        /// analyze button itself.
        /// </summary>
        private List<GuideStep> GetSharedImeiTabSteps()
        {
            return new List<GuideStep>
            {
                new GuideStep
                {
                    StepNumber = 1,
                    Title = "[Ortak IMEI] 1. Ortak Cihaz & IMEI Analizini Başlatın",
                    Description = "'▶ IMEI Analizini Başlat' butonuna tıklayarak projedeki tüm HTS verileri üzerinde cihaz-SIM çapraz taraması yapın.",
                    ForensicTip = "GSM operatörlerinin HTS dökümlerinde yer alan 15 haneli IMEI numaraları taranarak, birden fazla farklı telefon numarasının (MSISDN) takıldığı cihazlar tespit edilir.",
                    TargetElementName = "SharedImeiHeaderBar"
                },
                new GuideStep
                {
                    StepNumber = 2,
                    Title = "[Ortak IMEI] 2. Ortak Kullanılan Telefon Cihazları (IMEI)",
                    Description = "Tabloda ortak kullanılan IMEI numaraları, TAC veritabanından çözümlenen cihaz marka/modeli ve bu cihazı kullanan farklı şüpheliler/numaralar listelenir.",
                    ForensicTip = "Farklı kişilere kayıtlı hatların aynı IMEI numaralı telefonda kullanılması; şahısların birbirini tanıdığının, cihaz devrinin veya 'patates / operasyonel hat' kullanımının en net teknik ispatıdır.",
                    TargetElementName = "SharedImeiDevicesCard"
                },
                new GuideStep
                {
                    StepNumber = 3,
                    Title = "[Ortak IMEI] 3. Seçili Cihazın Kullanım Akışı & Zaman Çizelgesi (Timeline)",
                    Description = "Sol tablodan bir IMEI seçtiğinizde sağ panelde cihazın kronolojik kullanım akışı açılır. Hangi tarihte hangi numaranın takıldığı ve görüşme yaptığı saat saat listelenir. '📥 Excel' butonu ile dışa aktarılabilir.",
                    ForensicTip = "Suç anında ve suçtan hemen sonra hattın çıkarılıp yeni bir hat takılması (el değiştirme / cihaz değiştirme), suça iştirak ve delil karartma değerlendirmelerinde mahkemelerce esas alınır.",
                    TargetElementName = "SharedImeiTimelineCard"
                }
            };
        }

        /// <summary>
        /// Builds the five timeline steps, ending at the Excel export button.
        /// </summary>
        private List<GuideStep> GetTimelineTabSteps()
        {
            return new List<GuideStep>
            {
                new GuideStep
                {
                    StepNumber = 1,
                    Title = "[Zaman Tüneli] 1. Tarih-Saat Aralığı & Hedef Abone Belirleyin",
                    Description = "İncelemek istediğiniz başlangıç ve bitiş tarih-saat aralıklarını belirleyin. Açılır kutudan dosyadaki tüm aboneleri veya tek bir hedef aboneyi seçebilirsiniz.",
                    ForensicTip = "Olay gününü kapsayan tüm aktivite trafiğini görmek için tüm aboneleri seçebilir; şüpheli baz hareketlerini saniye hassasiyetinde sıralı olarak inceleyebilirsiniz.",
                    TargetElementName = "TimelineTopControlBar"
                },
                new GuideStep
                {
                    StepNumber = 2,
                    Title = "[Zaman Tüneli] 2. Kronolojik Verileri Yükleyin",
                    Description = "'🔍 Zaman Tünelini Getir' butonuna tıklayarak seçilen kriterlerdeki tüm Arama, SMS ve GPRS veri kayıtlarını veritabanından çekin.",
                    ForensicTip = "Zaman tüneli motoru yüz binlerce CDR ve veri kaydını milisaniye sırasına dizerek operatörler arası senkronizasyon sağlar.",
                    TargetElementName = "TimelineFetchButton"
                },
                new GuideStep
                {
                    StepNumber = 3,
                    Title = "[Zaman Tüneli] 3. Sütun Bazlı Canlı Filtreleme Alanları",
                    Description = "Zaman, Abone, Numara, Kayıt Tipi, Detay/İletişim, Süre/Boyut, Baz İl/İlçe ve Baz İstasyonu kutucuklarını kullanarak anlık filtreleme yapın.",
                    ForensicTip = "Her sütun filtresi bağımsız çalışır ve aynı anda birden fazla sütun daraltılabilir. Örneğin hem belirli bir baz istasyonu hem de sadece İnternet oturumları tek hamlede süzülebilir.",
                    TargetElementName = "TimelineColumnFilterPanel"
                },
                new GuideStep
                {
                    StepNumber = 4,
                    Title = "[Zaman Tüneli] 4. Aktivite Akışı ve Kronolojik İnceleme",
                    Description = "Tarih-saat, abone, muhatap numara, görüşme/SMS/veri türü, süre ve sinyal alınan baz istasyonlarını içeren tam kronolojik akışı inceleyin.",
                    ForensicTip = "Farklı operatörlerden gelen kayıtların tek bir zaman cetvelinde milisaniye hassasiyetiyle birleştirilmesi, olay anı ve öncesindeki eylemsel hazırlığı şüpheye yer bırakmayacak biçimde ortaya koyar.",
                    TargetElementName = "TimelineDataGrid"
                },
                new GuideStep
                {
                    StepNumber = 5,
                    Title = "[Zaman Tüneli] 5. Adli Excel Fezleke Raporu Oluşturma",
                    Description = "'📊 Excel'e Aktar' butonuna tıklayarak filtrelenmiş tüm zaman tüneli kayıtlarını resmi bilirkişi formatında Excel tablosuna aktarın.",
                    ForensicTip = "Excel çıktısında da tüm kronolojik sıra, baz bilgileri ve kayıt tipleri renklendirilerek Fezleke ve Ağır Ceza Mahkemesi standardında sunulur.",
                    TargetElementName = "TimelineExportExcelButton"
                }
            };
        }

        /// <summary>
        /// SelectionChanged is a routed event, so selection changes in ComboBoxes or DataGrids
        /// inside a tab bubble up to this handler as well.
        /// </summary>
        private void AnalysisTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Comparing e.Source limits the reaction to real tab switches. Without this check,
            // picking an item in any list inside a tab would close a running guide.
            if (e.Source == AnalysisTabs)
            {
                // GuideOverlay may still be null if the event is raised while the XAML is being
                // loaded. Closing the guide on a tab switch stops it from pointing at elements on
                // a tab that is no longer shown.
                if (GuideOverlay != null && GuideOverlay.Visibility == Visibility.Visible)
                {
                    GuideOverlay.CloseGuide();
                }
            }
        }

        /// <summary>
        /// Rehber adımları değiştiğinde ilgili UI elemanına odaklan
        /// </summary>
        private void GuideOverlay_StepChanged(object? sender, GuideStep step)
        {
            try
            {
                // Maps the step's element name to the named control. Any unknown name, including
                // an empty one, yields null.
                FrameworkElement? target = step.TargetElementName switch
                {
                    "DateFilterPanel" => DateFilterPanel,
                    "TargetSubscribersPanel" => TargetSubscribersPanel,
                    "ActionButtonsPanel" => ActionButtonsPanel,
                    "SubscriberInfoBand" => SubscriberInfoBand,
                    "StatisticsCardsPanel" => StatisticsCardsPanel,
                    "MatchedRecordsDataGrid" => MatchedRecordsDataGrid,
                    "NetworkSubscribersCard" => NetworkSubscribersCard,
                    "NetworkManualInputPanel" => NetworkManualInputPanel,
                    "AnalyzeNetworkButton" => AnalyzeNetworkButton,
                    "NetworkResultsCard" => NetworkResultsCard,
                    "CoLocationSubscribersCard" => CoLocationSubscribersCard,
                    "CoLocationParametersCard" => CoLocationParametersCard,
                    "CoLocationAnalyzeButton" => CoLocationAnalyzeButton,
                    "CoLocationResultsCard" => CoLocationResultsCard,
                    "SharedImeiHeaderBar" => SharedImeiHeaderBar,
                    "SharedImeiAnalyzeButton" => SharedImeiAnalyzeButton,
                    "SharedImeiDevicesCard" => SharedImeiDevicesCard,
                    "SharedImeiTimelineCard" => SharedImeiTimelineCard,
                    "TimelineTopControlBar" => TimelineTopControlBar,
                    "TimelineFetchButton" => TimelineFetchButton,
                    "TimelineColumnFilterPanel" => TimelineColumnFilterPanel,
                    "TimelineDataGrid" => TimelineDataGrid,
                    "TimelineExportExcelButton" => TimelineExportExcelButton,
                    _ => null
                };

                // Scrolls the target into its visible area, if there is a target, before the
                // overlay measures its position.
                target?.BringIntoView();

                // Positioning is queued at Render priority so that it runs in a later dispatcher
                // pass, after the layout change caused by BringIntoView. Measuring right away
                // could use the position from before the scroll. A null target is passed on
                // unchanged.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                {
                    GuideOverlay.PositionToElement(target);
                }));
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "ContactAnalysisWindow GuideOverlay_StepChanged hatası");
            }
        }

        private void NetworkResultRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Eğer çift tıklanan hücre bir Button (Grafik butonu veya — saf çizgi) üzerindeyse kendi routed event'ini koru
            var dependencyObj = e.OriginalSource as DependencyObject;
            // Walks up the visual tree from the clicked element until it reaches the row or the
            // root. If a button is found on that path, the method returns without marking the
            // event handled, so the button keeps its own behaviour.
            if (dependencyObj != null)
            {
                for (DependencyObject? current = dependencyObj; current != null && current is not DataGridRow; current = VisualTreeHelper.GetParent(current))
                {
                    if (current is System.Windows.Controls.Primitives.ButtonBase)
                    {
                        return; // Butonun kendi Click olayı tetiklenecek, abone sayfasına yönlendirme yapma
                    }
                }
            }

            // The handler is attached to the rows, so sender is the row itself. Rows whose
            // DataContext is not a NetworkContactResult are ignored.
            if (sender is DataGridRow row && row.DataContext is NetworkContactResult item)
            {
                // Marking the event handled stops the double-click from bubbling further before
                // the navigation runs.
                e.Handled = true;
                if (_viewModel.NavigateToMutualContactCommand.CanExecute(item))
                {
                    _viewModel.NavigateToMutualContactCommand.Execute(item);
                }
            }
        }

        private async void NetworkViewMode_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire during InitializeComponent, when a RadioButton's IsChecked is set
            // from XAML before the later named elements exist. The null check skips that early
            // call.
            if (NetworkResultsDataGrid == null || NetworkGraphContainer == null) return;

            if (NetworkTableRadio?.IsChecked == true)
            {
                NetworkResultsDataGrid.Visibility = Visibility.Visible;
                NetworkGraphContainer.Visibility = Visibility.Collapsed;
            }
            else if (NetworkGraphRadio?.IsChecked == true)
            {
                NetworkResultsDataGrid.Visibility = Visibility.Collapsed;
                NetworkGraphContainer.Visibility = Visibility.Visible;

                // The first switch to the graph view starts the WebView2 setup if the Loaded path
                // has not finished it yet.
                if (!_isWebView2Initialized)
                {
                    await InitializeNetworkGraphWebViewAsync();
                }

                // The graph is re-rendered only when the page has reported readiness. Otherwise
                // the graphReady handler in NetworkGraph_WebMessageReceived draws the current
                // graph once the page signals.
                if (_viewModel.CurrentNetworkGraph != null && _isGraphReady && NetworkGraphWebView?.CoreWebView2 != null)
                {
                    // A null naming policy writes the C# property names unchanged. The JSON is
                    // placed directly into the script text as the object-literal argument of
                    // renderGraph, so the page has to read those same names.
                    var json = System.Text.Json.JsonSerializer.Serialize(_viewModel.CurrentNetworkGraph, new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = null });
                    await NetworkGraphWebView.CoreWebView2.ExecuteScriptAsync($"renderGraph({json});");
                }
            }
        }

        /// <summary>
        /// Opens the map window, maximized, with the current project and, when co-location state
        /// exists, with that tab's dates, tolerances, selected numbers and results. The button
        /// stays disabled until the work finishes or fails.
        /// </summary>
        private async void OpenGeoMapFromCoLocation_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            try
            {
                // Disabling the button for the whole operation stops repeated clicks from opening
                // several map windows while the awaits are pending.
                if (btn != null) btn.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;

                // If the service lookup returns null, nothing opens and only the finally block
                // runs.
                var geoMapWindow = App.GetService<GartaTro.UI.Views.GeoMapWindow>();
                if (geoMapWindow != null)
                {
                    if (geoMapWindow.DataContext is GeoMapViewModel mapVm)
                    {
                        // The project name is copied before the window is shown.
                        mapVm.CurrentProjectName = _viewModel.CurrentProjectName;
                    }

                    // Harita penceresini tam ekran maximize olarak çalıştır
                    geoMapWindow.WindowState = System.Windows.WindowState.Maximized;
                    // The window is shown before its view model is initialized, so it appears
                    // first and fills in while the await below runs.
                    geoMapWindow.Show();
                    geoMapWindow.Activate();
                    // The wait cursor is cleared once the window is visible, not when loading
                    // ends, so the user is not shown a busy cursor while the map loads in its own
                    // window.
                    Mouse.OverrideCursor = null;

                    // Bağımsız bir ViewModel ise (GeoMapWindow.Show() içinde InitializeAsync başladıktan sonra aksiyon alınır)
                    if (geoMapWindow.DataContext is GeoMapViewModel geoMapVm)
                    {
                        // The selected subscribers' numbers are gathered into a case-insensitive
                        // set, so entries that differ only in letter case count once. When no
                        // tolerance option is selected, 60 and 500 are passed instead. Without
                        // co-location state, the branch below only sets the project and runs the
                        // plain initialization.
                        if (_viewModel.CoLocation != null)
                        {
                            // Seçilen abonelerin numaralarını topla
                            var selectedNumbers = _viewModel.CoLocation.Subscribers
                                .Where(s => s.IsSelected)
                                .Select(s => s.PhoneNumber)
                                .ToHashSet(StringComparer.OrdinalIgnoreCase);

                            // Lokasyon Kesişimi (CoLocation) bağlamında ViewModel'i başlat
                            await geoMapVm.InitializeFromCoLocationAsync(
                                _viewModel.CurrentProjectName,
                                _viewModel.CoLocation.StartDate,
                                _viewModel.CoLocation.EndDate,
                                _viewModel.CoLocation.SelectedTolerance?.Minutes ?? 60,
                                _viewModel.CoLocation.SelectedDistanceTolerance?.Meters ?? 500,
                                selectedNumbers,
                                _viewModel.CoLocation.TargetNumbersInput,
                                _viewModel.CoLocation.Results,
                                _viewModel.CoLocation.StartTimeText,
                                _viewModel.CoLocation.EndTimeText
                            );
                        }
                        else
                        {
                            geoMapVm.CurrentProjectName = _viewModel.CurrentProjectName;
                            await geoMapVm.InitializeAsync();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Lokasyon ekranından Harita modülü açılırken hata oluştu");
                // The error is both logged and shown with the exception message. The finally block
                // still restores the cursor and the button afterwards.
                MessageBox.Show(
                    "Harita modülü açılırken bir hata oluştu:\n" + ex.Message,
                    "Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success and on failure, so the override cursor and the disabled button
                // never stay in place after an error.
                Mouse.OverrideCursor = null;
                if (btn != null) btn.IsEnabled = true;
            }
        }

        // ============= NETWORK GRAPH METHODS =============

        private async Task InitializeNetworkGraphWebViewAsync()
        {
            // Returns early once setup has succeeded, or while the WebView control is not
            // available.
            if (_isWebView2Initialized || NetworkGraphWebView == null) return;
            try
            {
                // Browser data is kept in a fixed folder under the user's local application data,
                // so cache and storage persist between runs.
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GartaTro",
                    "WebView2_Cache");
                
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(userDataFolder);
                // A null browser folder means the installed WebView2 runtime is used. The custom
                // user data folder applies only to this environment.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                
                // CoreWebView2 becomes usable only after this await completes. The settings and
                // navigation below depend on it.
                await NetworkGraphWebView.EnsureCoreWebView2Async(env);
                NetworkGraphWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                NetworkGraphWebView.CoreWebView2.Settings.AreDevToolsEnabled = true; // Debugger açık kalsın

                // HTML dosyasını yükle
                string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Graph", "network_graph.html");
                // When the page is not found next to the application, the method tries the same
                // relative path three directories above the base directory. If that file exists,
                // its full path is used.
                if (!File.Exists(htmlPath))
                {
                    string devPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Resources", "Graph", "network_graph.html");
                    if (File.Exists(devPath))
                        htmlPath = Path.GetFullPath(devPath);
                }

                if (File.Exists(htmlPath))
                {
                    // The local path is turned into a file URI before navigating.
                    NetworkGraphWebView.CoreWebView2.Navigate(new Uri(htmlPath).AbsoluteUri);
                }
                else
                {
                    // A missing page is only logged. Without a loaded page no graphReady message
                    // can arrive, so graph payloads stay queued in _pendingGraphJson.
                    Serilog.Log.Warning("network_graph.html dosyası bulunamadı: {Path}", htmlPath);
                }

                // The flag is set only after the message handler is attached, so an exception
                // earlier in the method leaves setup to be retried later.
                NetworkGraphWebView.CoreWebView2.WebMessageReceived += NetworkGraph_WebMessageReceived;
                _isWebView2Initialized = true;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Şebeke Grafiği WebView2 başlatılırken hata oluştu");
            }
        }

        /// <summary>
        /// Payloads are handled on the UI thread through the dispatcher, whichever thread raised
        /// the event. A null payload is ignored.
        /// </summary>
        private async void OnNetworkGraphUpdated(NetworkGraphPayload payload)
        {
            if (payload == null) return;
            await Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    // Each payload is serialized with the original property names, matching the
                    // other renderGraph calls in this window.
                    var json = System.Text.Json.JsonSerializer.Serialize(payload, new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = null });
                    // The payload is sent right away only when the page has posted graphReady and
                    // the core exists. Otherwise the JSON is parked, replacing anything queued
                    // before it.
                    if (_isGraphReady && NetworkGraphWebView?.CoreWebView2 != null)
                    {
                        await NetworkGraphWebView.CoreWebView2.ExecuteScriptAsync($"renderGraph({json});");
                    }
                    else
                    {
                        _pendingGraphJson = json;
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Ağ grafiği çizdirilirken hata oluştu");
                }
            });
        }

        private async void NetworkGraph_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // WebMessageAsJson gives the posted message as JSON text. A message that is not a
                // JSON object makes TryGetProperty throw, and the catch block below logs it.
                var webMessage = e.WebMessageAsJson;
                using var doc = System.Text.Json.JsonDocument.Parse(webMessage);
                var root = doc.RootElement;

                // Messages without a type property are ignored.
                if (!root.TryGetProperty("type", out var typeProp)) return;

                string type = typeProp.GetString()!;

                if (type == "graphReady")
                {
                    // From here on, payloads are sent directly instead of being queued.
                    _isGraphReady = true;

                    // Render edilmeyi bekleyen payload varsa gönder
                    if (!string.IsNullOrEmpty(_pendingGraphJson))
                    {
                        if (NetworkGraphWebView?.CoreWebView2 != null)
                        {
                            // The pending JSON is copied and cleared before the await, so the same
                            // payload is not sent twice. Later updates go straight to the page
                            // because _isGraphReady is already set.
                            string jsonToSend = _pendingGraphJson;
                            _pendingGraphJson = null;
                            await NetworkGraphWebView.CoreWebView2.ExecuteScriptAsync($"renderGraph({jsonToSend});");
                        }
                    }
                    else if (_viewModel.CurrentNetworkGraph != null && NetworkGraphWebView?.CoreWebView2 != null)
                    {
                        // When nothing is queued, the view model's current graph is drawn instead,
                        // so a graph that already exists still appears once the page is ready.
                        var json = System.Text.Json.JsonSerializer.Serialize(_viewModel.CurrentNetworkGraph, new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = null });
                        await NetworkGraphWebView.CoreWebView2.ExecuteScriptAsync($"renderGraph({json});");
                    }
                }
                else if (type == "node_click")
                {
                    // A node click is currently only logged, with the node's id.
                    if (root.TryGetProperty("id", out var idProp))
                    {
                        string nodeId = idProp.GetString()!;
                        Serilog.Log.Information("Şebeke grafiğinde düğüm seçildi: {NodeId}", nodeId);
                    }
                }
                else if (type == "export_png")
                {
                    // An export message without a dataUri, or with an empty one, does nothing.
                    if (root.TryGetProperty("dataUri", out var dataUriProp))
                    {
                        string dataUri = dataUriProp.GetString()!;
                        if (!string.IsNullOrEmpty(dataUri))
                        {
                            ExportGraphPngToFile(dataUri);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Web mesajı işlenirken hata oluştu");
            }
        }

        /// <summary>
        /// Decodes a data URI received from the graph page and writes the bytes to a PNG file
        /// chosen by the user. Any failure is logged and shown in a message box.
        /// </summary>
        private void ExportGraphPngToFile(string dataUri)
        {
            try
            {
                // Everything after the first comma is treated as the Base64 payload, as in a data
                // URI of the form "data:image/png;base64,<payload>". A string without a comma is
                // ignored without any message.
                int commaIdx = dataUri.IndexOf(',');
                if (commaIdx < 0) return;

                string base64 = dataUri.Substring(commaIdx + 1);
                // Invalid Base64 throws a FormatException here, and the catch block reports it.
                byte[] pngBytes = Convert.FromBase64String(base64);

                // The suggested file name carries a local timestamp in
                // year-month-day_hour-minute-second form, so repeated exports get distinct default
                // names.
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Şebeke Ağı Grafiğini Kaydet",
                    Filter = "PNG Görüntüsü (*.png)|*.png",
                    FileName = $"HTS_Sebeke_Agi_{DateTime.Now:yyyyMMdd_HHmmss}.png"
                };

                // Cancelling the dialog skips the write and the confirmation.
                if (saveFileDialog.ShowDialog() == true)
                {
                    // WriteAllBytes replaces an existing file with the same name. The file dialog
                    // decides whether the user is asked before that happens.
                    File.WriteAllBytes(saveFileDialog.FileName, pngBytes);
                    MessageBox.Show($"Grafik başarıyla kaydedildi:\n{saveFileDialog.FileName}", "Bilirkişi Raporu Grafiği", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Grafik PNG olarak kaydedilirken hata oluştu");
                MessageBox.Show($"Grafik kaydedilemedi: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
