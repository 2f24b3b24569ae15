/*
 * Drives the update dialog: the constructor copies the server's VersionInfo into bindable
 * properties, and setting ReleaseNotes fills ReleaseNoteItems through the change hook.
 * StartDownloadAsync asks the update manager for a hash-checked download and stores the returned
 * path. Only after that path is set and IsDownloadComplete is true can InstallNowAsync hand off to
 * the manager. IsDownloading, IsDownloadComplete, CanCancel, IsInstalling and
 * DownloadedInstallerPath are the shared state that enables and disables every command through the
 * toolkit's notifications, and closing reaches the view through RequestClose.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GartaTro.UI.Models;
using GartaTro.UI.Services;
using GartaTro.UI.Services.Update;
using Serilog;

namespace GartaTro.UI.ViewModels;

/// <summary>
/// Güncelleme dialog ViewModel'i - Portable EXE indirme ve otomatik şeffaf güncelleme sunar
/// </summary>
public partial class UpdateDialogViewModel : ObservableObject
{
    /// <summary>
    /// StartDownloadAsync reads DownloadUrl and FileHash from here directly, not from the
    /// DownloadUrl property, so the website fallback is never downloaded.
    /// </summary>
    private readonly VersionInfo _versionInfo;
    private readonly IUpdateManager _updateManager;
    /// <summary>
    /// Exists only while a download runs: it is created in StartDownloadAsync and disposed and
    /// nulled in its finally block, so CancelDownload and CleanupOnWindowClose check it for null
    /// first.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    /// <summary>
    /// Serializes the progress callback against the success and failure handlers, so a late
    /// progress report cannot overwrite the final download state.
    /// </summary>
    private readonly object _progressLock = new object();

    [ObservableProperty]
    private string _currentVersion = string.Empty;

    [ObservableProperty]
    private string _newVersion = string.Empty;

    [ObservableProperty]
    private string _fileSize = string.Empty;

    [ObservableProperty]
    private string _releaseNotes = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ReleaseNoteItem> _releaseNoteItems = new();

    [ObservableProperty]
    private bool _isMandatory;

    [ObservableProperty]
    private string _downloadUrl = string.Empty;

    /// <summary>
    /// Toggling this re-evaluates Start and Cancel and refreshes IsIdle and CanSkip, which the view
    /// binds to.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartDownloadCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelDownloadCommand))]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyPropertyChangedFor(nameof(CanSkip))]
    private bool _isDownloading;

    [ObservableProperty]
    private double _downloadProgress;

    [ObservableProperty]
    private string _statusMessage = "Yeni sürüm indirilebilir.";

    /// <summary>
    /// Cleared as soon as cancellation is requested, which disables the cancel command while
    /// IsDownloading stays true until the download task ends.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelDownloadCommand))]
    private bool _canCancel;

    /// <summary>
    /// Once true, Start stays disabled and Install becomes possible; InstallNowAsync resets it when
    /// the file has vanished, which re-enables Start.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartDownloadCommand))]
    [NotifyCanExecuteChangedFor(nameof(InstallNowCommand))]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool _isDownloadComplete;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallNowCommand))]
    private bool _isInstalling;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallNowCommand))]
    private string? _downloadedInstallerPath;

    /// <summary>
    /// Boşta duruyor mu? (İndirilmiyor ve Tamamlanmadıysa)
    /// </summary>
    public bool IsIdle => !IsDownloading && !IsDownloadComplete;

    /// <summary>
    /// Atla butonu görünürlüğü
    /// </summary>
    public bool CanSkip => !IsMandatory && !IsDownloading;

    /// <summary>
    /// Pencerenin kapatılması istendiğinde tetiklenir
    /// </summary>
    public event EventHandler? RequestClose;

    public UpdateDialogViewModel(VersionInfo versionInfo, IUpdateManager? updateManager = null)
    {
        _versionInfo = versionInfo ?? throw new ArgumentNullException(nameof(versionInfo));
        // The manager comes from the argument, then the App service lookup, then a new
        // UpdateManager with null dependencies, so a dialog can be built from a VersionInfo alone.
        _updateManager = updateManager ?? App.GetService<IUpdateManager>() ?? new UpdateManager(null, null, null);

        // İndirme URL'i
        DownloadUrl = string.IsNullOrWhiteSpace(_versionInfo.DownloadUrl)
            ? ApiConfiguration.WebsiteUrl + "/downloads"
            : _versionInfo.DownloadUrl;

        // Bilgileri yükle
        LoadVersionInfo();
    }

    /// <summary>
    /// Sürüm bilgilerini yükler
    /// </summary>
    private void LoadVersionInfo()
    {
        CurrentVersion = ApiConfiguration.CurrentVersion;
        NewVersion = _versionInfo.Version;
        FileSize = _versionInfo.GetFileSizeFormatted();
        // The fallback text is non-empty and ReleaseNotes starts empty, so this assignment always
        // changes the value and fires OnReleaseNotesChanged, filling ReleaseNoteItems during
        // construction.
        ReleaseNotes = string.IsNullOrWhiteSpace(_versionInfo.ReleaseNotes)
            ? "Bu güncelleme hata düzeltmeleri ve performans iyileştirmeleri içermektedir."
            : _versionInfo.ReleaseNotes;
        IsMandatory = _versionInfo.IsMandatory;

        Log.Debug("UpdateDialogViewModel başlatıldı - Mevcut: {Current}, Yeni: {New}, Zorunlu: {Mandatory}",
            CurrentVersion, NewVersion, IsMandatory);
    }

    /// <summary>
    /// Yayın notlarını ayıştırır
    /// </summary>
    private void ParseReleaseNotes(string notes)
    {
        ReleaseNoteItems.Clear();

        if (string.IsNullOrWhiteSpace(notes))
        {
            ReleaseNoteItems.Add(new ReleaseNoteItem
            {
                Title = "Genel İyileştirmeler",
                Description = "Bu güncelleme hata düzeltmeleri ve performans iyileştirmeleri içermektedir.",
                RawText = "Bu güncelleme hata düzeltmeleri ve performans iyileştirmeleri içermektedir."
            });
            return;
        }

        // The separator is picked in priority order: line breaks, then bullet characters, then " -
        // ", else the whole text is one item; "• Fix: crash • Faster start" splits into "Fix:
        // crash" and "Faster start".
        string[] lines;
        if (notes.Contains('\n') || notes.Contains('\r'))
        {
            lines = notes.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }
        else if (notes.Contains('•'))
        {
            lines = notes.Split(new[] { '•' }, StringSplitOptions.RemoveEmptyEntries);
        }
        else if (notes.Contains(" - "))
        {
            lines = notes.Split(new[] { " - " }, StringSplitOptions.RemoveEmptyEntries);
        }
        else
        {
            lines = new[] { notes };
        }

        foreach (var line in lines)
        {
            var cleanLine = line.Trim();
            if (string.IsNullOrWhiteSpace(cleanLine)) continue;

            // A single leading marker character is dropped, so "- Fix: crash" becomes "Fix:
            // crash".
            if (cleanLine.StartsWith("-") || cleanLine.StartsWith("•") || cleanLine.StartsWith("*") || cleanLine.StartsWith(">"))
            {
                cleanLine = cleanLine.Substring(1).Trim();
            }
            else if (cleanLine.Length > 2 && char.IsDigit(cleanLine[0]))
            {
                // A number prefix is removed when the first dot sits at index 1 to 3 and is not
                // last: "12. Faster start" has its dot at index 2 and becomes "Faster start".
                var dotIndex = cleanLine.IndexOf('.');
                if (dotIndex > 0 && dotIndex <= 3 && dotIndex < cleanLine.Length - 1)
                {
                    cleanLine = cleanLine.Substring(dotIndex + 1).Trim();
                }
            }

            if (string.IsNullOrWhiteSpace(cleanLine)) continue;

            // Text before the first colon becomes the title only when the colon is neither first
            // nor last: "Fix: crash" gives title "Fix" and description "crash", while "Note:"
            // stays one untitled description.
            var colonIndex = cleanLine.IndexOf(':');
            if (colonIndex > 0 && colonIndex < cleanLine.Length - 1)
            {
                var title = cleanLine.Substring(0, colonIndex).Trim();
                var description = cleanLine.Substring(colonIndex + 1).Trim();

                ReleaseNoteItems.Add(new ReleaseNoteItem
                {
                    Title = title,
                    Description = description,
                    RawText = cleanLine
                });
            }
            else
            {
                ReleaseNoteItems.Add(new ReleaseNoteItem
                {
                    Title = string.Empty,
                    Description = cleanLine,
                    RawText = cleanLine
                });
            }
        }

        // If every piece was skipped, for example notes made only of markers, the trimmed original
        // text becomes the single item, so the list is never empty.
        if (ReleaseNoteItems.Count == 0)
        {
            ReleaseNoteItems.Add(new ReleaseNoteItem
            {
                Title = string.Empty,
                Description = notes.Trim(),
                RawText = notes.Trim()
            });
        }
    }

    partial void OnReleaseNotesChanged(string value)
    {
        ParseReleaseNotes(value);
    }

    private bool CanStartDownload() => !IsDownloading && !IsDownloadComplete;

    /// <summary>
    /// İndirmeyi başlat - SHA-256 hash karşılaştırması ile güncelleme dosyasını indirir
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartDownload))]
    private async Task StartDownloadAsync()
    {
        // These checks stop before any state change, so IsDownloading stays false and the start
        // command remains usable.
        if (string.IsNullOrWhiteSpace(_versionInfo.DownloadUrl))
        {
            HasError = true;
            StatusMessage = "⚠️ İndirme adresi geçersiz. Lütfen web sitesini ziyaret ediniz.";
            return;
        }

        // Without an expected hash the file could not be verified, so the download is refused and
        // the website option is left.
        if (string.IsNullOrWhiteSpace(_versionInfo.FileHash))
        {
            HasError = true;
            StatusMessage = "⚠️ Güvenlik hash bilgisi (SHA-256) sunucuda tanımlı değil. Güvenlik nedeniyle otomatik indirme durduruldu.";
            return;
        }

        try
        {
            HasError = false;
            ErrorMessage = null;
            IsDownloading = true;
            CanCancel = true;
            DownloadProgress = 0;
            StatusMessage = "Güncelleme indiriliyor... (%0)";

            _downloadCts = new CancellationTokenSource();

            // Progress<T> raises its callback through the synchronization context captured here,
            // normally the UI thread, so reports can arrive after the awaited download has
            // finished.
            var progress = new Progress<double>(percent =>
            {
                lock (_progressLock)
                {
                    // Late reports are ignored once the download has ended or been cancelled,
                    // keeping the final status and the 100 or 0 progress set by the handlers
                    // below.
                    if (!IsDownloading || IsDownloadComplete)
                        return;

                    DownloadProgress = Math.Clamp(percent, 0, 100);
                    if (DownloadProgress < 100)
                    {
                        StatusMessage = $"Güncelleme indiriliyor... (%{DownloadProgress:F0})";
                    }
                    else
                    {
                        StatusMessage = "Bütünlük doğrulanıyor (SHA-256)...";
                    }
                }
            });

            Log.Information("Güncelleme indirme başlatılıyor: {Url}", _versionInfo.DownloadUrl);

            // Success returns the saved path; cancellation, hash failure and network failure
            // surface as exceptions, each with its own handler below.
            var savePath = await _updateManager.DownloadUpdateAsync(
                _versionInfo.DownloadUrl,
                _versionInfo.FileHash,
                progress,
                _downloadCts.Token);

            // Set before IsDownloadComplete, so the path check in CanInstallNow already passes
            // when the completion flag re-evaluates the install command.
            DownloadedInstallerPath = savePath;

            lock (_progressLock)
            {
                IsDownloading = false;
                CanCancel = false;
                IsDownloadComplete = true;
                DownloadProgress = 100;
                StatusMessage = "✅ Güncelleme başarıyla indirildi ve doğrulandı. Kuruluma hazır.";
            }

            Log.Information("Güncelleme başarıyla indirildi ve doğrulandı: {Path}", savePath);
        }
        catch (OperationCanceledException)
        {
            Log.Information("Güncelleme indirmesi kullanıcı tarafından iptal edildi");
            // Cancellation is not treated as an error: HasError stays false, progress returns to
            // 0, and with IsDownloadComplete still false the start command becomes available
            // again.
            lock (_progressLock)
            {
                IsDownloading = false;
                CanCancel = false;
                DownloadProgress = 0;
                StatusMessage = "İndirme iptal edildi.";
            }
        }
        catch (InvalidOperationException hashEx) when (hashEx.Message.Contains("hash", StringComparison.OrdinalIgnoreCase) || hashEx.Message.Contains("SHA-256", StringComparison.OrdinalIgnoreCase))
        {
            // This handler only receives InvalidOperationException whose message mentions hash or
            // SHA-256; any other InvalidOperationException reaches the general handler.
            Log.Error(hashEx, "SHA-256 doğrulama başarısız. Bozuk dosya silindi.");
            lock (_progressLock)
            {
                IsDownloading = false;
                CanCancel = false;
                HasError = true;
                ErrorMessage = hashEx.Message;
                StatusMessage = "⚠️ Güvenlik Hatası: SHA-256 hash doğrulaması başarısız oldu. Bozuk dosya diskten silindi.";
            }
        }
        catch (HttpRequestException httpEx)
        {
            Log.Error(httpEx, "Güncelleme HTTP indirme hatası");
            lock (_progressLock)
            {
                IsDownloading = false;
                CanCancel = false;
                HasError = true;
                ErrorMessage = httpEx.Message;
                // StatusCode is null when no HTTP response arrived, so a generic
                // connection-failure text is shown instead.
                StatusMessage = $"⚠️ İndirme başarısız: Ağ bağlantısı kesildi veya sunucuya erişilemiyor ({httpEx.StatusCode?.ToString() ?? "Bağlantı Hatası"}).";
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Güncelleme indirme hatası");
            lock (_progressLock)
            {
                IsDownloading = false;
                CanCancel = false;
                HasError = true;
                ErrorMessage = ex.Message;
                StatusMessage = "⚠️ İndirme sırasında hata oluştu: " + ex.Message;
            }
        }
        finally
        {
            // Runs on every outcome, so the next download gets a fresh token source and later
            // cancel requests find null and do nothing.
            _downloadCts?.Dispose();
            _downloadCts = null;
        }
    }

    private bool CanCancelDownload() => IsDownloading && CanCancel;

    [RelayCommand(CanExecute = nameof(CanCancelDownload))]
    private void CancelDownload()
    {
        try
        {
            // Skips a finished download (null source) and a repeated request; CanCancel is cleared
            // before Cancel so the button disables at once while the task unwinds.
            if (_downloadCts != null && !_downloadCts.IsCancellationRequested)
            {
                Log.Information("Kullanıcı indirmeyi iptal etti");
                StatusMessage = "İptal ediliyor...";
                CanCancel = false;
                _downloadCts.Cancel();
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "İndirme iptal edilirken uyarı");
        }
    }

    private bool CanInstallNow() => IsDownloadComplete && !IsInstalling && !string.IsNullOrEmpty(DownloadedInstallerPath);

    /// <summary>
    /// İndirilen güncellemeyi kur ve uygulamayı yeniden başlat
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanInstallNow))]
    private async Task InstallNowAsync()
    {
        // The file is checked again on disk in case it was removed after download; resetting
        // IsDownloadComplete lets the user download again.
        if (string.IsNullOrEmpty(DownloadedInstallerPath) || !File.Exists(DownloadedInstallerPath))
        {
            HasError = true;
            StatusMessage = "⚠️ Kurulum dosyası bulunamadı. Lütfen tekrar indirin.";
            IsDownloadComplete = false;
            return;
        }

        try
        {
            IsInstalling = true;
            StatusMessage = $"Sessiz kurulum başlatılıyor ve uygulama devrediliyor...";
            Log.Information("Sessiz güncelleme devri başlatılıyor: {Path}", DownloadedInstallerPath);

            // Delegate handoff and restart to Update Manager
            var success = await _updateManager.InstallUpdateAndHandoffAsync(DownloadedInstallerPath);
            
            // On success the dialog only asks the view to close; on failure IsInstalling is
            // cleared so Install can be retried.
            if (success)
            {
                Log.Information("Güncelleme devri başarılı, dialog kapatılıyor");
                RequestClose?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                IsInstalling = false;
                HasError = true;
                StatusMessage = "⚠️ Kurulum süreci başlatılamadı.";
            }
        }
        catch (System.ComponentModel.Win32Exception win32Ex) when (win32Ex.NativeErrorCode == 1223)
        {
            Log.Warning("Kullanıcı UAC yönetici iznini reddetti");
            // Native error code 1223 is handled as a declined administrator prompt: HasError is
            // not set and Install is re-enabled for another try.
            IsInstalling = false;
            StatusMessage = "Yönetici izni (UAC) reddedildi. Kuruluma devam etmek için tekrar 'Şimdi Kur' butonuna basınız.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Kurulum başlatma hatası");
            IsInstalling = false;
            HasError = true;
            ErrorMessage = ex.Message;
            StatusMessage = "⚠️ Kurulum başlatılamadı: " + ex.Message;
        }
    }

    private bool CanSkipUpdate() => !IsMandatory && !IsDownloading;

    [RelayCommand(CanExecute = nameof(CanSkipUpdate))]
    private void Skip()
    {
        Log.Information("Kullanıcı güncellemeyi erteledi");
        RequestClose?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void OpenWebsite()
    {
        try
        {
            Log.Information("Kullanıcı indirme sayfasını açıyor: {Url}", DownloadUrl);
            // Uses the DownloadUrl property, which falls back to the website's downloads page; a
            // failure shows the address in a message box for manual use.
            UpdateManager.OpenDownloadPage(DownloadUrl);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "İndirme sayfası açılırken hata");
            MessageBox.Show($"İndirme sayfası açılamadı:\n{ex.Message}\n\nAdres: {DownloadUrl}",
                "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public void CleanupOnWindowClose()
    {
        // Cancelling here lets the pending StartDownloadAsync finish through its cancellation
        // handler and dispose the token source; a Cancel failure during shutdown is only logged.
        if (IsDownloading && _downloadCts != null)
        {
            Log.Information("Pencere kapanırken aktif indirme iptal ediliyor...");
            try
            {
                _downloadCts.Cancel();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Pencere kapanışı iptal temizliği");
            }
        }
    }
}
