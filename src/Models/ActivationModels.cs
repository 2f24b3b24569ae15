/*
 * Defines the JSON shapes exchanged with the activation API and the activation record kept
 * locally, each property mapped by a Newtonsoft.Json attribute to a snake_case key.
 * ActivationRequest and ActivationCheckRequest send a code and a hardware id, with RequestSource
 * defaulting to "desktop". ActivationResponse and ActivationCheckResponse wrap a success flag, a
 * message, optional data and an optional error. The data classes keep expiry as raw text and
 * convert it on demand. ActivationInfo keeps its expiry and last online check as DateTime values
 * and answers validity and recheck questions against the local clock.
 */
using System;

namespace GartaTro.UI.Models
{
    /// <summary>
    /// Aktivasyon bilgileri model'i
    /// </summary>
    public class ActivationInfo
    {
        /// <summary>
        /// Serialized as activation_code; the empty default makes IsValid return false until a code
        /// is assigned.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("activation_code")]
        public string ActivationCode { get; set; } = string.Empty;
        
        [Newtonsoft.Json.JsonProperty("hardware_id")]
        public string HardwareId { get; set; } = string.Empty;
        
        [Newtonsoft.Json.JsonProperty("activated_at")]
        public DateTime? ActivatedAt { get; set; }
        
        [Newtonsoft.Json.JsonProperty("last_online_check")]
        public DateTime? LastOnlineCheck { get; set; }
        
        [Newtonsoft.Json.JsonProperty("expires_at")]
        public DateTime? ExpiresAt { get; set; }
        
        /// <summary>
        /// Aktivasyonun geçerli olup olmadığını kontrol eder
        /// </summary>
        public bool IsValid()
        {
            // Both identifiers are required, so a default-constructed instance is never valid
            // whatever its expiry.
            if (string.IsNullOrEmpty(ActivationCode) || string.IsNullOrEmpty(HardwareId))
                return false;
                
            // Son kullanma tarihi kontrolü
            if (ExpiresAt.HasValue && ExpiresAt.Value < DateTime.Now)
                return false;
                
            // Reached when both ids are present and ExpiresAt is either null or not yet past; a
            // null expiry never lapses by date.
            return true;
        }
        
        /// <summary>
        /// Online kontrol gerekliması bakar (24 saatte bir)
        /// </summary>
        public bool NeedsOnlineCheck()
        {
            // A record that has never been checked online always needs a check.
            if (!LastOnlineCheck.HasValue)
                return true;
                
            // Elapsed time is measured on the local clock: a check made at 09:00 one day returns
            // true from 09:00 the next, since exactly 24.0 hours passes the >= test. A
            // LastOnlineCheck in the future gives negative hours and so false.
            return (DateTime.Now - LastOnlineCheck.Value).TotalHours >= 24;
        }
    }
    
    /// <summary>
    /// Device bilgilerini tutan model
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// All four fields are optional free-form descriptive text.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("os")]
        public string? OS { get; set; }
        
        [Newtonsoft.Json.JsonProperty("cpu")]
        public string? CPU { get; set; }
        
        [Newtonsoft.Json.JsonProperty("ram")]
        public string? RAM { get; set; }
        
