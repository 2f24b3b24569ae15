/*
 * Code-behind for the subscriber query window. It hands loading and tab opening to the injected
 * view model, and numbers the rows of the common-contacts grid. It also runs a seven-step
 * on-screen guide. When the guide reports a step change, the step's target name is resolved to a
 * named control, or to an element found inside the tab control's visual tree, and the overlay is
 * positioned over it once layout has settled.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GartaTro.UI.ViewModels;
using GartaTro.UI.Models;

namespace GartaTro.UI.Views
{
public partial class SubscriberQueryWindow : Window
{
    /// <summary>
    /// One view model instance serves both the XAML bindings, through DataContext, and the
    /// code-behind calls, so tabs opened here show up in the bound lists.
    /// </summary>
    private readonly SubscriberQueryViewModel _viewModel;

    public SubscriberQueryWindow(SubscriberQueryViewModel viewModel)
    {
        // Must run first, because it creates the named elements such as GuideOverlay that the rest
        // of the constructor and the handlers use.
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;

        // Kılavuz adım değişimlerini dinle
        GuideOverlay.StepChanged += GuideOverlay_StepChanged;
    }
    /// <summary>
    /// Initialization waits until the window is loaded rather than running in the constructor. As
    /// an async void handler, any exception from InitializeAsync surfaces on the dispatcher instead
    /// of being returned to a caller.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.InitializeAsync();
    }

    /// <summary>
    /// The header is recomputed each time a row is loaded, so it follows the row's current
    /// position. For example, the row at index 0 shows "1".
    /// </summary>
    private void CommonContactsDataGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
    {
        // Satır sırası (1'den başlayarak)
        e.Row.Header = (e.Row.GetIndex() + 1).ToString();
    }

    private async void SubscriberItem_MouseDoubleClick(object? sender, MouseButtonEventArgs e)
    {
        // Only list items bound to a SubscriberListItem open a tab. Any other sender or data
        // context is ignored.
        if (sender is ListBoxItem listBoxItem && listBoxItem.DataContext is SubscriberListItem item)
        {
            await _viewModel.OpenSubscriberTabAsync(item.PhoneNumber);
        }
    }

    private async void SubscriberItemInfo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Tıklanan item'ı bul
        if (sender is FrameworkElement element && element.DataContext is SubscriberListItem item)
        {
            // Shares the same path as the double-click handler: a single left-button release on
            // the info element is enough to open the subscriber's tab.
            await _viewModel.OpenSubscriberTabAsync(item.PhoneNumber);
        }
    }

    private async void HowToUse_Click(object? sender, RoutedEventArgs e)
    {
        // Exceptions are caught and logged here because this async void handler has no caller to
        // receive them.
        try
        {
            // Hiç sekme açık değilse ilk aboneye ait sekmeyi otomatik aç
            if (_viewModel.OpenTabs.Count == 0 && _viewModel.FilteredSubscribers.Count > 0)
            {
                // When no tab is open, the first filtered subscriber's tab is opened, so the later
                // steps that point inside a tab have an element to find.
                var firstSubscriber = _viewModel.FilteredSubscribers[0];
                await _viewModel.OpenSubscriberTabAsync(firstSubscriber.PhoneNumber);
                // Forces a layout pass so the new tab's content is in the visual tree before the
                // guide starts looking for named elements in it.
                UpdateLayout();
            }

            // İnteraktif, Fiziksel Konum Tabanlı 7 Adımlı Rehberi Başlat
            var steps = GetSubscriberQuerySteps();
            // Starting the guide raises StepChanged, which is handled by GuideOverlay_StepChanged.
            GuideOverlay.StartGuide(steps);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "SubscriberQueryWindow HowToUse_Click hatası");
        }
    }

    /// <summary>
    /// Each TargetElementName must match a case in GuideOverlay_StepChanged. A name without a
    /// matching case resolves to a null target.
    /// </summary>
    private List<GuideStep> GetSubscriberQuerySteps()
    {
        return new List<GuideStep>
        {
            new GuideStep
            {
                StepNumber = 1,
                Title = "1. Olay Tarihi & Zaman Penceresi (CMK 135)",
                Description = "Soruşturma veya kovuşturma evresindeki yetkili mahkeme/savcılık kararında belirtilen suç tarihi ve saat aralığını girin. Filtreyi aktif ettiğinizde, sorgulanacak tüm abonelerin HTS, rehber ve baz kayıtları yalnız bu zaman dilimine göre filtrelenir.",
                ForensicTip = "CMK 135/1 uyarınca iletişimin tespiti kararları kesin süreye tabidir. Müzekkere kapsamı dışındaki tarihlere ait görüşme ve baz kayıtlarının adli fezlekede yer alması delil hukuku açısından hukuka aykırılık teşkil eder.",
                TargetElementName = "TopDateFilterControl"
            },
            new GuideStep
            {
                StepNumber = 2,
                Title = "2. Numara (MSISDN) ve İsim ile Şüpheli Arama",
                Description = "Yüzlerce şüphelinin yer aldığı soruşturma dosyasında doğrudan aradığınız şahsın telefon numarasını veya ad-soyadını yazarak Enter'a basın ya da 'Ara' butonuna tıklayın. İlgili şahsın detaylı inceleme sekmesi anında açılır.",
                ForensicTip = "Numara aramasında uluslararası format (905...) veya yerel format (05...) desteklenir. İsim aramasında ise MERNİS Türkçe karakter toleransı kullanılarak 'İ/I' ve 'Ş/S' gibi operatör imla uyumsuzlukları otomatik giderilir.",
                TargetElementName = "TopSearchPanel"
            },
            new GuideStep
            {
                StepNumber = 3,
                Title = "3. Abone Listesi Filtreleri & Gürültü Temizleme",
                Description = "'Rehberi olmayan aboneleri göster' ile pasif hatları inceleyebilir; '🚫 Eksik rehber kayıtlarını gizle' seçeneği ile operatör duyuruları, banka bildirimleri (BIP, ENPARA vb.) ve 'Kayıt Bulunamadı' gibi teknik çöpleri gizleyebilirsiniz.",
                ForensicTip = "Adli raporların yüzlerce sayfa gereksiz veriyle şişmesini önlemek ve mahkeme heyetinin yalnızca şüpheliler arası gerçek temasları görmesini sağlamak için eksik ve operatör gürültüsü kayıtlarının ayıklanması Ağır Ceza standardıdır.",
                TargetElementName = "SubscriberFilterOptionsPanel"
            },
            new GuideStep
            {
                StepNumber = 4,
                Title = "4. Çoklu Şüpheli Seçimi ve Çapraz Analiz Araçları",
                Description = "Listeden en az iki şüpheli seçtiğinizde '🔗 Ortak Rehber Analizi' (ortak irtibatlar) ve '📡 Ortak Baz Analizi' (ortak sinyal alınan bazlar) aktifleşir. '📥 Toplu Tabloları Excel'e Aktar' ile tüm listenin detaylarını klasöre dökebilirsiniz.",
                ForensicTip = "Hücre veya çete soruşturmalarında ortak rehber ve ortak baz analizi; şüphelilerin aralarındaki hiyerarşik bağı, ortak talimat aldıkları 'aracı/köprü' şahısları ve gizli buluşma lokasyonlarını tespit etmenin en hızlı adli yöntemidir.",
                TargetElementName = "BatchActionsPanel"
            },
            new GuideStep
            {
                StepNumber = 5,
                Title = "5. Dosyadaki Şüpheli Listesi & İnceleme Sekmesi",
                Description = "Dosyada kayıtlı tüm şüpheliler; telefon numarası, ad-soyad, TC kimlik ve operatör bazında listelenir. Herhangi bir aboneye ÇİFT TIKLAYARAK sağ tarafta o aboneye özel HTS çalışma sekmesini açabilirsiniz. Birden fazla şüpheliyi ayrı sekmelerde yan yana inceleyebilirsiniz.",
                ForensicTip = "Rehber simgesi renkli yanan aboneler aktif telefon görüşmesi bulunan şahıslardır. Renksiz olanlar ise yalnızca gelen çağrı alan veya pasif sinyal veren abonelerdir.",
                TargetElementName = "SubscribersListBox"
            },
            new GuideStep
            {
                StepNumber = 6,
                Title = "6. Kimlik, MERNİS & Mülkiyet Bilgileri Teyidi",
                Description = "Abonenin TC Kimlik Numarası, Ad-Soyad, Doğum Tarihi, İkametgah İli, İlçesi, Açık Adresi ve GSM Operatörü görüntülenir. '📥 Tüm Tabloları Excel'e Aktar' butonuyla abonenin tüm verilerini tek seferde dışa aktarabilirsiniz.",
                ForensicTip = "Hat sahibi ile fiili kullanıcının tespiti adli tahlilin temelidir. Açık hat, patates hat veya yabancı uyruklu şahıslar adına açılmış sahte hat şüpheleri bu kimlik ve ikametgah verileri karşılaştırılarak fezlekeye dercedilir.",
                TargetElementName = "SubscriberInfoCard"
            },
            new GuideStep
            {
                StepNumber = 7,
                Title = "7. Rehber İrtibatları, Baz Noktaları ve IMEI Cihazları",
                Description = "Bu panelde 3 kritik sütun yer alır: 1) 📞 Rehber: Abonenin en sık görüştüğü kişiler ve temas sıklığı. 2) 📡 Baz Noktaları: En çok sinyal alınan bazlar ve kullanım yoğunluğu (ikamet/işyeri/olay yeri). 3) 📱 IMEI & 👥 Muhtemel Diğer Numaralar: Kullanılan telefon cihazları ve şahsın tespit edilen diğer hatları.",
                ForensicTip = "Bu üçlü matris; şüphelinin sosyal çevresini (Rehber), coğrafi yaşam alanını ve olay anındaki konumunu (Baz), kullandığı donanımı ve gizli ikincil hatlarını (IMEI) aynı anda ortaya koyan eksiksiz bir adli profil tablosudur.",
                TargetElementName = "ThreeColumnAnalysisPanel"
            }
        };
    }

    private void GuideOverlay_StepChanged(object? sender, GuideStep step)
    {
        try
        {
            // Names of controls declared in this window map directly to their fields. Names for
            // elements inside the tab content are looked up in MainTabControl's visual tree, and
            // the tab control itself is used when the lookup fails, for example with no tab open.
            FrameworkElement? target = step.TargetElementName switch
            {
                "TopDateFilterControl" => TopDateFilterControl,
                "TopSearchPanel" => TopSearchPanel,
                "SubscriberFilterOptionsPanel" => SubscriberFilterOptionsPanel,
                "BatchActionsPanel" => BatchActionsPanel,
                "SubscriberSearchPanel" => SubscriberSearchPanel,
                "MultiSelectBar" => MultiSelectBar,
                "SubscribersListBox" => SubscribersListBox,
                "SubscriberInfoCard" => FindVisualChildByName<FrameworkElement>(MainTabControl, "SubscriberInfoCard") ?? MainTabControl,
                "ThreeColumnAnalysisPanel" => FindVisualChildByName<FrameworkElement>(MainTabControl, "ThreeColumnAnalysisPanel") ?? MainTabControl,
                "ContactsCard" => FindVisualChildByName<FrameworkElement>(MainTabControl, "ContactsCard") ?? MainTabControl,
                "BaseStationsCard" => FindVisualChildByName<FrameworkElement>(MainTabControl, "BaseStationsCard") ?? MainTabControl,
                "DevicesCard" => FindVisualChildByName<FrameworkElement>(MainTabControl, "DevicesCard") ?? MainTabControl,
                _ => null
            };

            // The null-conditional skips scrolling when the name was not recognised. The null
            // target is still passed on to PositionToElement.
            target?.BringIntoView();

            // BringIntoView işleminin tamamlanıp UI yerleşiminin oturması için render sonrasına aldık
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                // Queued at Loaded priority so it runs after the layout pass triggered by
                // BringIntoView and measures the element in its final place.
                GuideOverlay.PositionToElement(target);
            }));
        }
        catch (Exception ex)
        {
            // Failures while resolving or positioning are logged and swallowed, so a bad step does
            // not break the window.
            Serilog.Log.Error(ex, "SubscriberQueryWindow GuideOverlay_StepChanged hatası");
        }
    }

    /// <summary>
    /// Depth-first, pre-order search that returns the first element of type T with the given Name,
    /// or null when the parent is null or nothing matches.
    /// </summary>
    private static T? FindVisualChildByName<T>(DependencyObject? parent, string name) where T : FrameworkElement
    {
        if (parent == null) return null;
        // Only the current visual tree is walked, so elements that are not yet realised, such as
        // content of an unselected tab, are not found.
        int childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childCount; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            // A node is checked before its subtree, so an outer match wins over a deeper one with
            // the same name.
            if (child is T typedChild && typedChild.Name == name)
                return typedChild;

            // Recursion depth equals the depth of the visual tree below the starting element.
            var result = FindVisualChildByName<T>(child, name);
            if (result != null)
                return result;
        }
        return null;
    }
}
}
