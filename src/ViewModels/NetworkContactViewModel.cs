/*
 * Backs a contact analysis screen that takes phone numbers pasted as free text, splits, trims and
 * deduplicates them, and passes them to the network contact analysis service. The Analyze command
 * resets the status flags, reports progress into four bound properties through UpdateProgress, and
 * copies the service's results into the Results collection. Progress from the service comes back
 * through a Progress<T> callback that calls the same UpdateProgress method. IsLoading is cleared
 * in a finally block, so early returns and errors inside the try leave it false.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services.Analysis;
using Serilog;

namespace GartaTro.UI.ViewModels
{
    public partial class NetworkContactViewModel : ObservableObject
    {
        private readonly INetworkContactAnalysisService _networkContactService;

        [ObservableProperty]
        private string _title = "Kişi İletişim Analizi";

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private bool _noResultsFound;

        [ObservableProperty]
        private string _statusMessage = "Hazır. Analiz edilecek numaraları girin.";

        public string? CurrentProjectName { get; set; }

        // --- İlerleme Durumu (Progress) Özellikleri ---
        [ObservableProperty]
        private int _progressPercentage;

        [ObservableProperty]
        private string _progressStageText = string.Empty;

        [ObservableProperty]
        private string _progressDetailText = string.Empty;

        [ObservableProperty]
        private bool _isProgressIndeterminate;

        [ObservableProperty]
        private string _targetNumbersInput = string.Empty;

        [ObservableProperty]
        private ObservableCollection<NetworkContactResult> _results;

        public NetworkContactViewModel(INetworkContactAnalysisService networkContactService)
        {
            _networkContactService = networkContactService;
            // Analyze only clears this collection and adds to it, so views bound to Results keep
            // seeing the same instance.
            _results = new ObservableCollection<NetworkContactResult>();
        }

        /// <summary>
        /// Sets all four progress properties together so the stage, detail and bar mode never come
        /// from different reports; used for the first step and for every service report.
        /// </summary>
        public void UpdateProgress(int percentage, string stageText, string detailText, bool isIndeterminate = false)
        {
            ProgressPercentage = percentage;
            ProgressStageText = stageText;
            ProgressDetailText = detailText;
            IsProgressIndeterminate = isIndeterminate;
        }

        [RelayCommand]
        private async Task Analyze()
        {
            // Checked before the try block, so IsLoading is never set for empty input.
            if (string.IsNullOrWhiteSpace(TargetNumbersInput))
            {
                StatusMessage = "Analiz edilecek numara listesi boş!";
                return;
            }

            try
            {
                IsLoading = true;
                NoResultsFound = false;
                StatusMessage = "Bağlantılar analiz ediliyor...";
                // Earlier results are removed before validation, so a rejected input also leaves
                // an empty list.
                Results.Clear();

                // Metin kutusuna yapıştırılan numaraları virgül, noktalı virgül veya alt satırdan ayırıyoruz.
                var numbers = TargetNumbersInput
                    .Split(new[] { "\r\n", "\n", ",", ";" }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(n => n.Trim())
                    .Distinct()
                    .ToList();

                // Deduplication runs after trimming and is case-sensitive, so input like "555,
                // 555" gives one entry and is rejected here; the finally block still resets
                // IsLoading.
                if (numbers.Count < 2)
                {
                    StatusMessage = "En az 2 farklı numara girmelisiniz.";
                    return;
                }

                UpdateProgress(10, "Aşama 1/4: Hedef Numaralar Hazırlanıyor...", $"{numbers.Count} adet numara listelendi...", isIndeterminate: false);

                // --- İlerleme Bildirici (Progress Reporter) ---
                var progressReporter = new Progress<(int Progress, string Stage, string Detail)>(report =>
                {
                    UpdateProgress(report.Progress, report.Stage, report.Detail, isIndeterminate: false);
                });

                var analysisResults = await _networkContactService.AnalyzeNetworkContactsAsync(numbers, progressReporter);

                foreach (var res in analysisResults)
                {
                    Results.Add(res);
                }


                // An empty result sets NoResultsFound and also opens an information dialog, on top
                // of the status text.
                if (Results.Count == 0)
                {
                    NoResultsFound = true;
                    StatusMessage = "⚠️ Seçilen numaralar arasında hiçbir iletişim kaydı bulunamadı.";
                    DialogHelper.ShowInfo("Seçilen/girilen numaralar arasında herhangi bir karşılıklı arama veya mesajlaşma kaydı bulunamadı.", "Sonuç Bulunamadı");
                }
                else
                {
                    StatusMessage = $"Analiz tamamlandı. Aralarında iletişim kurmuş {Results.Count} eşleşme bulundu.";
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with its stack trace, while the user only sees its
                // message in the status line.
                Log.Error(ex, "Kişi İletişim Analizi sırasında hata oluştu");
                StatusMessage = "Hata oluştu: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
