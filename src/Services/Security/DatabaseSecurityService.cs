using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;
using Serilog;

namespace GartaTro.UI.Services.Security
{
    /// <summary>
    /// Provides AES-256 database encryption on top of SQLCipher (SQLitePCLRaw batteries v2).
    /// </summary>
    public static class DatabaseSecurityService
    {
        private const string MasterVaultKey = "<database-vault-key>";
        /// <summary>
        /// The flag is not synchronised; concurrent first calls can both run Batteries_V2.Init.
        /// </summary>
        private static bool _isInitialized;

        /// <summary>
        /// Initializes SQLite native provider (SQLCipher engine).
        /// Must be called exactly once at application startup, before any database connections.
        /// </summary>
        public static void Initialize()
        {
            if (_isInitialized) return;
            try
            {
                SQLitePCL.Batteries_V2.Init();
                _isInitialized = true;
                Log.Information("SQLCipher (AES-256) veritabanı şifreleme motoru başarıyla başlatıldı.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SQLCipher veritabanı şifreleme motoru başlatılırken kritik hata oluştu.");
                throw;
            }
        }

        /// <summary>
        /// Generates a deterministic, hardware-bound AES-256 database encryption key.
        /// Uses a SHA-256 hash combining hardware fingerprint with master vault key.
        /// </summary>
        public static string GetDatabaseKey()
        {
            try
            {
                var hwId = Activation.HardwareIdService.GetHardwareId();
                using var sha256 = SHA256.Create();
                // The key stays the same only while the hardware ID is unchanged; a hardware ID
                // change makes existing databases unreadable under the new key.
                var keyBytes = Encoding.UTF8.GetBytes(hwId + "::" + MasterVaultKey);
                var hash = sha256.ComputeHash(keyBytes);
                // The result is 64 lowercase hex characters, which SQLCipher receives as a
                // passphrase string rather than as raw key bytes.
                return Convert.ToHexString(hash).ToLowerInvariant();
            }
            catch (Exception ex)
            {
                // If hardware ID lookup fails, this path yields a key that is the same on every
                // machine, and a database created under it will not open once the hardware ID
                // becomes available.
                Log.Error(ex, "Donanım ID alınırken hata oluştu. Fallback anahtar üretiliyor.");
                using var sha256 = SHA256.Create();
                var keyBytes = Encoding.UTF8.GetBytes("<fallback-database-key>");
                return Convert.ToHexString(sha256.ComputeHash(keyBytes)).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Checks if an SQLite file is encrypted by verifying if its file header matches SQLite's magic string.
        /// SQLCipher encrypted files do NOT contain "SQLite format 3" header.
        /// </summary>
        public static bool IsDatabaseEncrypted(string dbPath)
        {
            if (!File.Exists(dbPath)) return false;
            try
            {
                using var fs = new FileStream(dbPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Files shorter than 16 bytes, unreadable files and missing files all report not
                // encrypted, so EnsureDatabaseEncrypted treats them as plaintext and attempts
                // migration.
                if (fs.Length < 16) return false;

                var header = new byte[16];
                if (fs.Read(header, 0, 16) < 16) return false;

                var headerText = Encoding.ASCII.GetString(header);
                // SQLCipher encrypts the entire file including the header, so the plain SQLite text will be absent
                return !headerText.StartsWith("SQLite format 3");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Veritabanı şifreleme durumu kontrol edilirken hata oluştu: {Path}", dbPath);
                return false;
            }
        }

        /// <summary>
        /// Builds a SQLite connection string carrying the SQLCipher password.
        /// </summary>
        public static string BuildConnectionString(string dbPath, string? customKey = null)
        {
            // Initialize is called here so that building a connection string also registers the
            // SQLCipher provider before first use.
            Initialize();
            var key = customKey ?? GetDatabaseKey();
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Password = key,
                Mode = SqliteOpenMode.ReadWriteCreate
            };
            return builder.ToString();
        }

        /// <summary>
        /// Upgrades a legacy plaintext SQLite database into an encrypted SQLCipher database
        /// using SQLCipher attached database migration (sqlcipher_export).
        /// </summary>
        public static bool EnsureDatabaseEncrypted(string dbPath, string? customKey = null)
        {
            // A missing file counts as success; the first connection later creates it already
            // encrypted through BuildConnectionString.
            if (!File.Exists(dbPath)) return true;

            if (IsDatabaseEncrypted(dbPath))
            {
                Log.Information("Veritabanı zaten SQLCipher (AES-256) ile şifrelenmiş: {Path}", dbPath);
                return true;
            }

            Log.Information("Eski/Şifresiz veritabanı SQLCipher'a migre ediliyor: {Path}", dbPath);

            Initialize();
            var key = customKey ?? GetDatabaseKey();

            var encTempPath = dbPath + ".enc_tmp";
            var bakPath = dbPath + ".bak_plain";

            try
            {
                // Deletes a leftover temporary file from an interrupted run, because ATTACH would
                // otherwise open it with the new key and fail or mix data.
                if (File.Exists(encTempPath))
                {
                    File.Delete(encTempPath);
                }

                // Opened with no password, so this connection reads the plaintext source file.
                using (var conn = new SqliteConnection($"Data Source={dbPath}"))
                {
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    
                    // SQLCipher encryption syntax:
                    // ATTACH DATABASE 'path' AS encrypted KEY 'password';
                    cmd.CommandText = "ATTACH DATABASE $path AS encrypted KEY $key;";
                    cmd.Parameters.AddWithValue("$path", encTempPath);
                    cmd.Parameters.AddWithValue("$key", key);
                    cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();

                    // Export plain database schema and data into the encrypted attached database
                    cmd.CommandText = "SELECT sqlcipher_export('encrypted');";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "DETACH DATABASE encrypted;";
                    cmd.ExecuteNonQuery();
                }

                // Clear connection pools to release file locks on original plaintext file
                SqliteConnection.ClearAllPools();

                // Perform safe file swapping
                if (File.Exists(bakPath))
                {
                    File.Delete(bakPath);
                }

                // Copy original file to backup (in case of failure, we preserve plain data)
                File.Copy(dbPath, bakPath, true);

                // Replace original file with encrypted database
                File.Delete(dbPath);
                // A failure between Delete and Move leaves no file at dbPath; the catch removes
                // only the temporary file, so recovery must come from bakPath.
                File.Move(encTempPath, dbPath);

                try { File.Delete(bakPath); }
                catch (Exception delEx) { Log.Warning(delEx, "Şifresiz yedek silinemedi: {Bak}", bakPath); }

                Log.Information("Veritabanı başarıyla SQLCipher ile şifrelendi: {Path}", dbPath);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Veritabanı SQLCipher şifreleme migrasyonu sırasında kritik hata oluştu!");
                if (File.Exists(encTempPath))
                {
                    try { File.Delete(encTempPath); } catch { }
                }
                return false;
            }
        }

        /// <summary>
        /// Deobfuscates and retrieves the stored API key at runtime.
        /// </summary>
        public static string GetProtectedApiKey()
        {
            var maskBytes = Encoding.UTF8.GetBytes("API_KEY_MASK_PLACEHOLDER");
            var obfuscated = Convert.FromBase64String("UExBQ0VIT0xERVI=");
            var raw = new byte[obfuscated.Length];

            // The mask repeats through the modulo index, so output length equals the decoded input
            // length.
            for (int i = 0; i < obfuscated.Length; i++)
            {
                raw[i] = (byte)(obfuscated[i] ^ maskBytes[i % maskBytes.Length]);
            }

            return Encoding.UTF8.GetString(raw);
        }

        /// <summary>
        /// Safely deletes the corrupted database and related SQLite temp files (WAL, SHM), 
        /// then restarts the application.
        /// </summary>
        public static void ResetDatabaseAndRestart()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var dbPath = Path.Combine(localAppData, "GartaTro", "kardinal.db");

            Log.Information("Veritabanı sıfırlama işlemi başlatıldı. Hedef: {Path}", dbPath);

            // Release pooled connections and pending file handles
            try
            {
                SqliteConnection.ClearAllPools();
                // Collecting twice around WaitForPendingFinalizers lets finalizers of undisposed
                // connections release their file handles before deletion.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Bağlantı havuzu temizlenirken uyarı oluştu.");
            }

            // Try to delete files with retries
            var targetFiles = new[]
            {
                dbPath,
                dbPath + "-shm",
                dbPath + "-wal",
                dbPath + "-journal"
            };

            bool allClean = true;
            // Up to 5 attempts, 100 ms apart, so roughly half a second at most before falling back
            // to the cleanup process.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                allClean = true;
                foreach (var file in targetFiles)
                {
                    try
                    {
                        if (File.Exists(file))
                        {
                            File.Delete(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("Dosya silinemedi ({File}): {Err}", Path.GetFileName(file), ex.Message);
                        allClean = false;
                    }
                }

                if (allClean) break;
                Thread.Sleep(100);
            }

            // GetCommandLineArgs()[0] is used only when ProcessPath is null.
            var exePath = Environment.ProcessPath ?? Environment.GetCommandLineArgs()[0];

            if (allClean)
            {
                Log.Information("Veritabanı dosyaları başarıyla silindi. Uygulama base64 disk enjeksiyonu için yeniden başlatılıyor: {Exe}", exePath);
                try
                {
                    // The new instance starts while this one is still shutting down, so both may
                    // run briefly.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exePath,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Yeniden başlatma sırasında hata.");
                }
            }
            else
            {

                // If files are locked and cannot be deleted, spawn a background cleanup process
                // that waits for this process to exit, deletes the DB files and restarts the app.
                Log.Warning("Veritabanı dosyaları şu an dış işlemler tarafından kilitli. Arka plan sihirbazı (Cleanup Wizard) devreye sokuluyor...");
                int currentPid = Environment.ProcessId;

                // Quotes are doubled because the paths sit inside PowerShell single-quoted
                // strings, where '' is a literal quote.
                var escapedDbPath = dbPath.Replace("'", "''");
                var escapedExePath = exePath.Replace("'", "''");
                // Wait-Process waits up to 15 seconds, and its timeout error is swallowed, so
                // deletion proceeds even if this process is still alive.
                var wizardScript = $"try {{ Wait-Process -Id {currentPid} -ErrorAction Stop -Timeout 15 }} catch {{}}; Start-Sleep -Milliseconds 500; $dbPath = '{escapedDbPath}'; Remove-Item -LiteralPath $dbPath, ($dbPath + '-shm'), ($dbPath + '-wal'), ($dbPath + '-journal') -Force -ErrorAction SilentlyContinue; Start-Sleep -Seconds 1; Start-Process -FilePath '{escapedExePath}'";
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = $"-WindowStyle Hidden -Command \"{wizardScript}\"",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    Process.Start(psi);
                }

                catch (Exception ex)
                {
                    Log.Error(ex, "Arka plan sihirbazı başlatılamadı.");
                }
            }

            // Shutdown is marshalled to the UI thread because this method may run on a worker
            // thread; Environment.Exit is used only when there is no WPF application.
            if (System.Windows.Application.Current is { Dispatcher: { } dispatcher })
            {
                dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown());
            }
            else
            {
                Environment.Exit(0);
            }
        }

    }
}
