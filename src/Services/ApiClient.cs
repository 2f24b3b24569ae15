/*
 * Sends JSON requests to the configured API server through one HttpClient set up in the
 * constructor. The client uses the base address, timeout and default headers from
 * ApiConfiguration, and its handler comes from CertificatePinningService unless a caller supplies
 * one. The device ID is taken from HardwareIdService at construction, and
 * SetAuthToken/ClearAuthToken change the shared Authorization header for every later request. GET,
 * POST and PUT deserialize the body only on a success status and return default otherwise. Every
 * request method logs exceptions and rethrows them.
 */
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Serilog;
using GartaTro.UI.Services.Security;
using GartaTro.UI.Services.Activation;

namespace GartaTro.UI.Services;

/// <summary>
/// API istemcisi - Sunucu ile iletişim için
/// </summary>
public class ApiClient : IDisposable
{
    /// <summary>
    /// One HttpClient is created per instance. Its DefaultRequestHeaders are sent with every
    /// request made through it, so header changes made here affect all later calls.
    /// </summary>
    private readonly HttpClient _httpClient;
    private string? _authToken;
    /// <summary>
    /// Filled by both constructors from HardwareIdService and cleared by ClearDeviceId.
    /// AddDeviceIdToUrl reads it.
    /// </summary>
    private string? _deviceId;

    public ApiClient()
    {
        // Certificate pinning ile güvenli handler oluştur
        var handler = CertificatePinningService.CreateSecureHandler();

        _httpClient = new HttpClient(handler)
        {
            BaseAddress = new Uri(ApiConfiguration.BaseUrl),
            Timeout = TimeSpan.FromSeconds(ApiConfiguration.TimeoutSeconds)
        };

        _httpClient.DefaultRequestHeaders.Add("User-Agent", "GartaTro/" + ApiConfiguration.CurrentVersion);
        _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

        // API key varsa ekle
        if (!string.IsNullOrEmpty(ApiConfiguration.ApiKey))
        {
            // The header is added only when ApiConfiguration.ApiKey is non-empty, so a blank key
            // sends no X-Api-Key at all.
            _httpClient.DefaultRequestHeaders.Add("X-Api-Key", ApiConfiguration.ApiKey);
        }

        // Device ID'yi otomatik olarak al ve ayarla
        SetDeviceId(HardwareIdService.GetHardwareId());
    }

    /// <summary>
    /// Passing null here falls back to the same pinned handler as the parameterless constructor.
    /// After that, setup is identical.
    /// </summary>
    public ApiClient(HttpMessageHandler customHandler)
    {
        // Custom handler varsa onu kullan, yoksa güvenli handler oluştur
        var handler = customHandler ?? CertificatePinningService.CreateSecureHandler();

        _httpClient = new HttpClient(handler)
        {
            BaseAddress = new Uri(ApiConfiguration.BaseUrl),
            Timeout = TimeSpan.FromSeconds(ApiConfiguration.TimeoutSeconds)
        };

        _httpClient.DefaultRequestHeaders.Add("User-Agent", "GartaTro/" + ApiConfiguration.CurrentVersion);
        _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

        // API key varsa ekle
        if (!string.IsNullOrEmpty(ApiConfiguration.ApiKey))
        {
            _httpClient.DefaultRequestHeaders.Add("X-Api-Key", ApiConfiguration.ApiKey);
        }

        // Device ID'yi otomatik olarak al ve ayarla
        SetDeviceId(HardwareIdService.GetHardwareId());
    }

    /// <summary>
    /// Device ID'yi ayarla (activation için)
    /// </summary>
    public void SetDeviceId(string deviceId)
    {
        _deviceId = deviceId;
        // Logs at most the first 8 characters. A 32-character ID logs 8 characters plus "...", and
        // a 5-character ID logs all 5 because Math.Min caps the length. A null ID logs just "...".
        Log.Debug("Device ID set: {DeviceId}", deviceId?.Substring(0, Math.Min(8, deviceId?.Length ?? 0)) + "...");
    }

    /// <summary>
    /// Authentication token ayarla
    /// </summary>
    public void SetAuthToken(string token)
    {
        _authToken = token;
        // The old value is removed first because Add does not replace an existing Authorization
        // value.
        _httpClient.DefaultRequestHeaders.Remove("Authorization");
        _httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
        Log.Debug("Auth token set");
    }

    /// <summary>
    /// Authentication token temizle
    /// </summary>
    public void ClearAuthToken()
    {
        _authToken = null;
        _httpClient.DefaultRequestHeaders.Remove("Authorization");
        Log.Debug("Auth token cleared");
    }

