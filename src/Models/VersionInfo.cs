namespace GartaTro.UI.Models;

/// <summary>
/// Güncelleme sunucusunun bildirdiği sürüm (UpdateManager.CheckForUpdatesAsync doldurur)
/// </summary>
public class VersionInfo
{
    public int Id { get; set; }
    public string Version { get; set; } = string.Empty;
    public int BuildNumber { get; set; }
    public string ReleaseNotes { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public long FileSize { get; set; }

    /// <summary>
    /// SHA-256 hex; "sha256:" / "sha256=" öneki olabilir.
    /// </summary>
    public string FileHash { get; set; } = string.Empty;
    public bool IsMandatory { get; set; }
    public DateTime ReleasedAt { get; set; }

    /// <summary>
    /// Dosya boyutunu okunur biçimde verir; 0 sunucunun boyut bildirmediği anlamına gelir.
    /// </summary>
    public string GetFileSizeFormatted()
    {
        if (FileSize <= 0) return "Bilinmiyor";
        if (FileSize < 1024) return $"{FileSize} B";
        if (FileSize < 1024 * 1024) return $"{FileSize / 1024.0:0.#} KB";
        return $"{FileSize / (1024.0 * 1024):0.#} MB";
    }
}

/// <summary>
/// Sürüm denetimi yanıtı
/// </summary>
public class VersionCheckResponse
{
    public bool Success { get; set; }
    public VersionCheckData? Data { get; set; }
}

public class VersionCheckData
{
    public bool UpdateAvailable { get; set; }
    public VersionInfo? LatestVersion { get; set; }
    public string Message { get; set; } = string.Empty;
}
