/*
 * Deserialization target for the user object in a login response, including the licenses attached
 * to the account.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GartaTro.UI.Models;

/// <summary>
/// Kullanıcı modeli (desktop_users tablosu)
/// </summary>
public class User
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("email")]
    public string Email { get; set; } = string.Empty;

    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("phone")]
    public string? Phone { get; set; }

    /// <summary>
    /// Free text, not an enum, so an unexpected role value deserializes as it is.
    /// </summary>
    [JsonProperty("role")]
    public string? Role { get; set; } // "admin" | "moderator" | "user"

    [JsonProperty("created_at")]
    public DateTime? CreatedAt { get; set; }

    /// <summary>
    /// Null when the response has no licenses key.
    /// </summary>
    [JsonProperty("licenses")]
    public List<UserLicense>? Licenses { get; set; }
}
