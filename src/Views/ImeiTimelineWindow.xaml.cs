/*
 * Shows the injected timeline view model by setting it as DataContext, with no other logic.
 */
using System.Windows;
using GartaTro.UI.ViewModels;

namespace GartaTro.UI.Views
{
    public partial class ImeiTimelineWindow : Window
    {
        public ImeiTimelineWindow(ImeiTimelineViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
