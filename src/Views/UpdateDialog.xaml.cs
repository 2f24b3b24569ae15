/*
 * Shows an update dialog whose logic lives in a view model built from the version info and an
 * optional update manager. The view model closes the window through its RequestClose event, and
 * gets a cleanup call whenever the window closes.
 */
using System.ComponentModel;
using System.Windows;
using GartaTro.UI.Models;
using GartaTro.UI.Services.Update;
using GartaTro.UI.ViewModels;

namespace GartaTro.UI.Views
{
    /// <summary>
    /// Yeni uygulama sürümü güncelleme penceresi.
    /// </summary>
    public partial class UpdateDialog : Window
    {
        public UpdateDialog(VersionInfo versionInfo, IUpdateManager? updateManager = null)
        {
            InitializeComponent();
            
            var vm = new UpdateDialogViewModel(versionInfo, updateManager);
            // Lets the view model close the window without holding a reference to it.
            vm.RequestClose += (s, e) => Close();
            DataContext = vm;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (DataContext is UpdateDialogViewModel vm)
            {
                // Runs on every close path, including the title-bar button, before the base
                // closing logic.
                vm.CleanupOnWindowClose();
            }
            base.OnClosing(e);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
