using System;
using System.IO;
using System.Linq;
using App.Records;
using ComInterop;
using Serilog;

namespace GartaTro.UI.Helpers;

/// <summary>
/// Windows masaustu kisayol (.lnk) olusturur.
/// Once IShellLink COM arayuzunu, olmazsa WScript.Shell nesnesini kullanir.
/// </summary>
public static class ShortcutHelper
{
    /// <summary>
    /// Default uygulama kisayolu ismi.
    /// </summary>
    public const string DefaultAppName = "HTS Analizi";

    /// <summary>
    /// Default aciklama.
    /// </summary>
    public const string DefaultDescription = "HTS (CDR) Verisi Adli Analiz ve Raporlama Yazılımı";

    /// <summary>
    /// Masaustune uygulama kisayolu olusturur.
    /// Kisayol zaten varsa yeniden olusturulmaz.
    /// Ayrica Downloads klasorunde "Installer*.lnk" ve "Setup*.lnk" dosyalarini temizler.
    /// </summary>
    /// <returns>Kisayol olusturuldu mu</returns>
    public static bool EnsureDesktopShortcut(string appName = DefaultAppName, string? targetExePath = null)
    {
        try
        {
            // On a platform other than Windows the method returns false before touching the disk.
            if (!OperatingSystem.IsWindows())
                return false;

            // Hedef EXE: dogru process yolu
            targetExePath ??= Environment.ProcessPath;
            // When no path is passed, the running process's own executable is used; a null, blank
            // or missing path yields false.
            if (string.IsNullOrWhiteSpace(targetExePath) || !File.Exists(targetExePath))
                return false;

            // Guvenlik: kurulum parcalarini (Installer/Setup) asla kisayol olarak olusturma
            var fileName = Path.GetFileName(targetExePath);
            // This is a case-insensitive substring match, so names like "MySetupTool.exe" are
            // refused too, not only names that start with these words.
            if (fileName.Contains("Installer", StringComparison.OrdinalIgnoreCase) ||
                fileName.Contains("Setup", StringComparison.OrdinalIgnoreCase))
                return false;

            // Kisayol yollari
            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var commonDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

            // Once Downloads klasorundeki yanlis kisayollari temizle
            CleanDownloadsFolderShortcuts(appName, desktopPath);

            // Zaten masaustune dogru kisayol var mi (izin verilen isimde)?
            bool desktopExists = !string.IsNullOrEmpty(desktopPath) && File.Exists(Path.Combine(desktopPath, appName + ".lnk"));
            // Empty folder paths are skipped rather than combined into a relative path.
            bool commonExists = !string.IsNullOrEmpty(commonDesktop) && File.Exists(Path.Combine(commonDesktop, appName + ".lnk"));

            // OneDrive bazen farkli bir path kullanir, onu da yoklayalim
            bool oneDriveExists = false;
            // This probes UserProfile\OneDrive\Desktop as a further place where a desktop shortcut
            // may already exist.
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var oneDriveDesk = Path.Combine(userProfile, "OneDrive", "Desktop");
            var oneDriveRemote = Path.Combine(userProfile, "OneDrive", "Desktop");

            if (Directory.Exists(oneDriveDesk) && File.Exists(Path.Combine(oneDriveDesk, appName + ".lnk")))
                oneDriveExists = true;
            if (Directory.Exists(oneDriveRemote) && File.Exists(Path.Combine(oneDriveRemote, appName + ".lnk")))
                oneDriveExists = true;

            // The Downloads cleanup runs before these checks, so a shortcut it has just moved to
            // desktopPath as appName.lnk is found here, and the method returns true without
            // creating a new one. Only the file name is compared; an existing link is not opened
            // to check its target.
            if (desktopExists || commonExists || oneDriveExists)
            {
                Log.Debug("Masaustunde zaten kisayol mevcut.");
                return true;
            }

            // Hedef masaustu klasoru belirle (OneDrive destegi)
            string targetDesktop = Directory.Exists(desktopPath) ? desktopPath :
                                   Directory.Exists(oneDriveDesk) ? oneDriveDesk :
                                   Directory.Exists(oneDriveRemote) ? oneDriveRemote : commonDesktop;

            // targetDesktop prefers the user desktop, then the OneDrive desktop, then the
            // all-users desktop; that last choice is not checked by the chain, so it is tested
            // here.
            if (string.IsNullOrEmpty(targetDesktop) || !Directory.Exists(targetDesktop))
            {
                Log.Warning("Masaustu klasoru bulunamadi!");
                return false;
            }

            var shortcutPath = Path.Combine(targetDesktop, appName + ".lnk");
            // Only the shortcut path and target are passed, so the working directory, description
            // and icon take CreateShortcut's defaults: the exe's folder, DefaultDescription and
            // the exe itself.
            var result = CreateShortcut(shortcutPath, targetExePath);

            if (result)
            {
                Log.Information("Masaustu kisayolu olusturuldu: {Shortcut} → {Target}",
                    shortcutPath, targetExePath);
            }

            return result;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Masaustu kisayolu olusturulamadi");
            return false;
        }
    }

