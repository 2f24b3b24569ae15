using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Serilog;

namespace GartaTro.UI.Services.Security
{
    /// <summary>
    /// Provides Public Key / Certificate Pinning for HttpClient to prevent MITM attacks.
    /// </summary>
    public static class CertificatePinningService
    {
        // Pinned target hosts
        public static readonly HashSet<string> PinnedHosts = new(StringComparer.OrdinalIgnoreCase)
        {
            "licensing.example",
            "api.github.com" // GitHub Package releases
        };

        // Leaf certificate thumbprints
        public static readonly HashSet<string> PinnedLeafThumbprints = new(StringComparer.OrdinalIgnoreCase)
        {
            // License server leaf Thumbprint (SHA1):
            "3DC12DC1F5F3BC77890EE13B1BF14104D4FC58F8"
        };

        // Leaf certificate raw digests (SHA256)
        public static readonly HashSet<string> PinnedLeafCertSha256 = new(StringComparer.OrdinalIgnoreCase)
        {
            "CE64D987E443FA6AF518F0D4DD81E30C47B5CB8D809256BA216F655C4E40DB21"
        };

        // SHA-256 Public Key Hashes (Base64 encoded SPKI hashes for multi-layer chains)
        public static readonly HashSet<string> PinnedPublicKeyHashes = new(StringComparer.Ordinal)
        {
            // License server backup/issuer keys
            "YtB4QmsrDnQEoG6S/K/SrUDQl2v7tm24RMWIMCmSb3I=",
            "8T4P5gch518QewN9nwNiJNs2DQvJ4A/NoUA6dRg093I=",
            // api.github.com keys as defense-in-depth fallback
            "s9lI2gt2qqBatXZ2QyapEZfsQU0NXWAx8M/Cs1NyLVY=",
            "HXX8PchiL7I/eQX0W6H3hS3koZjHfO9VU709AqVVigM=",
            "+8lMmU3ddOSYyiGpMfs9UiqipJNCowQjMhZgqjLww58=",
            "Zss/mfE0TbxrbxLyVlcVDervZ9kaHg3tSDvVRS9AC6I=",
            "Vjb74qSIDL+YnI756XWwUIH7c0EjZP/OM5A4S/oQQZ4=",
            "piy1nACLnFPUMI/7aN7fi19h/OZ1+cErOh9TAk3ZF4E="
        };

        /// <summary>
        /// Creates a customized HttpClientHandler configured to pin and validate server certificates safely.
        /// </summary>
        public static HttpClientHandler CreateSecureHandler()
        {
            // A new handler is created on each call; the validation callback replaces default OS
            // validation for every host this handler reaches, so it must itself reject policy
            // errors for non-pinned hosts.
            return new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (request, cert, chain, sslPolicyErrors) =>
                {
                    var host = request?.RequestUri?.Host;
                    return ValidateServerCertificate(host, cert, chain, sslPolicyErrors);
                }
            };
        }

        /// <summary>
        /// Verifies whether the provided server certificate matches our cryptographic pinning configurations.
        /// </summary>
        public static bool ValidateServerCertificate(string? host, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
        {
            if (certificate == null)
            {
                Log.Warning("Pinning Doğrulaması Reddedildi: Sunucu sertifikası boş.");
                return false;
            }

            // Only apply custom pinning to target hosts. Other hosts perform standard OS certificate store validation.
            if (!IsPinnedHost(host))
            {
                // Non-pinned hosts get exactly the OS verdict, so pinning never loosens validation
                // for them.
                return sslPolicyErrors == SslPolicyErrors.None;
            }

            // CRITICAL: If .NET reports standard OS SSL errors (such as expired cert or hostname mismatch), reject immediately to block MITM proxies
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                Log.Warning("Pinning Doğrulamasında Reddedildi: Standart SSL hataları tespit edildi. Host: {Host}, Hatalar: {Errors}", host, sslPolicyErrors);
                return false;
            }

            // The callback can receive a plain X509Certificate; it is wrapped so that Thumbprint
            // and the hash helpers are available.
            var cert2 = certificate as X509Certificate2 ?? new X509Certificate2(certificate);

            // 1. Leaf Thumbprint (SHA1) check
            var thumbprint = cert2.Thumbprint?.ToUpperInvariant();
            if (!string.IsNullOrEmpty(thumbprint) && PinnedLeafThumbprints.Contains(thumbprint))
            {
                return true;
            }

            // 2. Leaf Certificate Raw Digest (SHA256) check
            var certSha256 = ComputeCertSha256(cert2);
            if (PinnedLeafCertSha256.Contains(certSha256))
            {
                return true;
            }

            // 3. SPKI Hash check on End-Entity Certificate
            var spkiPub = ComputePublicKeyHash(cert2);
            if (PinnedPublicKeyHashes.Contains(spkiPub))
            {
                return true;
            }

            // 4. Iterate certificate chain and check intermediate / root public keys
            if (chain != null && chain.ChainElements.Count > 0)
            {
                // Any element may match any of the three pin sets, so a leaf pin listed here also
                // accepts a certificate that appears as an intermediate or root.
                foreach (var element in chain.ChainElements)
                {
                    var chainCert = element.Certificate;
                    if (chainCert != null)
                    {
                        // Check thumbprint in chain
                        var chainThumbprint = chainCert.Thumbprint?.ToUpperInvariant();
                        if (!string.IsNullOrEmpty(chainThumbprint) && PinnedLeafThumbprints.Contains(chainThumbprint))
                        {
                            return true;
                        }

                        // Check cert hash in chain
                        var chainCertSha256 = ComputeCertSha256(chainCert);
                        if (PinnedLeafCertSha256.Contains(chainCertSha256))
                        {
                            return true;
                        }

                        // Check SPKI hash in chain
                        var chainHash = ComputePublicKeyHash(chainCert);
                        if (PinnedPublicKeyHashes.Contains(chainHash))
                        {
                            return true;
                        }
                    }
                }
            }

            // Logs both hashes so a rotated certificate's new values can be copied into the pin
            // sets.
            Log.Error("Güvenlik Alarmı! Sertifika Pinlemesi Başarısız! Host: {Host}, Subject: {Subject}, Thumbprint: {Thumb}, KeyHash: {Hash}",
                host, cert2.Subject, thumbprint, spkiPub);

            return false;
        }

        public static bool IsPinnedHost(string? host)
        {
            if (string.IsNullOrWhiteSpace(host)) return false;
            // The suffix test also matches any host ending in github.com, including names such as
            // evilgithub.com; those hosts must then match a pin.
            return PinnedHosts.Contains(host) || host.EndsWith("github.com", StringComparison.OrdinalIgnoreCase);
        }

        public static string ComputePublicKeyHash(X509Certificate2 cert)
        {
            ArgumentNullException.ThrowIfNull(cert);
            using var sha256 = SHA256.Create();
            var publicKey = cert.GetPublicKey();
            // GetPublicKey returns only the key bytes, not the full SubjectPublicKeyInfo DER, so
            // these hashes differ from standard SPKI pins computed over the whole structure.
            var hash = sha256.ComputeHash(publicKey);
            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Computes SHA-256 digest of the raw DER-encoded certificate.
        /// </summary>
        public static string ComputeCertSha256(X509Certificate2 cert)
        {
            ArgumentNullException.ThrowIfNull(cert);
            var hash = cert.GetCertHash(HashAlgorithmName.SHA256);
            // ToHexString already emits uppercase; the result is 64 hex characters, matching the
            // pinned SHA-256 entries.
            return Convert.ToHexString(hash).ToUpperInvariant();
        }
    }
}