    /// <summary>
    /// Device ID'yi temizle (restore işlemi sonrası)
    /// </summary>
    public void ClearDeviceId()
    {
        _deviceId = null;
        Log.Debug("Device ID cleared");
    }

    /// <summary>
    /// URL'e device_id parametresi ekle (varsa)
    /// </summary>
    private string AddDeviceIdToUrl(string url)
    {
        // A null or empty device ID leaves the URL unchanged.
        if (string.IsNullOrEmpty(_deviceId))
            return url;

        // With "status" this gives "status?device_id=…", and with "status?x=1" it gives
        // "status?x=1&device_id=…". EscapeDataString percent-encodes the ID so it cannot break the
        // query string.
        var separator = url.Contains("?") ? "&" : "?";
        return url + separator + "device_id=" + Uri.EscapeDataString(_deviceId);
    }

    /// <summary>
    /// API'den GET isteği
    /// </summary>
    public async Task<T?> GetAsync<T>(string endpoint, CancellationToken cancellationToken = default)
    {
        try
        {
            Log.Debug("API GET: {Endpoint}", endpoint);
            // A relative endpoint is resolved against BaseAddress, and the request uses the
            // Timeout set in the constructor.
            var response = await _httpClient.GetAsync(endpoint, cancellationToken);
            // The body is read before the status is checked so that it can be logged for failed
            // responses as well.
            var content = await response.Content.ReadAsStringAsync(cancellationToken);

            Log.Debug("API Response: {StatusCode} - {Content}", response.StatusCode, content);

            if (response.IsSuccessStatusCode)
            {
                // A JSON body of "null" deserializes to null. Because of this, and because
                // failures also return default, the return value alone does not show whether the
                // request succeeded.
                return JsonConvert.DeserializeObject<T>(content);
            }

            Log.Warning("API GET failed: {StatusCode}", response.StatusCode);
            return default;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "API GET exception: {Endpoint}", endpoint);
            // Rethrowing with throw keeps the original stack trace. A timeout or cancellation
            // reaches the caller here as an exception, while an HTTP error status does not.
            throw;
        }
    }

    /// <summary>
    /// API'ye POST isteği
    /// </summary>
    public async Task<TResponse?> PostAsync<TRequest, TResponse>(string endpoint, TRequest data, CancellationToken cancellationToken = default)
    {
        try
        {
            // Uses Newtonsoft's default settings. A null data value serializes to the literal
            // "null".
            var json = JsonConvert.SerializeObject(data);
            Log.Debug("API POST: {Endpoint} - {Json}", endpoint, json);

            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(endpoint, content, cancellationToken);
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            Log.Debug("API POST Response: {StatusCode}", response.StatusCode);

            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<TResponse>(responseContent);
            }

            Log.Warning("API POST failed: {StatusCode}", response.StatusCode);
            return default;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "API POST exception: {Endpoint}", endpoint);
            throw;
        }
    }

    /// <summary>
    /// API'ye PUT isteği
    /// </summary>
    public async Task<TResponse?> PutAsync<TRequest, TResponse>(string endpoint, TRequest data, CancellationToken cancellationToken = default)
    {
        try
        {
            var json = JsonConvert.SerializeObject(data);
            Log.Debug("API PUT: {Endpoint} - {Json}", endpoint, json);

            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _httpClient.PutAsync(endpoint, content, cancellationToken);
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            Log.Debug("API PUT Response: {StatusCode}", response.StatusCode);

            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<TResponse>(responseContent);
            }

            Log.Warning("API PUT failed: {StatusCode}", response.StatusCode);
            return default;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "API PUT exception: {Endpoint}", endpoint);
            throw;
        }
    }

    /// <summary>
    /// API'den DELETE isteği
    /// </summary>
    public async Task<bool> DeleteAsync(string endpoint, CancellationToken cancellationToken = default)
    {
        try
        {
            Log.Debug("API DELETE: {Endpoint}", endpoint);
            var response = await _httpClient.DeleteAsync(endpoint, cancellationToken);
            Log.Debug("API DELETE Response: {StatusCode}", response.StatusCode);
            // No body is read here: the caller gets only whether the status was in the success
            // range.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "API DELETE exception: {Endpoint}", endpoint);
            throw;
        }
    }

    public void Dispose()
    {
        // Disposing the HttpClient also disposes the handler it was built with, including a
        // caller-supplied one, so the instance cannot be reused afterwards.
        _httpClient?.Dispose();
    }
}