        [Newtonsoft.Json.JsonProperty("motherboard")]
        public string? Motherboard { get; set; }
    }

    /// <summary>
    /// API ile uyumlu aktivasyon request modeli
    /// </summary>
    public class ActivationRequest
    {
        [Newtonsoft.Json.JsonProperty("activation_code")]
        public string ActivationCode { get; set; } = string.Empty;
        
        [Newtonsoft.Json.JsonProperty("hardware_id")]
        public string HardwareId { get; set; } = string.Empty;
        
        [Newtonsoft.Json.JsonProperty("device_name")]
        public string? DeviceName { get; set; }
        
        [Newtonsoft.Json.JsonProperty("device_info")]
        public DeviceInfo? DeviceInfo { get; set; }
        
        /// <summary>
        /// Defaults to "desktop", so callers that never set it still send a request origin.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("request_source")]
        public string RequestSource { get; set; } = "desktop";
    }

    /// <summary>
    /// API ile uyumlu aktivasyon response modeli
    /// </summary>
    public class ActivationResponse
    {
        [Newtonsoft.Json.JsonProperty("success")]
        public bool Success { get; set; }
        
        [Newtonsoft.Json.JsonProperty("message")]
        public string? Message { get; set; }
        
        /// <summary>
        /// Data and Error are both nullable, so callers must test Success and null before reading
        /// either one.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("data")]
        public ActivationData? Data { get; set; }
        
        [Newtonsoft.Json.JsonProperty("error")]
        public ErrorInfo? Error { get; set; }
    }

    /// <summary>
    /// Aktivasyon başarılı data modeli
    /// </summary>
    public class ActivationData
    {
        [Newtonsoft.Json.JsonProperty("expires_at")]
        public string? ExpiresAt { get; set; }
        
        [Newtonsoft.Json.JsonProperty("product_name")]
        public string? ProductName { get; set; }
        
        /// <summary>
        /// Defaults to empty rather than null when the server omits the status key.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("status")]
        public string Status { get; set; } = string.Empty;
        
        /// <summary>
        /// Uses DateTime.TryParse under the current culture. Null or empty text and unparsable text
        /// such as "soon" all return null instead of throwing.
        /// </summary>
        public DateTime? GetExpiresAtDateTime()
        {
            if (string.IsNullOrEmpty(ExpiresAt))
                return null;
                
            if (DateTime.TryParse(ExpiresAt, out DateTime result))
                return result;
                
            return null;
        }
    }

    /// <summary>
    /// API ile uyumlu aktivasyon kontrol request modeli
    /// </summary>
    public class ActivationCheckRequest
    {
        [Newtonsoft.Json.JsonProperty("activation_code")]
        public string ActivationCode { get; set; } = string.Empty;
        
        [Newtonsoft.Json.JsonProperty("hardware_id")]
        public string HardwareId { get; set; } = string.Empty;
        
        [Newtonsoft.Json.JsonProperty("request_source")]
        public string RequestSource { get; set; } = "desktop";
    }

    /// <summary>
    /// API ile uyumlu aktivasyon kontrol response modeli
    /// </summary>
    public class ActivationCheckResponse
    {
        [Newtonsoft.Json.JsonProperty("success")]
        public bool Success { get; set; }
        
        [Newtonsoft.Json.JsonProperty("message")]
        public string? Message { get; set; }
        
        [Newtonsoft.Json.JsonProperty("data")]
        public ActivationCheckData? Data { get; set; }
        
        [Newtonsoft.Json.JsonProperty("error")]
        public ErrorInfo? Error { get; set; }
    }

    /// <summary>
    /// Aktivasyon kontrol başarılı data modeli
    /// </summary>
    public class ActivationCheckData
    {
        /// <summary>
        /// Nullable, so a reply that omits is_valid can be told apart from an explicit false.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("is_valid")]
        public bool? IsValid { get; set; }
        
        [Newtonsoft.Json.JsonProperty("expires_at")]
        public string? ExpiresAt { get; set; }
        
        [Newtonsoft.Json.JsonProperty("product_name")]
        public string? ProductName { get; set; }
        
        [Newtonsoft.Json.JsonProperty("status")]
        public string Status { get; set; } = string.Empty;
        
        /// <summary>
        /// Nullable, so a missing remaining_days is kept distinct from zero days.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("remaining_days")]
        public int? RemainingDays { get; set; }
        
        /// <summary>
        /// Parses exactly as ActivationData.GetExpiresAtDateTime does: empty or unparsable text
        /// returns null.
        /// </summary>
        public DateTime? GetExpiresAtDateTime()
        {
            if (string.IsNullOrEmpty(ExpiresAt))
                return null;
                
            if (DateTime.TryParse(ExpiresAt, out DateTime result))
                return result;
                
            return null;
        }
    }
}
