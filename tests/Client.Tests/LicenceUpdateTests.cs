using System.Net;
using System.Net.Sockets;
using GartaTro.UI.Models;
using GartaTro.UI.Services;
using GartaTro.UI.Services.Activation;
using GartaTro.UI.Services.Security;
using GartaTro.UI.Services.Update;
using WebApiStandIn;
using Xunit;

namespace GartaTro.UI.Tests;

/// <summary>
/// Licence gate, activation and update check against the web API stand-in (stubs/WebApi), started
/// here on 127.0.0.1 on a free port; the test points ApiConfiguration.BaseUrl/ApiKey at it and puts the
/// old values back afterwards. The licence file goes to a temp
/// folder (ApplicationData follows XDG_CONFIG_HOME on Linux).
/// </summary>
public sealed class LicenceUpdateTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"hts-api-{Guid.NewGuid():N}");
    private readonly StandInServer _server;
    private readonly string _oldBaseUrl = ApiConfiguration.BaseUrl;
    private readonly string _oldApiKey = ApiConfiguration.ApiKey;

    public LicenceUpdateTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_root, "config")).FullName);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new StandInServer(port, Path.Combine(_root, "releases"));

        ApiConfiguration.BaseUrl = _server.BaseAddress + "/api/v1";
        ApiConfiguration.ApiKey = "local-test-key";
        Assert.StartsWith(_root, ApiConfiguration.ActivationFilePath);
    }

    public void Dispose()
    {
        ApiConfiguration.BaseUrl = _oldBaseUrl;
        ApiConfiguration.ApiKey = _oldApiKey;
        _server.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task Activation_IsRefused_NothingIsStored_AndTheGateSaysNotActivated()
    {
        using var api = new ApiClient();
        var manager = new ActivationManager(api);

        // As ActivationViewModel.ActivateAsync calls it.
        var response = await manager.VerifyOnlineAsync("ABCD-1234-EFGH", HardwareIdService.GetHardwareId());

        Assert.NotNull(response);
        Assert.False(response!.Success);
        Assert.StartsWith("⚠️ Geçersiz aktivasyon kodu.", ActivationManager.GetActivationErrorMessage(response));
        Assert.False(File.Exists(ApiConfiguration.ActivationFilePath));

        var (isValid, message) = await manager.CheckActivationAsync();
        Assert.False(isValid);
        Assert.StartsWith("⚠️ Aktivasyon bulunamadı.", message);
    }

    [Fact]
    public async Task StoredLicence_IsEncrypted_StillRefusedByTheCheck_AndAnAlteredFileIsNotForThisDevice()
    {
        using var api = new ApiClient();
        var manager = new ActivationManager(api);
        var path = ApiConfiguration.ActivationFilePath;
        var info = new ActivationInfo
        {
            ActivationCode = "ABCD-1234-EFGH",
            HardwareId = HardwareIdService.GetHardwareId(),
            ActivatedAt = DateTime.Now,
            LastOnlineCheck = DateTime.Now
        };

        Assert.True(ActivationManager.SaveActivation(info));
        Assert.DoesNotContain("ABCD-1234-EFGH", File.ReadAllText(path));
        Assert.Equal("ABCD-1234-EFGH", ActivationManager.LoadActivation(out var status)?.ActivationCode);
        Assert.Equal(LicenseValidationStatus.Success, status);

        var (isValid, message) = await manager.CheckActivationAsync();
        Assert.False(isValid);
        Assert.Equal("⚠️ Invalid activation code", message);

        var bytes = File.ReadAllBytes(path);
        bytes[^1] ^= 1;
        File.WriteAllBytes(path, bytes);
        Assert.Null(ActivationManager.LoadActivation(out status));
        Assert.Equal(LicenseValidationStatus.DecryptionFailed, status);
        (isValid, message) = await manager.CheckActivationAsync();
        Assert.False(isValid);
        Assert.StartsWith("⚠️ Lisans bu cihaz için geçerli değil.", message);
    }

    [Fact]
    public async Task UpdateCheck_FindsTheNewerRelease_AndItsDownloadIsAccepted()
    {
        var package = WriteRelease("2.0.0", "setup.exe", 200_000);
        WriteRelease("0.9.0", "setup.exe", 10);
        using var updates = new UpdateManager(null, null, null);

        var check = await updates.CheckForUpdatesAsync();

        Assert.True(check.Data!.UpdateAvailable);
        var latest = check.Data.LatestVersion!;
        Assert.Equal("2.0.0", latest.Version);

        // As UpdateDialogViewModel.StartDownloadAsync calls it.
        var saved = await updates.DownloadUpdateAsync(latest.DownloadUrl, latest.FileHash, new Progress<double>(), CancellationToken.None);
        try
        {
            Assert.Equal(package, File.ReadAllBytes(saved));
        }
        finally
        {
            File.Delete(saved);
        }
    }

    [Fact]
    public async Task ADownloadWhoseHashDiffers_RaisesUpdateHashMismatch_AndIsDeleted()
    {
        WriteRelease("2.0.0", "setup.exe", 5_000);
        using var updates = new UpdateManager(null, null, null);
        var latest = (await updates.CheckForUpdatesAsync()).Data!.LatestVersion!;
        WriteRelease("2.0.0", "setup.exe", 5_001);

        var ex = await Assert.ThrowsAsync<UpdateHashMismatchException>(() =>
            updates.DownloadUpdateAsync(latest.DownloadUrl, latest.FileHash, new Progress<double>(), CancellationToken.None));

        Assert.Equal(latest.FileHash, ex.ExpectedHash);
        Assert.NotEqual(ex.ExpectedHash, ex.ActualHash);
        // UpdateDialogViewModel shows its security error for an InvalidOperationException naming the hash.
        Assert.Contains("hash", ex.Message);
        Assert.False(File.Exists(ex.FilePath));
    }

    private byte[] WriteRelease(string version, string fileName, int size)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "releases", version));
        var bytes = new byte[size];
        new Random(size).NextBytes(bytes);
        File.WriteAllBytes(Path.Combine(folder.FullName, fileName), bytes);
        return bytes;
    }
}
