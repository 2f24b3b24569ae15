/*
 * Loads and shows the chronological usage records of one IMEI. InitializeAsync stores the IMEI and
 * project name, then runs LoadTimelineAsync, which is also exposed as a command. That method asks
 * the shared analysis service for the entries, feeds the service's progress reports into the
 * progress properties and copies the results into Timeline. An empty result sets NoResultsFound
 * and opens an info dialog, while any exception is logged and shown in StatusMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services.Analysis;
using Serilog;

namespace GartaTro.UI.ViewModels;

public partial class ImeiTimelineViewModel : ObservableObject
{
    private readonly ISharedImeiAnalysisService _sharedImeiService;

    /// <summary>
    /// A plain property that raises no change notification; it is read when loading starts, so it
    /// must be set before LoadTimelineAsync runs.
    /// </summary>
    public string? CurrentProjectName { get; set; }

    [ObservableProperty]
    private string _title = "IMEI Kullanım Geçmişi";

    [ObservableProperty]
    private string _imei = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _noResultsFound;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private int _progressPercentage;

    [ObservableProperty]
    private string _progressStageText = string.Empty;

    [ObservableProperty]
    private string _progressDetailText = string.Empty;

    [ObservableProperty]
    private bool _isProgressIndeterminate;

    [ObservableProperty]
    private ObservableCollection<ImeiTimelineEntry> _timeline = new();

    public ImeiTimelineViewModel(ISharedImeiAnalysisService sharedImeiService)
    {
        _sharedImeiService = sharedImeiService;
    }

    /// <summary>
    /// Sets all four progress properties together, so a stage and its detail text are never left
    /// mismatched.
    /// </summary>
    public void UpdateProgress(int percentage, string stageText, string detailText, bool isIndeterminate = false)
    {
        ProgressPercentage = percentage;
        ProgressStageText = stageText;
        ProgressDetailText = detailText;
        IsProgressIndeterminate = isIndeterminate;
    }

    public async Task InitializeAsync(string imei, string? projectName)
    {
        Imei = imei;
        CurrentProjectName = projectName;
        Title = $"IMEI Kullanım Geçmişi - {imei}";
        await LoadTimelineAsync();
    }

    [RelayCommand]
    private async Task LoadTimelineAsync()
    {
        try
        {
            IsLoading = true;
            NoResultsFound = false;
            // Clearing first keeps a repeated run of the command from appending new entries after
            // the old ones.
            Timeline.Clear();

            // Step 1: Initializing DB access (15%)
            UpdateProgress(15, "Aşama 1/3: Veritabanı Taranıyor...", $"IMEI '{Imei}' için görüşme ve veri kayıtları sorgulanıyor...");

            // Progress<T> captures the current synchronization context when it is constructed, so
            // the service's reports reach UpdateProgress through that context.
            var progress = new Progress<(int Percentage, string Stage, string Detail)>(report =>
            {
                UpdateProgress(report.Percentage, report.Stage, report.Detail, false);
            });

            var results = await _sharedImeiService.GetImeiTimelineAsync(Imei, CurrentProjectName, progress);

            foreach (var item in results)
            {
                Timeline.Add(item);
            }

            if (results.Count == 0)
            {
                NoResultsFound = true;
                StatusMessage = $"⚠️ '{Imei}' IMEI numarasına ait hiçbir kullanım kaydı bulunamadı.";
                DialogHelper.ShowInfo($"'{Imei}' IMEI numarasına ait sistemde herhangi bir kullanım geçmişi kaydı bulunamadı.", "Sonuç Bulunamadı");
            }
            else
            {
                NoResultsFound = false;
                StatusMessage = $"Toplam {results.Count} adet kronolojik kullanım kaydı bulundu (her hat için ilk 100 kayıt).";
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "IMEI Timeline yüklenirken hata oluştu");
            // The exception is not rethrown, so callers awaiting InitializeAsync see it finish
            // normally.
            StatusMessage = $"Hata: {ex.Message}";
        }
        finally
        {
            // Runs on success and on failure, so the loading flag never stays set.
            IsLoading = false;
        }
    }
}
