/*
 * Collects court-record details for a report: text arrives from a chosen or dropped file, from the
 * clipboard or from typing into the raw-text box, goes through CourtRecordParserService, and fills
 * a set of editable text boxes. Every path ends in PopulateFormFromData, which also remembers the
 * expert name and source label that have no box of their own. The _isUpdatingForm flag is raised
 * whenever code writes the raw-text box, so that the box's TextChanged handler does not parse the
 * same text a second time. Only BtnApply_Click sets ResultData, built from the trimmed box
 * contents, and it then closes the window with DialogResult true.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Serilog;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services.Analysis;

namespace GartaTro.UI.Views
{
    public partial class CourtRecordImportDialog : Window
    {
        private readonly CourtRecordParserService _parserService;
        /// <summary>
        /// Set while code assigns TxtRawDocument.Text, because setting Text raises TextChanged at
        /// once. Without it, loading a file or pasting would parse twice, and the second pass would
        /// carry the typed-text label.
        /// </summary>
        private bool _isUpdatingForm;
        /// <summary>
        /// These two values come from the last parse and have no text box. BtnApply_Click copies
        /// them into ResultData. Clearing the form leaves them as they were.
        /// </summary>
        private string? _lastParsedExpertName;
        private string? _lastSourceFileName;

        /// <summary>
        /// Stays null until Apply is pressed, so a caller should read it only after ShowDialog
        /// returns true.
        /// </summary>
        public CourtRecordData? ResultData { get; private set; }

        public CourtRecordImportDialog(CourtRecordParserService? parserService = null)
        {
            InitializeComponent();
            // A parser can be passed in; when the argument is null, the dialog creates its own.
            _parserService = parserService ?? new CourtRecordParserService();
        }

        /// <summary>
        /// An async void event handler. LoadAndParseFileAsync catches its own errors, so this catch
        /// mostly covers building and showing the file dialog.
        /// </summary>
        private async void BtnOpenFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Duruşma Zaptı / Mahkeme Belgesi Seç",
                    Filter = "Duruşma Zaptı ve Belgeler (*.pdf;*.docx;*.udf;*.txt)|*.pdf;*.docx;*.udf;*.txt|PDF Belgeleri (*.pdf)|*.pdf|Word Belgeleri (*.docx)|*.docx|UYAP UDF Belgeleri (*.udf)|*.udf|Metin Dosyaları (*.txt)|*.txt|Tüm Dosyalar (*.*)|*.*",
                    Multiselect = false
                };

                // ShowDialog returns a nullable bool, and only an explicit true, meaning a file
                // was picked, goes on to load it.
                if (dialog.ShowDialog(this) == true)
                {
                    await LoadAndParseFileAsync(dialog.FileName);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Dosya seçilirken hata oluştu");
                MessageBox.Show("Dosya yüklenirken hata oluştu:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnPasteClipboard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Clipboard.ContainsText())
                {
                    var text = Clipboard.GetText();
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        MessageBox.Show("Panoda metin bulunamadı.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // The flag stops TextChanged from parsing here. The explicit call below then
                    // parses once, with the clipboard label.
                    _isUpdatingForm = true;
                    TxtRawDocument.Text = text;
                    _isUpdatingForm = false;

                    ParseAndPopulateForm(text, "Panodan Yapıştırıldı");
                }
                else
                {
                    MessageBox.Show("Panoda metin bulunamadı. Lütfen UYAP'tan veya zapt belgesinden metni kopyalayıp tekrar deneyin.", "Pano Boş", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Panodan yapıştırılırken hata oluştu");
                MessageBox.Show("Pano verisi alınamadı:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Parses whatever is in the raw-text box on demand, including text of 20 characters or
        /// fewer, which TextChanged skips. Blank text gets a warning instead.
        /// </summary>
        private void BtnReparse_Click(object sender, RoutedEventArgs e)
        {
            var text = TxtRawDocument.Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                MessageBox.Show("Lütfen önce bir belge seçin veya metin alanına zapt metnini yapıştırın.", "Metin Yok", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ParseAndPopulateForm(text, "Manuel Giriş / Güncellendi");
        }

        private void BtnClearText_Click(object sender, RoutedEventArgs e)
        {
            // The flag is raised before the boxes are cleared and lowered only after all of them
            // are reset. The allowed-days box goes back to the same "30 Gün" default that
            // PopulateFormFromData uses.
            _isUpdatingForm = true;
            TxtRawDocument.Text = string.Empty;
            
            TxtCourtName.Text = string.Empty;
            TxtCourtCity.Text = string.Empty;
            TxtCaseNo.Text = string.Empty;
            TxtComplainant.Text = string.Empty;
            TxtDefendants.Text = string.Empty;
            TxtCrimeType.Text = string.Empty;
            TxtCrimeDate.Text = string.Empty;
            TxtAssignmentDate.Text = string.Empty;
            TxtAllowedDays.Text = "30 Gün";
            TxtCourtDecree.Text = string.Empty;
            TxtIncidentSummary.Text = string.Empty;
            
            TxtStatusBadge.Text = "Temizlendi";
            _isUpdatingForm = false;
        }

        private void TxtRawDocument_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Programmatic writes are ignored here. Only user typing or editing reaches the parse
            // below.
            if (_isUpdatingForm) return;
            var text = TxtRawDocument.Text;
            // Text must be longer than 20 characters, so a 20-character string is not parsed.
            // Beyond that, each change re-parses the whole text and overwrites any hand edits made
            // in the field boxes.
            if (!string.IsNullOrWhiteSpace(text) && text.Length > 20)
            {
                ParseAndPopulateForm(text, "Yazılan / Yapıştırılan Metin");
            }
        }

        private async System.Threading.Tasks.Task LoadAndParseFileAsync(string filePath)
        {
            try
            {
                // The status badge shows the file name before the await, so the user sees progress
                // while ParseFileAsync runs.
                TxtStatusBadge.Text = $"Yükleniyor: {Path.GetFileName(filePath)}...";
                var data = await _parserService.ParseFileAsync(filePath);
                
                _isUpdatingForm = true;
                // The raw text is written under the flag, and the fields are then filled from the
                // parsed data itself. That avoids a second parse of the text.
                TxtRawDocument.Text = data.RawText ?? string.Empty;
                _isUpdatingForm = false;

                PopulateFormFromData(data, $"Dosya: {Path.GetFileName(filePath)}");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Belge ayrıştırılırken hata oluştu: {File}", filePath);
                MessageBox.Show("Belge incelenirken hata oluştu:\n" + ex.Message, "Ayrıştırma Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
                TxtStatusBadge.Text = "Hata oluştu";
            }
        }

        /// <summary>
        /// A synchronous parse used by the clipboard, re-parse and typing paths. Errors are only
        /// logged, so a failed parse leaves the fields unchanged and shows no prompt.
        /// </summary>
        private void ParseAndPopulateForm(string text, string sourceLabel)
        {
            try
            {
                var data = _parserService.ParseCourtRecord(text, sourceLabel);
                PopulateFormFromData(data, sourceLabel);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Metin ayrıştırılırken hata oluştu");
            }
        }

        private void PopulateFormFromData(CourtRecordData data, string sourceLabel)
        {
            _lastParsedExpertName = data.ExpertName;
            // When the parser gives no source file name, the caller's label is kept instead. For
            // example, a clipboard paste stores "Panodan Yapıştırıldı", and a file load stores
            // "Dosya: name.pdf".
            _lastSourceFileName = !string.IsNullOrWhiteSpace(data.SourceFileName) ? data.SourceFileName : sourceLabel;

            TxtCourtName.Text = data.CourtName ?? string.Empty;
            TxtCourtCity.Text = data.CourtCity ?? string.Empty;
            TxtCaseNo.Text = data.CaseNo ?? string.Empty;
            TxtComplainant.Text = data.Complainant ?? string.Empty;
            TxtDefendants.Text = data.DefendantsText ?? string.Empty;
            TxtCrimeType.Text = data.CrimeType ?? string.Empty;
            TxtCrimeDate.Text = data.CrimeDateText ?? string.Empty;
            TxtAssignmentDate.Text = data.AssignmentDateText ?? string.Empty;
            // A blank or missing allowed-days value falls back to "30 Gün" rather than an empty
            // box.
            TxtAllowedDays.Text = !string.IsNullOrWhiteSpace(data.AllowedDaysText) ? data.AllowedDaysText : "30 Gün";
            TxtCourtDecree.Text = data.CourtDecreeText ?? string.Empty;
            TxtIncidentSummary.Text = data.IncidentDetailsText ?? string.Empty;

            TxtStatusBadge.Text = $"✓ {sourceLabel}";
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            // Only file drops get the Copy effect and are marked handled. Other dragged data keeps
            // the default effects.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
        }

        private async void Window_Drop(object sender, DragEventArgs e)
        {
            try
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    if (files != null && files.Length > 0)
                    {
                        // Only the first dropped file is loaded; any others are ignored.
                        await LoadAndParseFileAsync(files[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                // Drop errors are only logged, with no message box.
                Log.Error(ex, "Sürükle bırak işlemi sırasında hata oluştu");
            }
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // A new object is built from the current box contents, so edits made after parsing
            // win. Field values are trimmed, but RawText is kept as typed.
            ResultData = new CourtRecordData
            {
                CourtName = TxtCourtName.Text.Trim(),
                CourtCity = TxtCourtCity.Text.Trim(),
                CaseNo = TxtCaseNo.Text.Trim(),
                Complainant = TxtComplainant.Text.Trim(),
                DefendantsText = TxtDefendants.Text.Trim(),
                CrimeType = TxtCrimeType.Text.Trim(),
                CrimeDateText = TxtCrimeDate.Text.Trim(),
                AssignmentDateText = TxtAssignmentDate.Text.Trim(),
                AllowedDaysText = TxtAllowedDays.Text.Trim(),
                CourtDecreeText = TxtCourtDecree.Text.Trim(),
                IncidentDetailsText = TxtIncidentSummary.Text.Trim(),
                ExpertName = _lastParsedExpertName,
                SourceFileName = _lastSourceFileName,
                RawText = TxtRawDocument.Text
            };

            // Setting DialogResult is only valid when the window was opened with ShowDialog. WPF
            // throws InvalidOperationException otherwise.
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
