/*
 * Binds the project-management view model and loads its projects asynchronously once the window
 * has loaded.
 */
using System.Windows;
using GartaTro.UI.ViewModels;

namespace GartaTro.UI.Views
{
    public partial class ProjectManagementWindow : Window
    {
        private readonly ProjectManagementViewModel _viewModel;

        public ProjectManagementWindow(ProjectManagementViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;

            // Proje verilerini yükle
            Loaded += ProjectManagementWindow_Loaded;
        }

        /// <summary>
        /// async void is the event-handler form here; the window is already displayed while the
        /// project list is still loading.
        /// </summary>
        private async void ProjectManagementWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await _viewModel.LoadProjectsAsync();
        }
    }
}
