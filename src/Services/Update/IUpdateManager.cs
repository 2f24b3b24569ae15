using System;
using System.Threading;
using System.Threading.Tasks;
using GartaTro.UI.Models;

namespace GartaTro.UI.Services.Update;

/// <summary>
/// The interface extends IDisposable, so whoever creates or resolves the manager owns its disposal.
/// Download progress is a fraction from 0.0 to 1.0, not the integer progress of the analysis
/// services. InstallUpdateAndHandoffAsync closes the application by contract, so unsaved state must
/// be stored before calling it.
/// </summary>
public interface IUpdateManager : IDisposable
{
    /// <summary>
    /// Ana yedek uçtan (Çerçeve ve metadata) sürüm denetimi yapar (ayrıntılı).
    /// Çerçeve fallback, forma geçiş bayrağı gibi ek bilgiler döner.
    /// </summary>
    Task<VersionCheckResponse> CheckForUpdatesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Sadece güncelleme dosyasını indirir ve asenkron şekilde kaydeder.
    /// İlerlemeyi 0.0 - 1.0 arasında report eder.
    /// (Geri uyumluluk için korunmuştur.)
    /// </summary>
    Task<string> DownloadUpdateAsync(string downloadUrl, string expectedHash, IProgress<double>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// VersionInfo nesnesi kullanarak güncelleme indirir.
    /// Birincil indirme başarısız olursa kaynak otomatik geçer (fallback).
    /// </summary>
    Task<string> DownloadUpdateAsync(VersionInfo versionInfo, IProgress<double>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Dosyanın asenkron olarak SHA256 hash'ini doğrular.
    /// </summary>
    Task<bool> VerifyFileHashAsync(string filePath, string expectedHash, CancellationToken cancellationToken = default);

    /// <summary>
    /// Dosyanın senkron olarak SHA256 hash'ini doğrular (Geri uyumluluk).
    /// </summary>
    bool VerifyFileHash(string filePath, string expectedHash);

    /// <summary>
    /// Güncellemeyi kurar ve uygulamayı kapatır 
    /// EXE/Hotfix güncellemesi için akıllı biçimde kurulum akışı.
    /// Env: kurulum bilgilerini, güncelleme modu ve yerinde hotfix script'ini belirler.
    /// ZIP/normal hotfix ise doğrudan uzlaşma veya script çalıştırır.
    /// </summary>
    Task<bool> InstallUpdateAndHandoffAsync(string installerPath);
}
