/*
 * Code-behind for a window bound to a SharedImeiViewModel, where double-clicking a result row
 * makes that row's result the view model's selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using GartaTro.UI.ViewModels;
using GartaTro.UI.Models.Analysis;

namespace GartaTro.UI.Views
{
    public partial class SharedImeiWindow : Window
    {
        public SharedImeiWindow(SharedImeiViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void DataGridRow_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Both type checks must pass; a row holding another item type, or a replaced
            // DataContext, leaves the selection unchanged.
            if (sender is DataGridRow row && row.Item is SharedImeiResult res)
            {
                if (DataContext is SharedImeiViewModel vm)
                {
                    vm.SelectedImeiResult = res;
                }
            }
        }
    }
}
