/*
 * One license as returned with a user, with computed checks on its status text and its expiry
 * date.
 */
using System;
using Newtonsoft.Json;

namespace GartaTro.UI.Models;

/// <summary>
/// Kullanıcı lisans modeli
/// </summary>
public class UserLicense
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("license_key")]
    public string LicenseKey { get; set; } = string.Empty;

    [JsonProperty("product_name")]
    public string ProductName { get; set; } = string.Empty;

    [JsonProperty("status")]
    public string Status { get; set; } = string.Empty; // "active", "expired", "suspended"

    [JsonProperty("expires_at")]
    public DateTime? ExpiresAt { get; set; }

    // Helper properties
    public bool IsActive => Status?.ToLower() == "active";
    /// <summary>
    /// Compares against local time, and a license without an expiry date never counts as expired.
    /// It ignores Status, so a license can be active and past its date at once.
    /// </summary>
    public bool IsExpired => ExpiresAt.HasValue && ExpiresAt.Value < DateTime.Now;
}
