/*
 * Shows the export screen over an ExportViewModel, which it sets as DataContext and initializes
 * once the window has loaded. A help button starts a five-step tour on GuideOverlay. Each step
 * names an element of the window, and when the overlay reports a step change,
 * GuideOverlay_StepChanged moves the view model's wizard step to match, scrolls that element into
 * view and, after layout, places the overlay's spotlight on it. The step list and the
 * name-to-element switch must agree, or a step ends up with no target.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Serilog;
using GartaTro.UI.Models;
using GartaTro.UI.Controls;
using GartaTro.UI.ViewModels;

namespace GartaTro.UI.Views
{
    public partial class ExportWindow : Window
    {
        /// <summary>
        /// Supplied by the caller and shared with the bindings through DataContext.
        /// </summary>
        private readonly ExportViewModel _viewModel;

        public ExportWindow(ExportViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;

            // Initialization waits for Loaded, so it runs after the visual tree exists. The
            // StepChanged subscription is in place before any tour can start.
            Loaded += OnWindowLoaded;
            GuideOverlay.StepChanged += GuideOverlay_StepChanged;
        }

        /// <summary>
        /// An async void handler with no catch, so an exception from InitializeAsync is not handled
        /// here.
        /// </summary>
        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            await _viewModel.InitializeAsync();
        }

        private void HowToUse_Click(object sender, RoutedEventArgs e)
        {
            // Builds a fresh step list on each click, so the tour always starts from step 1.
            GuideOverlay.StartGuide(GetExportGuideSteps());
        }

        /// <summary>
        /// Each TargetElementName here must appear in the switch in GuideOverlay_StepChanged. A
        /// misspelled name gives a null target, and the element is not scrolled into view.
        /// </summary>
        private static List<GuideStep> GetExportGuideSteps()
        {
            return new List<GuideStep>
            {
                new GuideStep
                {
                    // StepNumber doubles as the view model's wizard step. Values from 1 to 5 are
                    // copied across when the step is shown.
                    StepNumber = 1,
                    Title = "1. Hedef Aboneler & Fiili Kullanıcı Tanımlama",
                    Description = "Rapora dahil edilecek şüpheli/abone hatlarını seçin. Hat sahibi ile fiili kullanıcı farklıysa 'Dosyadaki Kullanıcı' alanına şüphelinin adını yazın. '✓ Tümünü Seç' butonuyla tüm sanıkları tek seferde rapora dahil edebilirsiniz.",
                    ForensicTip = "Yargıtay Ceza Genel Kurulu kararlarına göre GSM hattının resmi mülkiyeti ile fiili kullanımı farklılık gösterebilir. Açık hat, akraba veya şirket hatlarında şüphelinin fiili kullanıcı olarak rapora dercedilmesi adli kanaatin sıhhati için zorunludur.",
                    TargetElementName = "SubscribersCard",
                },
                new GuideStep
                {
                    StepNumber = 2,
                    Title = "2. Olay Tarihi & Baz Birliktelik Kriterleri (CMK 135)",
                    Description = "Mahkeme müzekkeresindeki suç/olay tarihi aralığını girin. Yan taraftan baz birliktelik analizi için zaman ve mesafe toleranslarını belirleyin. '⚡ Olay Tarihiyle Eşitle' butonuyla iki aralığı anında senkronize edebilirsiniz.",
                    ForensicTip = "CMK 135 uyarınca mahkeme tensip zaptı veya savcılık talimatında yer alan suç/olay tarihi dışındaki özel hayat alanına giren görüşmelerin raporda yer alması hukuki itirazlara yol açabilir. Zaman kısıtlaması uygulamak adli fezlekenin meşruiyetini güçlendirir.",
                    TargetElementName = "EventDateFilterPanel",
                },
                new GuideStep
                {
                    StepNumber = 3,
                    Title = "3. Mahkeme, Dosya Esas No ve Bilirkişi Bilgileri (CMK 67)",
                    Description = "Mahkeme/Savcılık Makamı, Şehir, Dosya/Esas No, Müşteki, Sanıklar ve Bilirkişi sicil bilgilerini girin. '⚡ Duruşma Zaptından Doldur' butonu ile tensip tutanağı veya zaptı yükleyerek bu alanları saniyeler içinde otomatik doldurabilirsiniz.",
                    ForensicTip = "CMK 67 ve HMK hükümleri gereğince; bilirkişi raporunun geçerlilik kazanabilmesi için dosya esas numarası, görevlendiren merci, inceleme konusu, yemin beyanı ve bilirkişi sicil bilgilerinin raporda eksiksiz yer alması usuli zorunluluktur.",
                    TargetElementName = "CourtVariablesCard",
                },
                new GuideStep
                {
                    StepNumber = 4,
                    Title = "4. Modüler Rapor Bölümleri, Sıralama & Tablo Tarzları",
                    Description = "Raporda yer almasını istediğiniz adli bölümleri onay kutularıyla belirleyin. '▲' ve '▼' butonlarıyla adli bölümlerin sayfa sırasını düzenleyin. '🎨 Tarz' açılır menüsünden klasik, renkli veya kompakt tablo tasarımını seçip önizleyin.",
                    ForensicTip = "Karmaşık ve çok sanıklı dosyalarda mahkeme heyetinin hızla karar verebilmesi için 'Yönetici Özeti' ve 'Bilirkişi Sonuç ve Kanaat Bölümü'nün net şekilde yapılandırılması kabul görmüş Ağır Ceza bilirkişi standardıdır.",
                    TargetElementName = "ReportSectionsCard",
                },
                new GuideStep
                {
                    StepNumber = 5,
                    Title = "5. Tam Metin Önizleme, Word (.docx) & PDF Üretimi",
                    Description = "Rapor özet kartlarını inceleyin. '👁\uFE0F RAPORU CANLI ÖNİZLE' ile tüm metni satır satır denetleyin. '📝 Word Raporu Oluştur' ile UYAP uyumlu düzenlenebilir resmi rapor veya '📄 PDF Raporu Oluştur' ile e-imzaya hazır belge üretin.",
                    ForensicTip = "Word (.docx) formatı UYAP Editör aktarımı ve son redaksiyon için idealdir; PDF formatı ise zaman damgalı e-imza tatbik edilerek delil bütünlüğü bozulamaz adli arşiv nüshası olarak sunulmalıdır.",
                    TargetElementName = "ExportActionsCard",
                },
            };
        }

        private void GuideOverlay_StepChanged(object sender, GuideStep step)
        {
            try
            {
                // A step outside 1 to 5 leaves CurrentWizardStep unchanged but still scrolls and
                // positions the overlay.
                if (step.StepNumber >= 1 && step.StepNumber <= 5)
                {
                    _viewModel.CurrentWizardStep = step.StepNumber;
                }

                // Maps each step's string to the named element from the XAML. Any unknown name
                // yields null.
                FrameworkElement? target = step.TargetElementName switch
                {
                    "SubscribersCard" => SubscribersCard,
                    "EventDateFilterPanel" => EventDateFilterPanel,
                    "TemplateToolbarCard" => TemplateToolbarCard,
                    "CourtVariablesCard" => CourtVariablesCard,
                    "ReportSectionsCard" => ReportSectionsCard,
                    "ExportActionsCard" => ExportActionsCard,
                    _ => null
                };

                // BringIntoView asks the enclosing scroll container to scroll the element into
                // sight. With a null target, nothing scrolls.
                target?.BringIntoView();

                // Layout bitmiş olan sonraki pompada Spotlight'ı konumla
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => GuideOverlay.PositionToElement(target)));
            }
            catch (Exception ex)
            {
                // Errors are logged only, so a failing step does not stop the window or the tour.
                Log.Error(ex, "ExportWindow GuideOverlay_StepChanged hatası");
            }
        }
    }
}
