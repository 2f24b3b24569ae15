// Stand-in for the product's web API, so that the client's licence gate, activation and update check
// run against this machine. It listens on http://127.0.0.1:<port>/ only and answers at the paths the
// client really requests (ApiClient joins "api/activation/…" onto a base URL without a trailing
// slash, so with ".../api/v1" the requests arrive at /api/api/activation/…; UpdateManager requests
// <base>/api/updates/check):
// - POST …/api/activation/verify and …/api/activation/check: always refused, since this stand-in
//   issues no licence: status 200, {"success": false, "message", "error": {"code", "message"}}, the
//   shape the client parses. A body without activation_code or hardware_id gets status 400.
// - GET …/api/updates/check?product=…&currentVersion=x.y.z: answered from the release folder it was
//   given, one sub-folder per version holding the package (e.g. releases/2.0.0/setup.exe): the highest
//   version, whether it is newer than currentVersion, the package's SHA-256 and size, and a download
//   URL that this stand-in serves (GET /downloads/<version>/<file>).
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WebApiStandIn;

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _releaseFolder;

    public StandInServer(int port, string releaseFolder)
    {
        BaseAddress = $"http://127.0.0.1:{port}";
        _releaseFolder = Path.GetFullPath(releaseFolder);
        _listener.Prefixes.Add(BaseAddress + "/");
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public string BaseAddress { get; }

    public void Dispose() => _listener.Close();

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var method = context.Request.HttpMethod;
        var path = context.Request.Url!.AbsolutePath;
        Console.WriteLine($"{method} {context.Request.Url.PathAndQuery}");
        try
        {
            if (method == "POST" && (path.EndsWith("/api/activation/verify") || path.EndsWith("/api/activation/check")))
                RefuseLicence(context);
            else if (method == "GET" && path.EndsWith("/api/updates/check"))
                AnswerUpdateCheck(context, context.Request.QueryString["currentVersion"]);
            else if (method == "GET" && path.StartsWith("/downloads/"))
                ServeDownload(context, Uri.UnescapeDataString(path["/downloads/".Length..]));
            else
                SendError(context, 404, "NOT_FOUND", "No such endpoint: " + method + " " + path);
        }
        catch (Exception ex)
        {
            SendError(context, 500, "SERVER_ERROR", ex.Message);
        }
    }

    private static void RefuseLicence(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream);
        var body = JsonNode.Parse(reader.ReadToEnd());
        if (string.IsNullOrWhiteSpace((string?)body?["activation_code"]) || string.IsNullOrWhiteSpace((string?)body?["hardware_id"]))
        {
            SendError(context, 400, "VALIDATION_ERROR", "activation_code and hardware_id are required");
            return;
        }

        SendError(context, 200, "INVALID_CODE", "Invalid activation code");
    }

    private void AnswerUpdateCheck(HttpListenerContext context, string? currentVersion)
    {
        if (!Version.TryParse(currentVersion, out var current))
        {
            SendError(context, 400, "VALIDATION_ERROR", "currentVersion must be a version such as 1.2.3");
            return;
        }

        Version? latest = null;
        string? package = null;
        foreach (var folder in Directory.Exists(_releaseFolder) ? Directory.GetDirectories(_releaseFolder) : [])
        {
            var file = Directory.GetFiles(folder).Order(StringComparer.Ordinal).FirstOrDefault();
            if (file != null && Version.TryParse(Path.GetFileName(folder), out var version) && (latest == null || version > latest))
            {
                latest = version;
                package = file;
            }
        }

        if (latest == null || package == null)
        {
            SendError(context, 404, "NO_RELEASE", "No release in " + _releaseFolder);
            return;
        }

        string hash;
        using (var stream = File.OpenRead(package))
        {
            hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }

        Send(context, 200, new
        {
            success = true,
            data = new
            {
                UpdateAvailable = latest > current,
                LatestVersion = new
                {
                    Version = latest.ToString(),
                    DownloadUrl = $"{BaseAddress}/downloads/{latest}/{Uri.EscapeDataString(Path.GetFileName(package))}",
                    FileHash = hash,
                    FileSize = new FileInfo(package).Length,
                    IsMandatory = false,
                    ReleasedAt = File.GetLastWriteTimeUtc(package)
                }
            }
        });
    }

    private void ServeDownload(HttpListenerContext context, string relativePath)
    {
        var file = Path.GetFullPath(Path.Combine(_releaseFolder, relativePath));
        if (!file.StartsWith(_releaseFolder + Path.DirectorySeparatorChar) || !File.Exists(file))
        {
            SendError(context, 404, "NOT_FOUND", "No such file: " + relativePath);
            return;
        }

        using var stream = File.OpenRead(file);
        context.Response.ContentType = "application/octet-stream";
        context.Response.ContentLength64 = stream.Length;
        stream.CopyTo(context.Response.OutputStream);
        context.Response.Close();
    }

    private static void SendError(HttpListenerContext context, int status, string code, string message) =>
        Send(context, status, new { success = false, message, error = new { code, message } });

    private static void Send(HttpListenerContext context, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
}
