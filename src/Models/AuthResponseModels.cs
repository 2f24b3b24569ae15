/*
 * Shapes the JSON bodies of the login and token-refresh endpoints for Newtonsoft.Json, mapping
 * snake_case keys onto properties. LoginResponse turns a failed login into display text.
 * GetErrorCode picks the code, GetUserFriendlyErrorMessage maps known codes to fixed Turkish
 * messages and otherwise falls back to GetFullErrorMessage, and RequiresWebsiteRedirect flags the
 * subset of codes that need the website. LoginData accepts the access token under either of two
 * keys, and the refresh types carry the renewed token pair and its expiry.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GartaTro.UI.Models;

/// <summary>
/// Login Response
/// </summary>
public class LoginResponse
{
    [JsonProperty("success")]
    public bool Success { get; set; }

    [JsonProperty("data")]
    public LoginData? Data { get; set; }

    [JsonProperty("message")]
    public string? Message { get; set; }

    /// <summary>
    /// Nested error object whose Message and Code are read only as fallbacks, after the top-level
    /// message and error_code.
    /// </summary>
    [JsonProperty("error")]
    public ErrorInfo? Error { get; set; }

    /// <summary>
    /// Top-level code, which GetErrorCode prefers over Error.Code.
    /// </summary>
    [JsonProperty("error_code")]
    public string? ErrorCode { get; set; }

    /// <summary>
    /// Field-level messages keyed by name; GetFullErrorMessage shows only the values and drops the
    /// keys.
    /// </summary>
    [JsonProperty("errors")]
    public Dictionary<string, string>? Errors { get; set; }

    /// <summary>
    /// Tüm hata mesajlarını birleştir ve göster
    /// </summary>
    public string GetFullErrorMessage()
    {
        var parts = new List<string>();

        // Ana mesaj
        var mainMessage = Message ?? Error?.Message ?? "Bilinmeyen hata";
        // Message wins over Error.Message, and the fixed Turkish fallback keeps the first line
        // non-null when both are missing.
        parts.Add(mainMessage);

        // Backend'den gelen özel hata mesajları
        if (Errors != null && Errors.Count > 0)
        {
            // This blank entry becomes an empty line between the main message and the bullet list
            // after the join.
            parts.Add("");
            foreach (var error in Errors)
            {
                // Example: Message "Doğrulama hatası" with Errors {email: "geçersiz"} joins to
                // "Doğrulama hatası\n\n• geçersiz".
                parts.Add($"• {error.Value}");
            }
        }

        // Trim only affects the outer ends of the joined text, so the inner blank line stays.
        return string.Join("\n", parts).Trim();
    }

    /// <summary>
    /// Hata kodunu al (Error veya ErrorCode'dan)
    /// </summary>
    public string? GetErrorCode()
    {
        // A non-null ErrorCode wins even when it is empty, because ?? tests only for null; an
        // empty code then matches no case in the switches below.
        return ErrorCode ?? Error?.Code;
    }

    /// <summary>
    /// Kullanıcı dostu hata mesajı al (hata koduna göre)
    /// </summary>
    public string GetUserFriendlyErrorMessage()
    {
        var errorCode = GetErrorCode();

        // The code is uppercased before matching, and a null code falls to the default arm, which
        // shows the combined raw messages instead of a fixed text.
        return errorCode?.ToUpper() switch
        {
            "LICENSE_EXPIRED" => "⏰ Lisans süreniz dolmuş!\n\n" +
                                "Yeni lisans almak veya mevcut lisansınızı yenilemek için lütfen " +
                                "web sitemizi ziyaret edin.",

            "ACCOUNT_BLOCKED" => "🚫 Hesabınız engellenmiş!\n\n" +
                               "Daha fazla bilgi için lütfen destek ekibi ile iletişime geçin.",

            "ACCOUNT_SUSPENDED" => "⚠️ Hesabınız askıya alınmış!\n\n" +
                                  "Daha fazla bilgi için lütfen destek ekibi ile iletişime geçin.",

            "DEVICE_BLOCKED" => "🔒 Cihazınız engellenmiş!\n\n" +
                              "Bu cihazdan giriş yapmanıza izin verilmiyor. " +
                              "Lütfen farklı bir cihaz kullanın veya destek ekibi ile iletişime geçin.",

            "DEVICE_INACTIVE" => "💤 Cihaz aktivasyonu pasif!\n\n" +
                               "Cihazınızın aktivasyonu geçersiz. Lütfen tekrar aktivasyon yapın.",

            "DEVICE_NOT_FOUND" => "❓ Cihaz kaydı bulunamadı!\n\n" +
                                 "Bu cihaz için aktivasyon yapılmamış. " +
                                 "Lütfen önce aktivasyon işlemini tamamlayın.",

            "MAX_DEVICES_REACHED" => "📱 Maksimum cihaz sayısına ulaşıldı!\n\n" +
                                    "Lisansınız izin verdiği maksimum cihaz sayısına ulaştınız. " +
                                    "Web sitesinden eski cihazları kaldırabilirsiniz.",

            "INVALID_CREDENTIALS" => "❌ Email veya şifre hatalı!\n\n" +
                                    "Lütfen bilgilerinizi kontrol edip tekrar deneyin.",

            "USER_NOT_FOUND" => "❓ Kullanıcı bulunamadı!\n\n" +
                               "Bu email adresi ile kayıtlı bir hesap bulunmuyor.",

            "EMAIL_NOT_VERIFIED" => "📧 Email adresiniz doğrulanmamış!\n\n" +
                                   "Lütfen email adresinize gönderilen doğrulama linkine tıklayın.",

            _ => GetFullErrorMessage()
        };
    }

    /// <summary>
    /// Web sitesine yönlendirilmeli mi? (Hangi durumlarda)
    /// </summary>
    public bool RequiresWebsiteRedirect()
    {
        var errorCode = GetErrorCode();
        // Four codes return true: the license and account ones plus MAX_DEVICES_REACHED. Device,
        // credential and email errors, and a missing code, return false.
        return errorCode?.ToUpper() switch
        {
            "LICENSE_EXPIRED" => true,      // Lisans yenileme için web sitesi gerekli
            "ACCOUNT_BLOCKED" => true,      // Hesap engelleme
            "ACCOUNT_SUSPENDED" => true,    // Hesap askıya alma
            "MAX_DEVICES_REACHED" => true,  // Cihaz yönetimi için web sitesi
            _ => false
        };
    }
}

/// <summary>
/// Login Data
/// </summary>
public class LoginData
{
    /// <summary>
    /// access_token and token are alternative keys, and GetAccessToken prefers this one when it is
    /// non-empty.
    /// </summary>
    [JsonProperty("access_token")]
    public string? AccessToken { get; set; }

    [JsonProperty("refresh_token")]
    public string? RefreshToken { get; set; }

    [JsonProperty("user")]
    public User? User { get; set; }

    /// <summary>
    /// Defaults to empty instead of null, so GetAccessToken returns an empty string rather than
    /// null when neither key appears in the response.
    /// </summary>
    [JsonProperty("token")]
    public string Token { get; set; } = string.Empty;

    [JsonProperty("expires_at")]
    public DateTime? ExpiresAt { get; set; }

    /// <summary>
    /// Access token'ı al (öncelik access_token, yoksa token)
    /// </summary>
    public string? GetAccessToken()
    {
        // IsNullOrEmpty means an empty access_token also falls through to token.
        return !string.IsNullOrEmpty(AccessToken) ? AccessToken : Token;
    }
}

/// <summary>
/// Refresh Token Response
/// </summary>
public class RefreshTokenResponse
{
    [JsonProperty("success")]
    public bool Success { get; set; }

    [JsonProperty("data")]
    public RefreshTokenData? Data { get; set; }

    [JsonProperty("message")]
    public string? Message { get; set; }

    /// <summary>
    /// Typed as object, so the errors value is kept in whatever form the deserializer builds,
    /// unlike the string dictionary in LoginResponse.
    /// </summary>
    [JsonProperty("errors")]
    public object? Errors { get; set; }
}

/// <summary>
/// Refresh Token Data
/// </summary>
public class RefreshTokenData
{
    /// <summary>
    /// Non-null by default, unlike the optional refresh token.
    /// </summary>
    [JsonProperty("access_token")]
    public string AccessToken { get; set; } = string.Empty;

    [JsonProperty("refresh_token")]
    public string? RefreshToken { get; set; }

    /// <summary>
    /// Nullable, so a response without expires_at leaves no expiry set.
    /// </summary>
    [JsonProperty("expires_at")]
    public DateTime? ExpiresAt { get; set; }
}
