/*
 * Checks an update server for a newer release, downloads the installer, verifies its SHA-256 hash,
 * then hands control to an external script while the app shuts down. CheckForUpdatesAsync turns
 * the server's JSON, in any of three accepted shapes, into a VersionCheckResponse. Its
 * LatestVersion can be passed to DownloadUpdateAsync. That method returns a verified installer
 * path, which is the input InstallUpdateAndHandoffAsync expects. All HTTP goes through one
 * HttpClient held for the object's lifetime; Dispose releases it only when this class created it.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using GartaTro.UI.Services.Security;
using Newtonsoft.Json;
using GartaTro.UI.Models;
using Serilog;
using System.IO;

namespace GartaTro.UI.Services.Update;

public class UpdateManager : IUpdateManager, IDisposable
{
    /// <summary>
    /// Shared by the version check and the download. Its default headers are set in the constructor
    /// and may be extended by CheckForUpdatesAsync.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor built the client itself. Dispose checks it so that a client
    /// passed in by the caller is left for the caller to dispose.
    /// </summary>
    private readonly bool _ownsHttpClient;
    private readonly IUpdateProcessHandoff _handoffService;
    private readonly IAppLifecycle _appLifecycle;
    private bool _disposed;
    /// <summary>
    /// Used both as the FileStream buffer size and as the size of the copy buffer in the download
    /// loop.
    /// </summary>
    private const int StreamBufferSize = 81920;

    /// <summary>
    /// Chains to the main constructor with a null client, so the class builds its own pinned client
    /// but uses the given handoff and lifecycle services.
    /// </summary>
    public UpdateManager(IUpdateProcessHandoff handoff, IAppLifecycle lifecycle) : this(null, handoff, lifecycle)
    {
    }

    /// <summary>
    /// Each argument is optional. A missing client is replaced by one built on the
    /// certificate-pinning handler with a 15-minute timeout, and missing services get their default
    /// implementations.
    /// </summary>
    public UpdateManager(HttpClient? httpClient = null, IUpdateProcessHandoff? handoff = null, IAppLifecycle? lifecycle = null)
    {
        if (httpClient is not null)
        {
            _httpClient = httpClient;
            _ownsHttpClient = false;
        }
        else
        {
            var handler = CertificatePinningService.CreateSecureHandler();
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(15)
            };
            // These headers are added only to a client built here; a client passed in keeps
            // whatever headers it already has.
            _httpClient.DefaultRequestHeaders.Add("User-Agent", $"{ApiConfiguration.ProductSlug}/{ApiConfiguration.CurrentVersion}");
            if (!string.IsNullOrEmpty(ApiConfiguration.ApiKey))
            {
                _httpClient.DefaultRequestHeaders.Add("X-API-Key", ApiConfiguration.ApiKey);
            }
            _ownsHttpClient = true;
        }

        _handoffService = handoff ?? new UpdateProcessHandoff();
        _appLifecycle = lifecycle ?? new AppLifecycle();
    }

    public async Task<VersionCheckResponse> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Adds the API key on each check if it is configured but not yet on the client. This
            // covers a caller-supplied client and a key that was empty when the constructor ran.
            // The Contains test keeps the header from being added twice.
            if (!string.IsNullOrEmpty(ApiConfiguration.ApiKey) && !_httpClient.DefaultRequestHeaders.Contains("X-API-Key"))
            {
                _httpClient.DefaultRequestHeaders.Add("X-API-Key", ApiConfiguration.ApiKey);
            }

            var url = $"{ApiConfiguration.BaseUrl}/api/updates/check?product={ApiConfiguration.ProductSlug}&currentVersion={ApiConfiguration.CurrentVersion}";
            Log.Information("Checking for updates at {Url}", url);

            // The linked source cancels when either the caller's token fires or 10 seconds pass.
            // This bounds the check far below the 15-minute client timeout used for downloads.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            linkedCts.CancelAfter(TimeSpan.FromSeconds(10));

            var response = await _httpClient.GetAsync(url, linkedCts.Token);

            Log.Debug("HTTP Response Status: {StatusCode}", response.StatusCode);
            response.EnsureSuccessStatusCode();

            var raw = await response.Content.ReadAsStringAsync(linkedCts.Token);
            Log.Debug("HTTP Response Body: {Content}", raw);
            // Bazi proxy'ler cevabin basina BOM/log karakteri ekliyor — JSON Parse basarisizligini onle.
            raw = UnwrapJson(raw);

            // With a dynamic target, Newtonsoft yields a JObject, so member access returns the
            // JSON property or null when it is absent. That lets the checks below pick the
            // response shape.
            dynamic? root = JsonConvert.DeserializeObject<dynamic>(raw);

            // Duz yapi: surum alanlari dogrudan kok nesnede.
            if (root is not null && root.Id is not null && root.Version is not null)
            {
                // Flat shape: the version fields sit on the root. Here the update flag is worked
                // out locally from the version numbers rather than taken from the server.
                Log.Information("Envelope yok, plain JSON parse ediliyor.");
                var rawId = root.Id;
                var rawVersion = root.Version;
                var rawReleasedAt = root.ReleasedAt;
                // A top-level DownloadUrl wins; otherwise a nested Package.Url is used, and the
                // value is empty if neither exists. FileHash and FileSize below follow the same
                // order, with size defaulting to 0.
                string downloadUrl = root.DownloadUrl?.ToString() ?? root.Package?.Url?.ToString() ?? string.Empty;
                string fileHash = root.FileHash?.ToString() ?? root.Package?.Hash?.ToString() ?? string.Empty;
                long fileSize = root.FileSize != null
                    ? (long)root.FileSize
                    : (root.Package?.FileSize != null ? (long)root.Package.FileSize : 0L);

                var fallbackVersion = new VersionInfo
                {
                    Id = rawId is int intId ? intId : (int)rawId,
                    Version = rawVersion?.ToString() ?? string.Empty,
                    BuildNumber = root.BuildNumber != null ? (int)root.BuildNumber : 0,
                    ReleaseNotes = root.ReleaseNotes?.ToString() ?? string.Empty,
                    DownloadUrl = downloadUrl,
                    FileSize = fileSize,
                    FileHash = fileHash,
                    IsMandatory = root.IsMandatory != null && ((int)root.IsMandatory == 1 || (bool)root.IsMandatory),
                    ReleasedAt = rawReleasedAt != null ? DateTime.Parse(rawReleasedAt.ToString() ?? string.Empty) : DateTime.Now
                };

                // IsNewer takes the running version first and the server's version second. For
                // example, running 1.2.9 against a server at 1.2.10 gives true.
                var updateAvailable = IsNewer(ApiConfiguration.CurrentVersion, fallbackVersion.Version);
                return new VersionCheckResponse
                {
                    Success = true,
                    Data = new VersionCheckData
                    {
                        UpdateAvailable = updateAvailable,
                        LatestVersion = fallbackVersion,
                        Message = updateAvailable ? "Yeni bir surum mevcut: " + fallbackVersion.Version : "Uygulamaniz guncel durumda."
                    }
                };
            }

            // Zarf yapisi: { data: { UpdateAvailable, LatestVersion: {...} } }
            if (root?.data?.LatestVersion != null)
            {
                // Envelope shape: the server itself states whether an update is available. The
                // flag defaults to false when UpdateAvailable is missing.
                Log.Information("LatestVersion nesnesi bulundu, versiyon parse ediliyor...");
                var latestDyn = root.data.LatestVersion;
                bool updateAvailable = false;

                if (root.data.UpdateAvailable != null)
                {
                    // If the value is not a CLR bool, its text form is parsed instead; text that
                    // bool.TryParse rejects leaves the flag false.
                    if (root.data.UpdateAvailable is bool flag)
                    {
                        updateAvailable = flag;
                    }
                    else
                    {
                        bool.TryParse(root.data.UpdateAvailable.ToString(), out updateAvailable);
                    }
                }

                string downloadUrl = latestDyn.DownloadUrl?.ToString() ?? latestDyn.Package?.Url?.ToString() ?? string.Empty;
                string fileHash = latestDyn.FileHash?.ToString() ?? latestDyn.Package?.Hash?.ToString() ?? string.Empty;
                long fileSize = latestDyn.FileSize != null
                    ? (long)latestDyn.FileSize
                    : (latestDyn.Package?.FileSize != null ? (long)latestDyn.Package.FileSize : 0L);

                // ReleasedAt falls back to the local current time when the server sends none, as
                // in the flat branch.
                var latest = new VersionInfo
                {
                    Id = latestDyn.Id ?? 0,
                    Version = (string)latestDyn.Version,
                    BuildNumber = latestDyn.BuildNumber ?? 0,
                    ReleaseNotes = latestDyn.ReleaseNotes?.ToString() ?? string.Empty,
                    DownloadUrl = downloadUrl,
                    FileSize = fileSize,
                    FileHash = fileHash,
                    IsMandatory = latestDyn.IsMandatory == true || latestDyn.IsMandatory == 1,
                    ReleasedAt = latestDyn.ReleasedAt != null ? DateTime.Parse(latestDyn.ReleasedAt.ToString()) : DateTime.Now
                };

                return new VersionCheckResponse
                {
                    Success = true,
                    Data = new VersionCheckData
                    {
                        UpdateAvailable = updateAvailable,
                        LatestVersion = latest,
                        Message = updateAvailable ? "Yeni bir surum mevcut: " + latest.Version : "Uygulamaniz guncel durumda."
                    }
                };
            }

            // Third shape: the body is mapped directly onto VersionCheckResponse. Only a
            // JsonSerializationException is turned into a success response with no update; other
            // failures reach the outer handlers.
            try
            {
                return JsonConvert.DeserializeObject<VersionCheckResponse>(raw)!;
            }
            catch (JsonSerializationException jsonEx)
            {
                Log.Warning(jsonEx, "Update response could not be mapped: {Content}", raw.Substring(0, Math.Min(300, raw.Length)));
                return new VersionCheckResponse
                {
                    Success = true,
                    Data = new VersionCheckData { UpdateAvailable = false, LatestVersion = null, Message = "Yanit bos alan atladi." }
                };
            }
        }
        catch (HttpRequestException httpEx)
        {
            // Both handlers rethrow as a plain Exception with the same message prefix and the
            // original as InnerException. That includes cancellation and the 10-second limit,
            // since those exceptions derive from Exception too.
            Log.Error(httpEx, "HTTP request to update server failed (StatusCode: {StatusCode})", httpEx.StatusCode);
            throw new Exception($"Sunucuya baglanilamadi: {httpEx.Message}", httpEx);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unexpected error during update check");
            throw new Exception($"Sunucuya baglanilamadi: {ex.Message}", ex);
        }
    }

    public async Task<string> DownloadUpdateAsync(VersionInfo versionInfo, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // Checks that the release carries both a URL and an expected hash, because the string
        // overload refuses to download without a hash to verify against.
        ArgumentNullException.ThrowIfNull(versionInfo);

        if (string.IsNullOrWhiteSpace(versionInfo.DownloadUrl))
        {
            throw new ArgumentException("DownloadUrl bos olamaz.", nameof(versionInfo));
        }

        if (string.IsNullOrWhiteSpace(versionInfo.FileHash))
        {
            throw new ArgumentException("FileHash bos olamaz.", nameof(versionInfo));
        }

        return await DownloadUpdateAsync(versionInfo.DownloadUrl, versionInfo.FileHash, progress, cancellationToken);
    }

    /// <summary>
    /// Streams the file to a unique temp path and reports progress. It then verifies the SHA-256
    /// hash and renames the file to its installer name. Any failure or cancellation removes the
    /// partial file and rethrows.
    /// </summary>
    public async Task<string> DownloadUpdateAsync(string downloadUrl, string expectedHash, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            throw new ArgumentException("downloadUrl bos olamaz.", nameof(downloadUrl));
        }

        if (string.IsNullOrWhiteSpace(expectedHash))
        {
            throw new ArgumentException("expectedHash bos olamaz.", nameof(expectedHash));
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Each attempt gets its own file, for example update-<32 hex digits>.exe.download in a
        // product-named folder under the temp directory. A partial download never carries an .exe
        // extension.
        var targetDirectory = Path.Combine(Path.GetTempPath(), ApiConfiguration.ProductSlug);
        Directory.CreateDirectory(targetDirectory);
        var tempPath = Path.Combine(targetDirectory, $"update-{Guid.NewGuid():N}.exe.download");

        Log.Information("Downloading update from {DownloadUrl} to {TempPath}", downloadUrl, tempPath);
        // Set only after the rename succeeds; the finally block deletes the temp file whenever it
        // is still false.
        var completed = false;

        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is read as a stream
            // instead of being buffered in memory first.
            using var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            // A missing Content-Length gives -1. In that case no percentages are reported after
            // the initial 0, and no final 100 is sent.
            var totalBytes = response.Content.Headers.ContentLength ?? -1L;
            long downloadedBytes = 0;
            double lastReportedPercent = -1;
            var speedStopwatch = Stopwatch.StartNew();

            progress?.Report(0);
            lastReportedPercent = 0;

            await using (var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, StreamBufferSize, useAsync: true))
            {
                var buffer = new byte[StreamBufferSize];
                int bytesRead;

                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    downloadedBytes += bytesRead;

                    if (totalBytes > 0 && progress is not null)
                    {
                        var percent = Math.Clamp((downloadedBytes / (double)totalBytes) * 100d, 0d, 100d);
                        // Throttles reports by firing on a rise of at least half a point, on 100
                        // ms since the last report, or at the last byte. With a 1,000,000-byte
                        // file, each full 81,920-byte chunk adds about 8.2 points and so reports
                        // every time. Small chunks report less often.
                        if (percent - lastReportedPercent >= 0.5 || speedStopwatch.ElapsedMilliseconds >= 100 || downloadedBytes == totalBytes)
                        {
                            progress.Report(percent);
                            lastReportedPercent = percent;
                            speedStopwatch.Restart();
                        }
                    }
                }

                await fileStream.FlushAsync(cancellationToken);
            }

            // Sends a closing 100 when the throttled loop stopped short of it, for example when
            // the body was shorter than Content-Length.
            if (totalBytes > 0 && progress is not null && lastReportedPercent < 100)
            {
                progress.Report(100);
            }

            Log.Information("Update download completed ({Bytes} bytes)", downloadedBytes);

            // A false result also covers a hash that could not be computed. The hash is recomputed
            // so the log and the exception can show the actual value; the finally block then
            // deletes the file.
            if (!await VerifyFileHashAsync(tempPath, expectedHash, cancellationToken))
            {
                var computedHash = await ComputeFileHashAsync(tempPath, cancellationToken);
                Log.Error("Downloaded update hash mismatch. Expected={ExpectedHash}, Actual={ActualHash}", expectedHash, computedHash);
                throw new UpdateHashMismatchException(expectedHash, computedHash, tempPath);
            }

            Log.Information("Update hash verified successfully: {Hash}", expectedHash);
            // Once verified, the file gets its .exe name so the handoff can run it as the installer.
            var installerPath = Path.ChangeExtension(tempPath, null);
            File.Move(tempPath, installerPath);
            completed = true;
            return installerPath;
        }
        catch (OperationCanceledException)
        {
            Log.Warning("Update download was cancelled");
            throw;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Update download failed");
            throw;
        }
        finally
        {
            if (!completed)
            {
                Log.Information("Cleaning up temp update file after unsuccessful update attempt: {TempPath}", tempPath);
                DeleteTempFileSilently(tempPath);
            }
        }
    }

    /// <summary>
    /// Never throws on bad input. A blank or missing path, a blank expected hash, or any error
    /// while hashing (cancellation included) all yield false. Otherwise the lowercase hex digest is
    /// compared with the normalized expected hash, ignoring case.
    /// </summary>
    public async Task<bool> VerifyFileHashAsync(string filePath, string expectedHash, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(expectedHash))
        {
            return false;
        }

        try
        {
            var computedHash = await ComputeFileHashAsync(filePath, cancellationToken);
            var normalizedExpected = NormalizeExpectedHash(expectedHash);
            return string.Equals(computedHash, normalizedExpected, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to verify hash for downloaded update: {FilePath}", filePath);
            return false;
        }
    }

    /// <summary>
    /// Blocking twin of VerifyFileHashAsync, with the same false-on-failure rules.
    /// </summary>
    public bool VerifyFileHash(string filePath, string expectedHash)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(expectedHash))
        {
            return false;
        }

        try
        {
            var computedHash = ComputeFileHash(filePath);
            var normalizedExpected = NormalizeExpectedHash(expectedHash);
            return string.Equals(computedHash, normalizedExpected, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to verify hash for downloaded update: {FilePath}", filePath);
            return false;
        }
    }

    /// <summary>
    /// Returns the SHA-256 digest as 64 lowercase hex characters, matching the form
    /// NormalizeExpectedHash produces. The file is opened with FileShare.Read, so other readers are
    /// allowed but writers are not.
    /// </summary>
    public async Task<string> ComputeFileHashAsync(string filePath, CancellationToken cancellationToken = default)
    {
        await using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, StreamBufferSize, useAsync: true);
        var hash = await SHA256.HashDataAsync(fileStream, cancellationToken);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public string ComputeFileHash(string filePath)
    {
        using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, StreamBufferSize);
        var hash = SHA256.HashData(fileStream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Requires an existing installer file and throws FileNotFoundException otherwise. It generates
    /// and launches the handoff script, and only after a successful launch asks the app to shut
    /// down. A launch that fails returns false and leaves the app running.
    /// </summary>
    public async Task<bool> InstallUpdateAndHandoffAsync(string installerPath)
    {
        if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
        {
            Log.Error("Update installer path is invalid or file missing: {InstallerPath}", installerPath);
            throw new FileNotFoundException("Yuklenen guncelleme paketi bulunamadi.", installerPath);
        }

        try
        {
            var processId = Environment.ProcessId;
            // Falls back to GartaTro.exe in the app's base folder when the runtime cannot report
            // the process path.
            var appPath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "GartaTro.exe");
            // Rollback backups go in a rollback folder beside the installer. The temp product
            // folder is used only when the installer path has no directory part.
            var backupRoot = Path.Combine(Path.GetDirectoryName(installerPath) ?? Path.Combine(Path.GetTempPath(), ApiConfiguration.ProductSlug), "rollback");

            Log.Information("Applying update from {InstallerPath}, waiting for ProcessId={ProcessId}, target app={AppPath}", installerPath, processId, appPath);

            // The script gets this process's id along with the paths it needs.
            var scriptPath = _handoffService.GenerateHandoffScript(installerPath, processId, appPath, backupRoot);
            if (!_handoffService.LaunchHandoff(scriptPath))
            {
                Log.Warning("Update handoff script could not be launched.");
                return false;
            }

            // Shutdown comes last, so the script has already started before this process begins to
            // exit.
            _appLifecycle.ShutdownForUpdate();
            return await Task.FromResult(true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Update installation/handoff failed, message: {Error}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// UseShellExecute makes the operating system open the URL with its default handler, normally
    /// the browser, instead of treating it as an executable path.
    /// </summary>
    public static void OpenDownloadPage(string downloadUrl)
    {
        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            throw new ArgumentException("DownloadUrl boş olamaz.", nameof(downloadUrl));
        }

        Log.Information("Opening download URL in browser: {DownloadUrl}", downloadUrl);

        Process.Start(new ProcessStartInfo
        {
            FileName = downloadUrl,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Trims the input, strips an optional sha256: or sha256= prefix (both seven characters), and
    /// lowercases the rest. For example, "  SHA256:ABCD  " becomes "abcd". A blank input becomes an
    /// empty string.
    /// </summary>
    private static string NormalizeExpectedHash(string expectedHash)
    {
        if (string.IsNullOrWhiteSpace(expectedHash))
        {
            return string.Empty;
        }

        var normalized = expectedHash.Trim();

        if (normalized.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[7..].Trim();
        }
        else if (normalized.StartsWith("sha256=", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[7..].Trim();
        }

        return normalized.ToLowerInvariant();
    }

    /// <summary>
    /// Swallows and logs any delete error. It runs inside a finally block, where a new exception
    /// would replace the one already being thrown.
    /// </summary>
    private static void DeleteTempFileSilently(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to delete temp file: {TempPath}", path);
        }
    }

    // Response gövde temizligi: JSON'dan önce gelen BOM/log karakterlerini atla.
    private static string UnwrapJson(string json)
    {
        // Anything before the first { or [ is dropped. For example, "OK {\"a\":1}" has its start
        // at index 3 and becomes "{\"a\":1}". Text that starts with a bracket, or contains none,
        // is returned unchanged.
        if (string.IsNullOrWhiteSpace(json))
            return json;

        try
        {
            int jsonStart = json.IndexOfAny(new char[] { '{', '[' });
            if (jsonStart > 0)
                return json.Substring(jsonStart);
            return json;
        }
        catch
        {
            return json;
        }
    }

    /// <summary>
    /// Compares as System.Version when both strings parse, so 1.2.10 is newer than 1.2.9. Otherwise
    /// it falls back to an ordinal string compare. For example, current "2.0.0-beta" fails to
    /// parse, and "2.0.1" then wins because '1' sorts after '0' at the fifth character.
    /// </summary>
    private static bool IsNewer(string currentVersion, string serverVersion)
    {
        try
        {
            var current = new Version(currentVersion);
            var server = new Version(serverVersion);
            return server > current;
        }
        catch
        {
            // Legacy versions may be semantic strings; fallback to ordinal compare.
            return string.Compare(serverVersion, currentVersion, StringComparison.Ordinal) > 0;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The _disposed flag makes repeat calls do nothing. Only a client this class created is
    /// disposed, and only on the explicit Dispose path.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing && _ownsHttpClient)
            {
                _httpClient?.Dispose();
            }

            _disposed = true;
        }
    }
}
