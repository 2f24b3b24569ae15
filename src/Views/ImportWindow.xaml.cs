/*
 * Code-behind for the import window: it hands dropped files to the import view model and drives a
 * five-step guided tour over the page's cards. Clicking the help button builds the step list and
 * starts the overlay. Each step change maps the step's target name to a card and positions the
 * overlay on it, and closing the tour restores the summary card's visibility. The summary card may
 * be forced visible during the tour, and a shared flag records this so the close handler can
 * collapse it again when no import result exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Serilog;
using GartaTro.UI.ViewModels;
using GartaTro.UI.Controls;
using GartaTro.UI.Models;
using System.Collections.Generic;

namespace GartaTro.UI.Views
{
    public partial class ImportWindow : Window
    {
        /// <summary>
        /// Set when the tour forced SummaryCard visible; the close handler reads it to decide
        /// whether to collapse the card again.
        /// </summary>
        private bool _temporarilyShowedSummary = false;

        public ImportWindow(ImportViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Kılavuz olaylarını bağla
            GuideOverlay.StepChanged += GuideOverlay_StepChanged;
            GuideOverlay.GuideClosed += GuideOverlay_GuideClosed;
        }

        private void HowToUse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each TargetElementName must equal a case in GuideOverlay_StepChanged; a name
                // with no matching case leaves the overlay target null.
                var steps = new List<GuideStep>
                {
                    new GuideStep
                    {
                        StepNumber = 1,
                        Title = "1. Proje / Vaka Tanımlama",
                        Description = "Açılır kutudan mevcut bir soruşturmayı seçebilir veya doğrudan yeni bir dosya adı yazabilirsiniz. Hedef alan uygulamalı olarak kullanımınıza açıktır.",
                        ForensicTip = "CMK 135 uyarınca farklı şüphelilere ait HTS kayıtlarının birbirine karışmaması adli bir zorunluluktur. Her dosya için ayrı proje belirleyerek delil izolasyonu sağlayın.",
                        TargetElementName = "ProjectCard"
                    },
                    new GuideStep
                    {
                        StepNumber = 2,
                        Title = "2. Dosyaları Seçin veya Sürükleyip Bırakın",
                        Description = "BTK / GSM Operatörlerinden alınan .xlsx veya .xls dosyalarını doğrudan gri alana sürükleyebilir veya 'Klasör Seç' / 'Dosya Seç' butonlarını hemen deneyebilirsiniz.",
                        ForensicTip = "Arşivdeki geçici (~ ile başlayan) dosyalar otomatik filtrelenir. Onlarca dosyayı tek tıkla aktarmak için 'Klasör Seç' özelliğini tercih edebilirsiniz.",
                        TargetElementName = "DropZoneCard"
                    },
                    new GuideStep
                    {
                        StepNumber = 3,
                        Title = "3. Kuyruk Kontrolü ve Ön İnceleme",
                        Description = "Eklediğiniz dosyalar sağdaki 'Kuyruktaki Dosyalar' tablosunda listelenir. Tabloyu kaydırabilir, dosya boyutlarını ve durumlarını canlı inceleyebilirsiniz.",
                        ForensicTip = "Kuyrukta listelenen dosya isimlerinin soruşturma müzekkeresi ile tam uyumlu olduğunu teyit etmeniz delil zinciri kaydı açısından önerilir.",
                        TargetElementName = "QueueCard"
                    },
                    new GuideStep
                    {
                        StepNumber = 4,
                        Title = "4. İçe Aktarımı Başlatma ve Canlı Takip",
                        Description = "Mavi renkli '🚀 İçe Aktarmayı Başlat' butonuna basarak aktarımı hemen başlatabilirsiniz. Sistem dosyaları parse ederken ilerleme çubuğu canlı dolar.",
                        ForensicTip = "İşlem sürerken üstteki ilerleme çubuğundan anlık yüzdeyi ve o an okunan sayfayı canlı takip edebilirsiniz. Acil durumlarda durdurma butonu devreye girer.",
                        TargetElementName = "ActionCard"
                    },
                    new GuideStep
                    {
                        StepNumber = 5,
                        Title = "5. Aktarım Sonuçlarını Doğrulama",
                        Description = "İşlem bittiğinde burada aktarılan toplam sesli görüşme (GSM), hedef abone ve SMS sayıları gösterilir. Sonuç kartlarını inceleyebilirsiniz.",
                        ForensicTip = "Operatörün üst yazısında yer alan satır sayıları ile buradaki 'Toplam Kayıt' sayısını eşleştirin. Sayıların tutması, bilirkişi raporunuzun mahkemede tartışmasız kabulünü sağlar.",
                        TargetElementName = "SummaryCard"
                    }
                };

                GuideOverlay.StartGuide(steps);
            }
            catch (Exception ex)
            {
                // Failures while building or starting the tour are logged and swallowed, so a help
                // click does not let an exception escape the event handler.
                Serilog.Log.Error(ex, "ImportWindow HowToUse_Click sırasında hata oluştu");
            }
        }

        private void GuideOverlay_StepChanged(object sender, GuideStep step)
        {
            try
            {
                FrameworkElement targetElement = null;
                switch (step.TargetElementName)
                {
                    case "ProjectCard":
                        targetElement = ProjectCard;
                        break;
                    case "DropZoneCard":
                        targetElement = DropZoneCard;
                        break;
                    case "QueueCard":
                        targetElement = QueueCard;
                        break;
                    case "ActionCard":
                        targetElement = ActionCard;
                        break;
                    // The summary card can be collapsed before any import has run; it is made
                    // visible so the overlay has a visible element to point at, and the flag lets
                    // the close handler undo this.
                    case "SummaryCard":
                        // Eğer boşsa geçici olarak görünür yap
                        if (SummaryCard.Visibility != Visibility.Visible)
                        {
                            _temporarilyShowedSummary = true;
                            SummaryCard.Visibility = Visibility.Visible;
                        }
                        targetElement = SummaryCard;
                        break;
                }

                // For example, step 3 carries "QueueCard", so the overlay is positioned on the
                // QueueCard element.
                GuideOverlay.PositionToElement(targetElement);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "ImportWindow GuideOverlay_StepChanged hatası");
            }
        }

        private void GuideOverlay_GuideClosed(object sender, EventArgs e)
        {
            try
            {
                // Eğer özeti geçici olarak göstermiştiysek ve orada sonuç yoksa tekrar gizle
                if (_temporarilyShowedSummary)
                {
                    if (DataContext is ImportViewModel vm && !vm.HasResult)
                    {
                        SummaryCard.Visibility = Visibility.Collapsed;
                        _temporarilyShowedSummary = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "ImportWindow GuideOverlay_GuideClosed hatası");
            }
        }

        private void DropZone_DragOver(object sender, DragEventArgs e)
        {
            // Copy is offered only for file drops; marking the event handled keeps later handlers
            // from replacing this effect, so non-file data shows the no-drop cursor.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void DropZone_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // FileDrop data is an array of file paths. It is passed to the view model only
                // when the DataContext is an ImportViewModel; otherwise the drop is ignored.
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (DataContext is ImportViewModel vm && files != null)
                {
                    vm.HandleDrop(files);
                }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
