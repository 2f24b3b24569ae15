/*
 * Hosts the co-location analysis view, using the view model as DataContext and running its
 * InitializeAsync once the window has loaded. A help button builds a four-step guide and hands it
 * to the GuideOverlay control. Whenever the overlay reports a step change, the step's
 * TargetElementName is mapped to one of three named panels, and the overlay is positioned on that
 * panel. Both handlers log exceptions through Serilog instead of rethrowing them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using GartaTro.UI.ViewModels;
using GartaTro.UI.Models;
using GartaTro.UI.Controls;
using Serilog;

namespace GartaTro.UI.Views
{
 public partial class CoLocationWindow : Window
 {
 public CoLocationWindow(CoLocationViewModel viewModel)
 {
 InitializeComponent();
 DataContext = viewModel;
 // Initialization starts only after Loaded fires, so the constructor returns without waiting for
 // it.
 Loaded += async (s, e) => await viewModel.InitializeAsync();
 // Subscribing in the constructor wires up positioning before any guide can be started from the
 // help button.
 GuideOverlay.StepChanged += GuideOverlay_StepChanged;
 }

 private void HowToUse_Click(object sender, RoutedEventArgs e)
 {
 try
 {
 // Each TargetElementName must match a case in the switch in GuideOverlay_StepChanged, or that
 // step gets a null target; steps 2 and 3 both point at ParametersCard.
 var steps = new List<GuideStep>
 {
 new GuideStep
 {
 StepNumber = 1,
 Title = "1. Karşılaştırılacak Şüpheli ve Aboneleri Seçin",
 Description = "Soldaki listeden ortak baz birlikteliği (aynı anda aynı baz istasyonundan sinyal alma) durumu araştırılacak en az 2 şüpheliyi seçin. Arama kutusundan isim/numara filtreleyebilir ya da manuel numara girişi yapabilirsiniz.",
 ForensicTip = "CMK 135 uyarınca olay yeri baz birlikteliği tespiti yapılırken şüphelilerin yanı sıra müşteki veya tanık hatlarının da seçilmesi, olay anı fiziksel yakınlık ve takip iddialarının aydınlatılması açısından kritik delil niteliğindedir.",
 TargetElementName = "SubscriberPanel"
 },
 new GuideStep
 {
 StepNumber = 2,
 Title = "2. Olay Tarihi ve Zaman Toleransını Belirleyin",
 Description = "Olay anını, öncesini ve sonrasını kapsayan Başlangıç ve Bitiş tarihlerini belirleyin. Ardından 'Zaman Toleransı' kutusundan sinyal kesişim penceresini (15 dk, 30 dk, 1 saat vb.) seçin.",
 ForensicTip = "Ağır Ceza Mahkemeleri nezdinde olay anında 'birlikte bulunma' illiyeti için 15-30 dakikalık tolerans güçlü karine teşkil ederken, 1 saat ve üzeri toleranslar genel intikal/güzergâh birlikteliği olarak kabul edilir.",
 TargetElementName = "ParametersCard"
 },
 new GuideStep
 {
 StepNumber = 3,
 Title = "3. Analizi Başlatın",
 Description = "Mavi renkli '▶ Analizi Başlat' butonuna tıklayın. Sistem seçilen şüphelilerin tüm CDR arama, SMS ve GPRS/CGNAT kayıtlarını milisaniye hassasiyetinde tarayarak ortak baz sinyallerini eşleştirir.",
 ForensicTip = "Sadece sesli aramalar değil, veri (GPRS/İnternet) bağlantıları da baz bilgisi ürettiği için telefonla konuşulmasa dahi cihazın o bazda bulunduğu tespit edilebilir.",
 TargetElementName = "ParametersCard"
 },
 new GuideStep
 {
 StepNumber = 4,
 Title = "4. Kesişimleri İnceleyin ve Excel'e Aktarın",
 Description = "Ortak sinyaller zaman sırasına göre listelenir. Hangi kişilerin aynı zaman penceresinde hangi bazda (baz_numara) bulunduğu açıkça gösterilir. '📥 Excel'e Aktar' butonuyla sonuçları adli raporunuza aktarabilirsiniz.",
 ForensicTip = "Aynı baz istasyonu altında farklı sektör/hücre (Cell ID) bilgileri bulunabilir. Bilirkişi raporu tanzim ederken anten yönü ve azimut açısını dikkate alarak şüphelilerin aynı yönde olup olmadığını teyit edin.",
 TargetElementName = "ResultsCard"
 }
 };
 GuideOverlay.StartGuide(steps);
 }
 catch (Exception ex)
 {
 Log.Error(ex, "CoLocationWindow HowToUse_Click sırasında hata oluştu");
 }
 }

 private void GuideOverlay_StepChanged(object sender, GuideStep step)
 {
 try
 {
 // Maps the step's name to the matching named element of this window; any name other than the
 // three listed yields null.
 FrameworkElement target = step.TargetElementName switch
 {
 "SubscriberPanel" => SubscriberPanel,
 "ParametersCard" => ParametersCard,
 "ResultsCard" => ResultsCard,
 _ => null
 };

 // Called on every step change, so the highlight follows the current step, for example moving from
 // SubscriberPanel to ParametersCard between steps 1 and 2.
 GuideOverlay.PositionToElement(target);
 }
 catch (Exception ex)
 {
 Log.Error(ex, "CoLocationWindow GuideOverlay_StepChanged hatası");
 }
 }
 }
}
