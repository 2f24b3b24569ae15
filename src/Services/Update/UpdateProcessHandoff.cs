/*
 * Prepares and starts a detached Windows update hand-off. GenerateHandoffScript writes a cmd batch
 * file beside the installer and returns its path. LaunchHandoff takes that path and runs the file
 * elevated through cmd.exe, so the two are called in that order. The script logs each step to the
 * given log file. It waits for the parent process to exit and ends any GartaTro.exe instances
 * still running. It then pauses briefly and runs the installer silently with --launch-after.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Serilog;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GartaTro.UI.Services.Update
{
    /// <summary>
    /// Writes and launches the detached script that hands the update over to the installer.
    /// </summary>
    public class UpdateProcessHandoff : IUpdateProcessHandoff
    {
        public const string DefaultRunnerFileName = "update_handoff.cmd";
        public const string DefaultLogFileName = "update_error.log";
        public const string UpdateSubdirectory = "GartaTro-Update";

        /// <summary>
        /// Generates a CMD batch script that waits for the parent process to exit,
        /// cleans up leftover application processes, runs the installer and logs each step.
        /// </summary>
        public string GenerateHandoffScript(string installerPath, int parentProcessId, string targetAppPath, string logFilePath)
        {
            // All four arguments are checked before any directory or file is touched, so a bad
            // call throws without side effects.
            if (string.IsNullOrWhiteSpace(installerPath)) throw new ArgumentException("Kurulum paketi yolu belirtilmedi.", nameof(installerPath));
            if (parentProcessId <= 0) throw new ArgumentOutOfRangeException(nameof(parentProcessId), "Geçersiz üst süreç kimliği.");
            if (string.IsNullOrWhiteSpace(targetAppPath)) throw new ArgumentException("Uygulama çalıştırılabilir yolu belirtilmedi.", nameof(targetAppPath));
            if (string.IsNullOrWhiteSpace(logFilePath)) throw new ArgumentException("Log dosya yolu belirtilmedi.", nameof(logFilePath));

            // The script goes in the installer's own folder; the temp-folder subdirectory is used
            // only when GetDirectoryName returns null, as it does for a root path.
            var baseDir = Path.GetDirectoryName(installerPath) ?? Path.Combine(Path.GetTempPath(), UpdateSubdirectory);
            if (!Directory.Exists(baseDir)) Directory.CreateDirectory(baseDir);

            var logDir = Path.GetDirectoryName(logFilePath) ?? baseDir;
            if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);

            // The script name is fixed, so each call overwrites any earlier script in the same
            // folder.
            var scriptPath = Path.Combine(baseDir, DefaultRunnerFileName);

            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            // Code page 65001 makes cmd read the script as UTF-8, matching the encoding used when
            // the file is written.
            sb.AppendLine("chcp 65001 >NUL");
            // Delayed expansion is needed for !WAIT_COUNT! inside the parenthesized loop body;
            // %WAIT_COUNT% there would be expanded once when the block is parsed and never see the
            // increment.
            sb.AppendLine("setlocal enabledelayedexpansion");
            sb.AppendLine("title GartaTro Güncelleme Motoru (Handoff Runner)");
            sb.AppendLine("color 0A");
            sb.AppendLine();

            // Variables
            sb.AppendLine($"set \"PARENT_PID={parentProcessId}\"");
            sb.AppendLine();
            // The set "NAME=value" form keeps spaces in paths and leaves no trailing whitespace in
            // the variable.
            sb.AppendLine("set \"INSTALLER_PATH=" + installerPath + "\"");
            sb.AppendLine();
            sb.AppendLine("set \"TARGET_APP_PATH=" + targetAppPath + "\"");
            sb.AppendLine();
            sb.AppendLine("set \"LOG_FILE=" + logFilePath + "\"");
            sb.AppendLine();

            // Start logging
            sb.AppendLine("echo. >> \"%LOG_FILE%\"");
            sb.AppendLine("echo ================================================================================ >> \"%LOG_FILE%\"");
            sb.AppendLine("echo GartaTro Nihai Güncelleme Devrederek Başlatıcı Başlatıldı >> \"%LOG_FILE%\"");
            sb.AppendLine("echo Tarih: %date% %time% >> \"%LOG_FILE%\"");
            sb.AppendLine("echo Üst Süreç PID: %PARENT_PID% >> \"%LOG_FILE%\"");
            sb.AppendLine("echo ================================================================================ >> \"%LOG_FILE%\"");
            sb.AppendLine();

            // Step 1: Wait for parent process to exit
            sb.AppendLine("echo [1/4] Üst uygulama sürecinin (PID: %PARENT_PID%) tamamen kapanması bekleniyor... >> \"%LOG_FILE%\"");
            sb.AppendLine("set \"WAIT_COUNT=0\"");
            sb.AppendLine(":WAIT_LOOP");
            // find sets ERRORLEVEL 0 only when the PID text appears in tasklist output; when there
            // is no match tasklist prints only a notice, so find fails and the loop ends.
            sb.AppendLine("tasklist /FI \"PID eq %PARENT_PID%\" 2>NUL | find /I \"%PARENT_PID%\" >NUL");
            sb.AppendLine("if \"%ERRORLEVEL%\"==\"0\" (");
            // After WAIT_COUNT reaches 40, with a one-second timeout after each increment, a
            // parent that is still running is force-killed and the wait is abandoned.
            sb.AppendLine("    if !WAIT_COUNT! GEQ 40 (");
            sb.AppendLine("        echo [UYARI] Üst uygulama 20 saniye içinde kapanmadı! Zorla sonlandırılıyor... >> \"%LOG_FILE%\"");
            sb.AppendLine("        taskkill /F /PID %PARENT_PID% >NUL 2>&1");
            sb.AppendLine("        goto :WAIT_DONE");
            sb.AppendLine("    )");
            sb.AppendLine("    set /a WAIT_COUNT+=1");
            sb.AppendLine("    timeout /t 1 /nobreak >NUL");
            sb.AppendLine("    goto :WAIT_LOOP");
            sb.AppendLine(")");
            sb.AppendLine(":WAIT_DONE");
            // This line runs both when the parent exited on its own and after the forced kill.
            sb.AppendLine("echo [BİLGİ] Üst uygulama süreci %PARENT_PID% başarıyla sonlandı veya tespit edilemedi. >> \"%LOG_FILE%\"");
            sb.AppendLine();

            // Step 2: Defensive cleanup (force-kill orphan processes)
            sb.AppendLine("echo [2/4] Olası arka plan/yetim (orphan) işlemler temizleniyor... >> \"%LOG_FILE%\"");
            // Uses the same tasklist-and-find check by image name, so the kill runs only when at
            // least one GartaTro.exe is listed.
            sb.AppendLine("tasklist /FI \"IMAGENAME eq GartaTro.exe\" 2>NUL | find /I \"GartaTro.exe\" >NUL");
            sb.AppendLine("if \"%ERRORLEVEL%\"==\"0\" (");
            // /T also ends child processes of every GartaTro.exe instance, including ones not
            // started by the parent being replaced.
            sb.AppendLine("    taskkill /F /IM GartaTro.exe /T >NUL 2>&1");
            sb.AppendLine("    echo [TEMİZLEME] Kalan yetim GartaTro.exe süreçleri sonlandırıldı. >> \"%LOG_FILE%\"");
            sb.AppendLine(") else (");
            sb.AppendLine("    echo [TEMİZLEME] Kalan yetim GartaTro süreci tespit edilmedi. >> \"%LOG_FILE%\"");
            sb.AppendLine(")");
            sb.AppendLine();

            // Step 3: Wait 2s for scanner handle release
            sb.AppendLine("echo [3/4] Dosya sistemi kilit yayını bekleniyor (2 saniye)... >> \"%LOG_FILE%\"");
            // The fixed two-second pause comes after both kill steps and before the installer
            // starts.
            sb.AppendLine("timeout /t 2 /nobreak >NUL");
            sb.AppendLine();

            // Step 4: Execute installer
            sb.AppendLine("echo [4/4] Kurulum paketi tetikleniyor: \"%INSTALLER_PATH%\" --silent --launch-after >> \"%LOG_FILE%\"");
            sb.AppendLine("\"%INSTALLER_PATH%\" --silent --launch-after");
            // ERRORLEVEL is copied right away, because the following echo commands could replace
            // it.
            sb.AppendLine("set \"INSTALLER_EXIT_CODE=%ERRORLEVEL%\"");
            sb.AppendLine();

            sb.AppendLine("echo [SONUÇ] Kurulum paketi %INSTALLER_EXIT_CODE% çıkış koduyla sonlandı. >> \"%LOG_FILE%\"");
            sb.AppendLine("echo ================================================================================ >> \"%LOG_FILE%\"");
            sb.AppendLine();

            // Exit script
            sb.AppendLine("exit /b 0");

            // UTF8 without a BOM keeps cmd.exe from reading stray bytes before @echo off; the
            // script switches to code page 65001 so non-ASCII paths and text are read as UTF-8.
            File.WriteAllText(scriptPath, sb.ToString(), new UTF8Encoding(false));
            Log.Information("Guncelleme devrederek başlatıcı CMD script'i başarıyla oluşturuldu: {ScriptPath}", scriptPath);

            // The returned path is what LaunchHandoff expects.
            return scriptPath;
        }

        /// <summary>
        /// Launches the handoff CMD script detached from the current process using UAC elevation (Verb="runas").
        /// </summary>
        public bool LaunchHandoff(string scriptPath)
        {
            // A missing or blank path is logged and reported as false rather than thrown.
            if (string.IsNullOrWhiteSpace(scriptPath) || !File.Exists(scriptPath))
            {
                Log.Error("Handoff başlatıcı scripti tespit edilemedi: {ScriptPath}", scriptPath);
                return false;
            }

            try
            {
                Log.Information("Devrederek başlatıcı süreci tetikleniyor: {ScriptPath}", scriptPath);

                // Verb takes effect only with UseShellExecute set to true, and the console window
                // is hidden through WindowStyle.
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c \"" + scriptPath + "\"",
                    UseShellExecute = true,
                    Verb = "runas", // Request Admin elevation so installer doesn't need to prompt later
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(scriptPath) ?? Path.GetTempPath()
                };

                // Process.Start can return null when no new process is started, which is reported
                // as a failure below.
                var process = Process.Start(psi);
                if (process != null)
                {
                    Log.Information("Handoff streci başarıyla tetiklendi. CMD Process ID: {CmdPid}", process.Id);
                    // True only means cmd.exe was started; whether the installer succeeds is
                    // recorded in the log file alone.
                    return true;
                }

                Log.Error("Handoff CMD süreci başlatılamadı.");
                return false;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // User canceled the UAC prompt
                Log.Warning("Yönetici izni (UAC) reddedildi. Handoff streci iptal edildi.");
                // A declined prompt returns false like every other failure, so callers can tell it
                // apart only by the warning in the log.
                return false;
            }
            catch (Exception ex)
            {
                // Any other start failure is logged with its message and reported as false instead
                // of being rethrown.
                Log.Error(ex, "Handoff streci başlatılırken fatal bir hata oluştu: {Message}", ex.Message);
                return false;
            }
        }
    }
}
