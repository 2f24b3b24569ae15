using System.IO;

namespace GartaTro.UI.Services;

/// <summary>
/// API yapılandırması
/// </summary>
public static class ApiConfiguration
{
    /// <summary>
    /// API sunucusu base URL
    /// </summary>
    public static string BaseUrl { get; set; } = "https://api.gartatro.com.tr/api/v1";

    /// <summary>
    /// Website URL (public)
    /// </summary>
    public static string WebsiteUrl { get; set; } = "https://gartatro.com.tr";

    /// <summary>
    /// API Key
    /// </summary>
    public static string ApiKey { get; set; } = Security.DatabaseSecurityService.GetProtectedApiKey();

    /// <summary>
    /// Ürün identifier
    /// </summary>
    public static string ProductSlug { get; set; } = "hts-analiz";

    /// <summary>
    /// Mevcut uygulama versiyonu
    /// </summary>
    public static string CurrentVersion
    {
        get
        {
            // Assembly'den versiyon al
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "3.35.0";
        }
    }

    /// <summary>
    /// Timeout süresi (saniye)
    /// </summary>
    public static int TimeoutSeconds { get; set; } = 5;

    /// <summary>
    /// Online check aralığı (saat)
    /// </summary>
    public static int OnlineCheckIntervalHours { get; set; } = 48;

    /// <summary>
    /// Güncelleme check aralığı (saat)
    /// </summary>
    public static int UpdateCheckIntervalHours { get; set; } = 24;

    /// <summary>
    /// Otomatik güncelleme kontrolü aktif mi?
    /// </summary>
    public static bool CheckUpdatesOnStartup { get; set; } = true;

    /// <summary>
    /// Aktivasyon dosyası yolu
    /// </summary>
    public static string ActivationFilePath
    {
        get
        {
            // The path is recomputed on every read, and the folder is not created here.
            // ApplicationData is the roaming per-user folder.
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // This folder is spelled "HTS_Analiz", unlike "GartaTro" in UpdateDownloadPath.
            // Changing either spelling moves where existing files are looked for.
            return Path.Combine(appDataPath, "HTS_Analiz", "activation.json");
        }
    }

    /// <summary>
    /// Güncelleme indirme path'i
    /// </summary>
    public static string UpdateDownloadPath
    {
        get
        {
            // Downloads use LocalApplicationData, so they stay on this machine and are not part of
            // the roaming profile.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, "GartaTro", "Updates");
        }
    }
}
