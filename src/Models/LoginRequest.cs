using Newtonsoft.Json;

namespace GartaTro.UI.Models;

/// <summary>
/// Login Request (Masaüstü Uygulaması için - email ve password)
/// </summary>
public class LoginRequest
{
    /// <summary>
    /// Sent to the login endpoint as snake_case JSON through the JsonProperty names.
    /// </summary>
    [JsonProperty("email")]
    public string Email { get; set; } = string.Empty;

    [JsonProperty("password")]
    public string Password { get; set; } = string.Empty;

    [JsonProperty("device_id")]
    public string? DeviceId { get; set; }

    /// <summary>
    /// Defaults to "desktop" so the server can tell this client from web sign-ins.
    /// </summary>
    [JsonProperty("request_source")]
    public string RequestSource { get; set; } = "desktop"; // "desktop" | "web"
}
