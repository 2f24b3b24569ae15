using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GartaTro.UI.Models;
using GartaTro.UI.Services.Activation;
using Serilog;

namespace GartaTro.UI.Services.Security
{
    /// <summary>
    /// Stores the activation as a LicenseEnvelope: the ActivationInfo JSON plus an HMAC over the
    /// envelope fields, the whole file encrypted with AES-GCM. Both keys are derived from this
    /// machine's hardware ID, so a file copied from another machine does not decrypt.
    /// </summary>
    public static class LicenseSecurityService
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static bool SaveSecureLicense(ActivationInfo activationInfo, string filePath)
        {
            var hardwareId = HardwareIdService.GetHardwareId();
            var envelope = new LicenseEnvelope
            {
                HardwareId = hardwareId,
                CreatedUtc = (activationInfo.ActivatedAt ?? DateTime.Now).ToUniversalTime(),
                LastVerifiedUtc = (activationInfo.LastOnlineCheck ?? DateTime.Now).ToUniversalTime(),
                ExpiresAtUtc = activationInfo.ExpiresAt?.ToUniversalTime(),
                PayloadJson = Newtonsoft.Json.JsonConvert.SerializeObject(activationInfo)
            };
            envelope.HmacSignature = Sign(envelope, hardwareId);

            var plain = JsonSerializer.SerializeToUtf8Bytes(envelope);
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var tag = new byte[TagSize];
            var cipher = new byte[plain.Length];
            using (var aes = new AesGcm(DeriveKey(hardwareId, "license-file"), TagSize))
            {
                aes.Encrypt(nonce, plain, cipher, tag);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            File.WriteAllBytes(filePath, [.. nonce, .. tag, .. cipher]);
            Log.Information("🔒 Lisans dosyası şifrelenerek kaydedildi");
            return true;
        }

        /// <summary>
        /// Returns null with the reason in status; an unreadable envelope or payload throws, which
        /// ActivationManager.LoadActivation reports as Corrupt.
        /// </summary>
        public static ActivationInfo? LoadSecureLicense(string filePath, out LicenseValidationStatus status)
        {
            if (!File.Exists(filePath))
            {
                status = LicenseValidationStatus.NotFound;
                return null;
            }

            var hardwareId = HardwareIdService.GetHardwareId();
            var data = File.ReadAllBytes(filePath);
            byte[] plain;
            try
            {
                plain = new byte[Math.Max(0, data.Length - NonceSize - TagSize)];
                using var aes = new AesGcm(DeriveKey(hardwareId, "license-file"), TagSize);
                aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
            }
            catch (Exception ex) when (ex is CryptographicException || ex is ArgumentException)
            {
                Log.Warning("⚠️ Lisans dosyası çözülemedi: {Message}", ex.Message);
                status = LicenseValidationStatus.DecryptionFailed;
                return null;
            }

            var envelope = JsonSerializer.Deserialize<LicenseEnvelope>(plain)!;
            if (envelope.HardwareId != hardwareId)
            {
                status = LicenseValidationStatus.HardwareMismatch;
                return null;
            }

            if (envelope.HmacSignature != Sign(envelope, hardwareId))
            {
                status = LicenseValidationStatus.Tampered;
                return null;
            }

            // The last verification lies in the future: the clock was set back.
            if (DateTime.UtcNow < envelope.LastVerifiedUtc)
            {
                status = LicenseValidationStatus.ClockTampered;
                return null;
            }

            var info = Newtonsoft.Json.JsonConvert.DeserializeObject<ActivationInfo>(envelope.PayloadJson);
            status = info == null ? LicenseValidationStatus.Corrupt : LicenseValidationStatus.Success;
            return info;
        }

        private static string Sign(LicenseEnvelope envelope, string hardwareId)
        {
            var text = $"{envelope.Version}|{envelope.HardwareId}|{envelope.CreatedUtc:O}|{envelope.LastVerifiedUtc:O}|{envelope.ExpiresAtUtc:O}|{envelope.PayloadJson}";
            return Convert.ToHexString(HMACSHA256.HashData(DeriveKey(hardwareId, "license-signature"), Encoding.UTF8.GetBytes(text)));
        }

        private static byte[] DeriveKey(string hardwareId, string purpose)
        {
            return HMACSHA256.HashData(Encoding.UTF8.GetBytes(hardwareId), Encoding.UTF8.GetBytes(purpose));
        }
    }
}