    /// <summary>
    /// Downloads klasorunde birikmis yanlis kisayollari temizler.
    /// Kurulum sirasinda yanlislikla Downloads'ta olusmus "Installer*.lnk" gibi
    /// kisayollari siler; masaustunde kisayol yoksa ilkini masaustune tasir.
    /// </summary>
    public static void CleanDownloadsFolderShortcuts(string appName, string targetDesktopPath, string? customDownloadsPath = null)
    {
        try
        {
            // Without customDownloadsPath the folder is taken to be UserProfile\Downloads.
            var downloadsFolder = customDownloadsPath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

            if (!Directory.Exists(downloadsFolder))
                return;

            // Hatali yanlis aday isimleri - Downloads klasorunden temizlenmeli
            var badNames = new[] { "Installer*.lnk", "Setup*.lnk" };
            var filesToMove = new System.Collections.Generic.List<string>();

            foreach (var pattern in badNames)
            {
                // TopDirectoryOnly means subfolders of Downloads are not searched.
                filesToMove.AddRange(Directory.GetFiles(downloadsFolder, pattern, SearchOption.TopDirectoryOnly));
            }

            // Masaustundeki hedef kisayol yolu
            var preferredFileName = appName + ".lnk";
            string desktopShortcutPath = Path.Combine(targetDesktopPath, preferredFileName);
            bool destExistsAlready = File.Exists(desktopShortcutPath);

            // Distinct drops a file that matches both patterns, such as "Installer_Setup.lnk", so
            // it is handled once. Otherwise it would be moved and then fail to delete. The
            // comparison ignores case, as Windows paths do.
            foreach (var file in filesToMove.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // Only the first match is moved, and only when that desktop has no appName.lnk
                    // yet; the flag then flips so every later match is deleted. If the desktop
                    // folder does not exist, every match is deleted.
                    if (!destExistsAlready && Directory.Exists(targetDesktopPath))
                    {
                        File.Move(file, desktopShortcutPath, true);
                        destExistsAlready = true;
                        Log.Information("Downloads'taki kisayol masaustune tasindi: {From} -> {To}", file, desktopShortcutPath);
                    }
                    else
                    {
                        File.Delete(file);
                        Log.Information("Downloads'taki gereksiz kisayol silindi: {File}", file);
                    }
                }
                catch (Exception ex)
                {
                    // The catch wraps each file on its own, so one file that cannot be moved or
                    // deleted does not stop the rest of the loop.
                    Log.Warning(ex, "Downloads'taki kisayol silinemedi veya tasinamadi: {File}", file);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Downloads klasoru temizligi yapilamadi");
        }
    }

    /// <summary>
    /// .lnk dosyasi oluşturur.
    /// Once IShellLink, basarisiz olursa WScript.Shell.CreateShortcut uzerinden.
    /// </summary>
    public static bool CreateShortcut(
        string shortcutPath,
        string targetPath,
        string? workingDirectory = null,
        string? description = null,
        string? iconLocation = null)
    {
        try
        {
            // Hedef klasoru olustur
            var dir = Path.GetDirectoryName(shortcutPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Working directory default: exe'nin bulundugu klasor
            workingDirectory ??= Path.GetDirectoryName(targetPath) ?? string.Empty;

            // Description default: uygulama adi
            description ??= DefaultDescription;

            // Ikon: EXE'nin icindeki ikon
            iconLocation ??= targetPath;

            // Windows IShellLink arayuzuyle dogrudan olusturma
            try
            {
                // The IShellLinkW route sets the same four fields as the fallback. Icon index 0
                // selects the first icon in iconLocation, which defaults to the exe, and Save then
                // writes the .lnk file to shortcutPath.
                var link = (IShellLinkW)new ShellLink();
                link.SetPath(targetPath);
                link.SetWorkingDirectory(workingDirectory);
                link.SetDescription(description);
                link.SetIconLocation(iconLocation, 0);
                ((IPersistFile)link).Save(shortcutPath, false);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "IShellLink ile kisayol olusturulamadi: {Path}", shortcutPath);
            }

            // Yedek: WScript.Shell COM nesnesi
            try
            {
                // This fallback runs only after the IShellLink attempt has thrown. It resolves
                // WScript.Shell by ProgID and drives it through dynamic late binding; a null type
                // or instance falls through to return false.
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType is not null)
                {
                    var shell = Activator.CreateInstance(shellType);
                    if (shell is not null)
                    {
                        dynamic dynShell = shell;
                        var shortcut = dynShell.CreateShortcut(shortcutPath);
                        shortcut.TargetPath = targetPath;
                        shortcut.WorkingDirectory = workingDirectory;
                        shortcut.Description = description;
                        // WScript.Shell takes the icon as a single "path,index" string, so ",0" is
                        // appended here to match the index passed to SetIconLocation.
                        shortcut.IconLocation = $"{iconLocation},0";
                        shortcut.Save();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "WScript.Shell Shortcut olusturulamadi: {Path}", shortcutPath);
            }

            return false;
        }
        catch (Exception ex)
        {
            // The outer catch covers work outside the two attempts, such as creating the
            // shortcut's folder; both inner attempts log their own failures.
            Log.Warning(ex, "CreateShortcut hatasi: {Path}", shortcutPath);
            return false;
        }
    }
}
