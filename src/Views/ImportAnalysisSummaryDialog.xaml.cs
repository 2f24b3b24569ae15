/*
 * Modal summary dialog bound to an import-analysis model and optionally owned by a caller window;
 * both the OK button and the Enter key close it.
 */
using GartaTro.UI.Models;
using System.Windows;
using System.Windows.Input;

namespace GartaTro.UI.Views
{
    public partial class ImportAnalysisSummaryDialog : Window
    {
        public ImportAnalysisSummaryDialog(ImportAnalysisSummaryModel model, Window owner = null)
        {
            InitializeComponent();
            if (owner != null)
            {
                Owner = owner;
            }
            DataContext = model;

            // Enter tuşuna basıldığında kapat
            this.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    Close();
                }
            };
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
