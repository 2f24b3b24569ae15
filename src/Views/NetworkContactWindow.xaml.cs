using System.Windows;
using GartaTro.UI.ViewModels;

namespace GartaTro.UI.Views
{
    /// <summary>
    /// Ağ Temas Haritası - Yakına Çağırma / Çağırılma Analizi Penceresi
    /// 
    /// Adli hukuk raporlamalarında; şüphelinin suç işlendiği andaki mekansal konumuna 
    /// veya SMS dolandırıcılığı yaptığı zaman dilimindeki irtibatlarına odaklanan bir sekme.
    /// 
    /// Özellikler:
    /// - Hedef numaraya x dakika içinde ulaşan numaraların listelenmesi
    /// - Ulaşan numaradan x saniye içinde arama olup olmadığının kontrolü
    /// </summary>
    public partial class NetworkContactWindow : Window
    {
        /// <summary>
        /// The view model is injected and used only as the binding source, with no extra logic in
        /// the view.
        /// </summary>
        public NetworkContactWindow(NetworkContactViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
