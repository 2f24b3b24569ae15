namespace GartaTro.UI.Services.Update;

/// <summary>
/// Pass the path from GenerateHandoffScript to LaunchHandoff. The script waits for parentProcessId
/// to exit, so the application has to exit after a true launch for installation to proceed.
/// </summary>
public interface IUpdateProcessHandoff
{
    /// <summary>
    /// MSI / EXE kurulumu için bekleme (wait), arşiv çıkartma ve hata kaydı işlemlerini kapsayan 
    /// geçici bir PowerShell betiği üretir.
    /// </summary>
    /// <param name="installerPath">Arşiv veya MSI/EXE yolu.</param>
    /// <param name="parentProcessId">Bekleyecek uygulamanın PID'i.</param>
    /// <param name="targetAppPath">Kurulum ve uygulama yolu.</param>
    /// <param name="logFilePath">Hata ayıklama için log yolu.</param>
    /// <returns>Üretilen betiğin tam yolu (.ps1).</returns>
    string GenerateHandoffScript(string installerPath, int parentProcessId, string targetAppPath, string logFilePath);

    /// <summary>
    /// Yan süreç (subprocess) olarak betiği sessizce çalıştırır, 
    /// Ana sürecin kapandığından emin olur ve çıktı verir.
    /// </summary>
    /// <param name="scriptPath">Oluşturulan betik yolu.</param>
    /// <returns>Betiğin başlatıldığı veya başlatılamadığı durum.</returns>
    bool LaunchHandoff(string scriptPath);
}
