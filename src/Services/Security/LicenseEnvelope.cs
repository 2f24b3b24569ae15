/*
 * Holds one license record as plain settable properties: a hardware ID, creation, last-verified
 * and optional expiry times in UTC, a JSON payload string and an HMAC signature string, with
 * Version defaulting to 1.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using GartaTro.UI.Services.Activation;

namespace GartaTro.UI.Services.Security
{
    /// <summary>
    /// Represents the signed license payload.
    /// </summary>
    public class LicenseEnvelope
    {
        public int Version { get; set; } = 1;
        public string HardwareId { get; set; } = string.Empty;
        public DateTime CreatedUtc { get; set; }
        public DateTime LastVerifiedUtc { get; set; }
        public DateTime? ExpiresAtUtc { get; set; }
        public string PayloadJson { get; set; } = string.Empty;
        public string HmacSignature { get; set; } = string.Empty;
    }
}
