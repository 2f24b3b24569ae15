using System.Windows;
using GartaTro.UI.ViewModels;

namespace GartaTro.UI.Views
{
    /// <summary>
    /// Abone Hızlı Araç penceresi
    /// </summary>
    public partial class SubscriberQuickToolWindow : Window
    {
        /// <summary>
        /// The view model is supplied by the caller, and this window does not dispose it.
        /// </summary>
        public SubscriberQuickToolWindow(SubscriberQuickToolViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            
            // Pencere açıldığında dosyadaki numaraları otomatik yükle
            Loaded += async (s, e) => await viewModel.LoadSubscribersAsync();
        }
    }
}
