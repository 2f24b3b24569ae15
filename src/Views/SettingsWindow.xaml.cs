/*
 * Code-behind for a settings window whose data context is a SettingsViewModel. Double-clicking a
 * project file runs the project manager's open command on the selected file. The help button
 * builds a fixed list of guide steps and hands it to an overlay, which raises StepChanged for each
 * step. The handler for that event switches to the tab holding the step's target, scrolls the
 * target into view, and then positions the overlay once layout has settled. Errors from starting
 * the guide or from a step change are logged, not rethrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Serilog;
using GartaTro.UI.ViewModels;

namespace GartaTro.UI.Views
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow(SettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            // GuideOverlay is a named element created by InitializeComponent, so this subscription
            // must come after that call or the field would still be null.
            GuideOverlay.StepChanged += GuideOverlay_StepChanged;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ProjectFiles_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The pattern match skips the command if the DataContext has been replaced by
            // something else or if no file is selected; otherwise the selected file is passed as
            // the command parameter.
            if (DataContext is SettingsViewModel vm && vm.ProjectManager.SelectedFile != null)
            {
                vm.ProjectManager.OpenFileCommand.Execute(vm.ProjectManager.SelectedFile);
            }
        }

        private void HowToUse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failure in building the steps or starting the overlay is logged, so pressing
                // the help button cannot bring the window down.
                var steps = GetAllSteps();
                GuideOverlay.StartGuide(steps);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SettingsWindow HowToUse_Click sırasında hata oluştu");
            }
        }

        /// <summary>
        /// Each TargetElementName here must match a name handled by both switches in
        /// GuideOverlay_StepChanged. An unknown name falls back to tab 0 and gets no target
        /// element. Steps 1 to 4 belong to the first tab, steps 5 and 6 to the second, and step 7
        /// to the third, matching the indices 0, 1 and 2 used there.
        /// </summary>
        private System.Collections.Generic.List<UI.Models.GuideStep> GetAllSteps()
        {
            return new System.Collections.Generic.List<UI.Models.GuideStep>
            {
                new UI.Models.GuideStep
                {
                    StepNumber = 1,
                    Title = "1. Soruşturma & Vaka Projeleri (Sekme 1)",
                    Description = "Sistemde kayıtlı adli soruşturma ve vaka projeleri listelenir. Üzerine tıklayarak incelemek istediğiniz projeyi seçebilir, o projeye ait ilişkili HTS ve baz dökümlerini sağ panelde görüntüleyebilirsiniz.",
                    ForensicTip = "CMK 135 ve Adli Bilişim Standartları gereğince her adli vakanın veya soruşturma dosyasının bağımsız bir proje olarak açılması, çapraz delil kirlenmesini (cross-contamination) önler ve delil zinciri (chain of custody) bütünlüğünü sağlar.",
                    TargetElementName = "ProjectListCard"
                },
                new UI.Models.GuideStep
                {
                    StepNumber = 2,
                    Title = "2. Projeye Bağlı HTS ve Delil Dosyaları",
                    Description = "Seçili projeye aktarılmış olan tüm BTK HTS Excel/CSV kayıtları burada listelenir. Tablodaki bir dosyaya çift tıklayarak ya da '📂 Dosyayı Aç' butonuna basarak orijinal veri dosyasını harici tabloda doğrudan inceleyebilirsiniz.",
                    ForensicTip = "Bilirkişi incelemelerinde ham veri dosyasının (raw data) bütünlüğü asıldır. Dosya türü, hedef numara ve içe aktarma tarihi bilgileri, mahkeme huzurunda delilin kaynağını doğrulamak için tutulur.",
                    TargetElementName = "ProjectFilesCard"
                },
                new UI.Models.GuideStep
                {
                    StepNumber = 3,
                    Title = "3. Yeni Delil Ekleme ve Proje Yönetimi",
                    Description = "'➕ Yeni İçe Aktar' butonuyla mevcut soruşturmaya ek şüpheli veya baz dökümleri bağlayabilirsiniz. '🗑️ Projeyi Sil' butonu ise seçili projeyi ve tüm ilişkili kayıtlarını veritabanından güvenli biçimde kaldırır.",
                    ForensicTip = "Bir soruşturma dosyasında birden fazla şüpheli veya müşteki HTS dökümü varsa, hepsinin aynı proje altına aktarılması ortak baz (Co-Location) ve irtibat analizlerinin tek havuzda kusursuz eşleşmesini sağlar.",
                    TargetElementName = "ProjectActionsGrid"
                },
                new UI.Models.GuideStep
                {
                    StepNumber = 4,
                    Title = "4. Dosya Yönetimi ve Delil Temizliği",
                    Description = "Seçili dosyayı orijinal formatında açabilir veya hatalı aktarılmış bir dökümü '🗑️ Seçili Dosyayı Sil' ile projeden çıkartabilirsiniz.",
                    ForensicTip = "Mükerrer veya yanlış aktarılan operatör dökümlerinin silinmesi, arama ve sinyal analizlerinde mükerrer kayıt (duplicate record) sapmalarını engeller.",
                    TargetElementName = "FileActionsPanel"
                },
                new UI.Models.GuideStep
                {
                    StepNumber = 5,
                    Title = "5. Sistem & Abone Ayarları: Filtre ve Görünüm (Sekme 2)",
                    Description = "Bu sekmede, rehber kaydı bulunmayan abonelerin listede gösterilip gösterilmeyeceğini ve BIP, ENPARA veya operatör servisleri gibi gereksiz/boş kayıtların gizlenmesini yönetebilirsiniz.",
                    ForensicTip = "Yüzbinlerce satırlık HTS dökümlerinde sistem servis numaraları ve boş kayıtların filtrelenmesi, bilirkişinin doğrudan suça konu şüpheli irtibatlarına odaklanmasını sağlar ve rapor hacmini optimize eder.",
                    TargetElementName = "SubscriberSettingsCard"
                },
                new UI.Models.GuideStep
                {
                    StepNumber = 6,
                    Title = "6. Ayarların Kalıcı Olarak Saklanması",
                    Description = "Filtre ve görünüm tercihlerinizi '💾 Ayarları Kaydet' butonu ile kalıcı olarak kaydedebilirsiniz. Standart adli yapılandırmaya dönmek için '🔄 Varsayılana Döndür' butonunu kullanabilirsiniz.",
                    ForensicTip = "Kaydedilen yapılandırmalar sistem genelinde tüm adli arama ve rehber sorgu pencerelerinde standart filtre kuralı olarak uygulanır.",
                    TargetElementName = "SaveSettingsPanel"
                },
                new UI.Models.GuideStep
                {
                    StepNumber = 7,
                    Title = "7. Veritabanı Sıfırlama & Adli Hijyen (Sekme 3)",
                    Description = "Bu işlem veritabanındaki tüm kayıtlı projeleri, abone bilgilerini, GSM görüşmelerini, SMS ve internet trafik verilerini geri alınamaz şekilde kalıcı olarak siler ve veritabanı dosyasını optimize eder (VACUUM).",
                    ForensicTip = "Adli emanet ve KVKK/CMK gizlilik kuralları gereği, bir bilirkişi raporu tamamlanıp adli makamlara teslim edildikten sonra yeni bir soruşturmaya geçilmeden önce çalışma istasyonunda adli hijyen (tam sıfırlama) uygulanması zorunludur.",
                    TargetElementName = "DatabaseResetCard"
                }
            };
        }

        private void GuideOverlay_StepChanged(object? sender, UI.Models.GuideStep step)
        {
            try
            {
                // 1. Sekmeyi otomatik olarak geçir (Tab Switching)
                int targetTabIndex = step.TargetElementName switch
                {
                    "ProjectListCard" or "ProjectFilesCard" or "ProjectActionsGrid" or "FileActionsPanel" => 0,
                    "SubscriberSettingsCard" or "SaveSettingsPanel" => 1,
                    "DatabaseResetCard" => 2,
                    _ => 0
                };

                // For example, moving from step 4 (FileActionsPanel, tab 0) to step 5
                // (SubscriberSettingsCard) gives index 1, so the tab changes. Moving from step 5
                // to step 6 keeps index 1, so no switch or layout pass happens.
                if (ManagementTabs.SelectedIndex != targetTabIndex)
                {
                    ManagementTabs.SelectedIndex = targetTabIndex;
                    // A forced layout pass measures and arranges the newly selected tab's content,
                    // so the element looked up next has a place in the visual tree before
                    // BringIntoView is called on it.
                    UpdateLayout();
                }

                // 2. Hedef elementi bul ve kaydır (BringIntoView)
                FrameworkElement? targetElement = step.TargetElementName switch
                {
                    "ProjectListCard" => ProjectListCard,
                    "ProjectFilesCard" => ProjectFilesCard,
                    "ProjectActionsGrid" => ProjectActionsGrid,
                    "FileActionsPanel" => FileActionsPanel,
                    "SubscriberSettingsCard" => SubscriberSettingsCard,
                    "SaveSettingsPanel" => SaveSettingsPanel,
                    "DatabaseResetCard" => DatabaseResetCard,
                    _ => null
                };

                // The null-conditional call means a name missing from the switch scrolls nothing,
                // instead of throwing.
                targetElement?.BringIntoView();

                // Yerleşim tamamlandıktan sonra konumlandır
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The call is queued at Loaded priority, so it runs after the scroll and any
                    // pending layout, when the target's final position is known. targetElement is
                    // null for a name missing from the switch.
                    GuideOverlay.PositionToElement(targetElement);
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                // Any exception during a step change is only logged, so the guide's event raise
                // does not propagate it.
                Log.Error(ex, "SettingsWindow GuideOverlay_StepChanged hatası");
            }
        }
    }
}
