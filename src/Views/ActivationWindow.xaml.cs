/*
 * Hosts the activation view and binds it to the view model passed in, opening hyperlinks through
 * the operating system's shell. When the window is closing, it asks for confirmation if the view
 * model is neither activated nor loading; answering No cancels the close.
 */
using GartaTro.UI.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Navigation;

namespace GartaTro.UI.Views
{
 public partial class ActivationWindow : Window
 {
 private readonly ActivationViewModel _viewModel;

 public ActivationWindow(ActivationViewModel viewModel)
 {
 InitializeComponent();
 _viewModel = viewModel;
 DataContext = viewModel;
 }

 private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
 {
 try
 {
 System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
 {
 FileName = e.Uri.AbsoluteUri,
 UseShellExecute = true
 });
 // The link is marked handled only when the process starts; any launch exception is swallowed and
 // leaves it unhandled.
 e.Handled = true;
 }
 catch { }
 }

 protected override void OnClosing(CancelEventArgs e)
 {
 // Aktivasyon yapılmadan pencere kapatılırsa uyarı ver
 if (!_viewModel.IsActivated && !_viewModel.IsLoading)
 {
 var result = MessageBox.Show(
 "Aktivasyon yapmadan çıkmak istediğinize emin misiniz?\nUygulama aktivasyon olmadan çalışmayacaktır.",
 "Aktivasyon Gerekli",
 MessageBoxButton.YesNo,
 MessageBoxImage.Warning);

 if (result == MessageBoxResult.No)
 {
 // Returning before the base call keeps the window open.
 e.Cancel = true;
 return;
 }
 }
 base.OnClosing(e);
 }
 }
}
