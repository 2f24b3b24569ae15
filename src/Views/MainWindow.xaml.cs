/*
 * Main window code-behind that binds the main view model, starts its asynchronous initialization
 * once the window has loaded, and guards closing with a confirmation prompt that is skipped during
 * an update handoff. Menu handlers open the configured website through the shell, show a button's
 * context menu beneath it, and open the settings window on its technical tab. An existing settings
 * window is reused when the view model's helper finds one; otherwise a new one is resolved from
 * the service provider.
 */
using System;
using GartaTro.UI.Services;
using GartaTro.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Windows;
using System.ComponentModel;

namespace GartaTro.UI.Views
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;
        private readonly IServiceProvider _serviceProvider;

        public MainWindow(MainViewModel viewModel, IServiceProvider serviceProvider)
        {
            InitializeComponent();
            _viewModel = viewModel;
            _serviceProvider = serviceProvider;
            DataContext = _viewModel;

            // Async initialization'i burada yap
            Loaded += async (s, e) => await _viewModel.InitializeAsync();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Update handoff aktarımına başlandıysa istemci zaten kendi diyaloğunu gösterip
            // kapanışı onayladı; buna rağmen ikinci bir onay sormak akışı bozar/tutar.
            if (App.IsShuttingDownForUpdate)
            {
                Log.Information("MainWindow güncelleme devri (update handoff) nedeniyle sessizce kapatılıyor");
                base.OnClosing(e);
                return;
            }

            // Pencere kapatılmadan önce onay iste
            var result = MessageBox.Show(
                "Programı kapatmak istediğinize emin misiniz?",
                "Programı Kapat",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Choosing No sets Cancel and keeps the window open; Yes falls through to the base
            // call and the window closes.
            if (result == MessageBoxResult.No)
            {
                e.Cancel = true;
                Log.Debug("Kullanıcı program kapatmayı iptal etti");
                return;
            }

            Log.Information("MainWindow kapatılıyor - Uygulama sonlanıyor");

            base.OnClosing(e);
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A null configured address falls back to the built-in one.
                var websiteUrl = ApiConfiguration.WebsiteUrl ?? "https://hts.expertsuite.example";

                // UseShellExecute hands the address to the shell so the default browser opens it;
                // without it, Process.Start would try to run the address as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = websiteUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Web sitesi açılırken hata oluştu");
                MessageBox.Show(
                    $"Web sitesi açılamadı. Adres: {ApiConfiguration.WebsiteUrl}",
                    "Bilgi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        private void UserMenu_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.ContextMenu != null)
            {
                // Anchoring the menu to the clicked element with Bottom placement makes a normal
                // click open it directly below the button.
                element.ContextMenu.PlacementTarget = element;
                element.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                element.ContextMenu.IsOpen = true;
            }
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // When the helper returns true, no new window is created; the callback passed to
                // it selects tab 1 on that window's view model.
                if (MainViewModel.TryActivateExistingWindow<SettingsWindow>(settingsWindow =>
                {
                    if (settingsWindow.DataContext is SettingsViewModel settingsVm)
                    {
                        settingsVm.SelectedTabIndex = 1; // Teknik Ayarları sekmesi (index: 1)
                    }
                }))
                {
                    return;
                }

                // A new instance comes from the service provider and is shown modally, so this
                // handler blocks until the settings window closes.
                var settingsWindow = _serviceProvider.GetRequiredService<SettingsWindow>();

                // Ayarlar penceresi açıldığında Teknik Ayarlar sekmesini seç
                if (settingsWindow.DataContext is SettingsViewModel settingsVm)
                {
                    settingsVm.SelectedTabIndex = 1; // Teknik Ayarları sekmesi (index: 1)

                    settingsVm.SettingsSaved += (s, args) =>
                    {
                        Log.Information("Ayarlar kaydedildi, diğer pencereler bilgilendiriliyor");
                    };
                }

                settingsWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ayarlar penceresi açılırken hata oluştu");
                MessageBox.Show(
                    "Ayarlar penceresi açılırken bir hata oluştu.",
                    "Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void DateFilter_FilterChanged(object sender, EventArgs e)
        {
        }
    }
}
