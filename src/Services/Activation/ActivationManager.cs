/*
 * Checks and stores the activation record that ties a license code to this machine.
 * VerifyOnlineAsync sends a code, a caller-supplied device code and hardware details to the verify
 * endpoint. The static Save, Load and Delete methods work on one file at
 * ApiConfiguration.ActivationFilePath, with reading and writing handed to LicenseSecurityService.
 * CheckActivationAsync loads that file, compares the stored hardware ID with the current one, then
 * asks the check endpoint with a three-second limit. If no answer arrives, it falls back to the
 * stored expiry date; if the server accepts, it refreshes and re-saves the record. The message
 * helpers turn server replies into the user-facing text returned with each result.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Serilog;
using System.Threading;
using GartaTro.UI.Models;
using GartaTro.UI.Services.Security;

namespace GartaTro.UI.Services.Activation
{
    public class ActivationManager
    {
        /// <summary>
        /// The only instance state. Only the two async methods use it; the static file and message
        /// members work without an instance.
        /// </summary>
        private readonly ApiClient _apiClient;

        public ActivationManager(ApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        /// <summary>
        /// Returns the server's reply unchanged, including replies with Success false, so callers
        /// must check Success themselves. Null comes back only when an exception escapes, and
        /// GetActivationErrorMessage treats null as a connection failure. The deviceCode argument
        /// is sent as HardwareId as given, not recomputed here.
        /// </summary>
        public async Task<ActivationResponse?> VerifyOnlineAsync(string activationCode, string deviceCode)
        {
            try
            {
                Log.Information("🔄 API’den aktivasyon doğrulanıyor...");

                var deviceInfo = new DeviceInfo
                {
                    OS = HardwareIdService.GetOSInfo(),
                    CPU = HardwareIdService.GetCPUInfo(),
                    RAM = HardwareIdService.GetRAMInfo(),
                    Motherboard = HardwareIdService.GetMotherboardInfo()
                };

                var request = new ActivationRequest
                {
                    ActivationCode = activationCode,
                    HardwareId = deviceCode,
                    DeviceName = HardwareIdService.GetDeviceName(),
                    DeviceInfo = deviceInfo
                };

                Log.Debug("API Request: HardwareId={HardwareId}, DeviceName={DeviceName}, OS={OS}",
                    deviceCode, request.DeviceName, deviceInfo.OS);

                // ✅ POST /api/activation/verify
                var response = await _apiClient.PostAsync<ActivationRequest, ActivationResponse>(
                    "api/activation/verify",
                    request);

                // The warning text prefers Message, then Error.Message, then a fixed fallback. A
                // null response reaches this branch too.
                if (response != null && response.Success)
                {
                    Log.Information("✅ Aktivasyon doğrulama başarılı!");
                }
                else
                {
                    Log.Warning("⚠️ Aktivasyon doğrulama başarısız: {Message}",
                        response?.Message ?? response?.Error?.Message ?? "Bilinmeyen hata");
                }

                return response;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "❌ VerifyOnlineAsync exception");
                return null;
            }
        }

        /// <summary>
        /// Passes through the boolean from SaveSecureLicense and turns any thrown exception into
        /// false, so callers get a flag and never an exception.
        /// </summary>
        public static bool SaveActivation(ActivationInfo activationInfo)
        {
            try
            {
                string filePath = ApiConfiguration.ActivationFilePath;
                return LicenseSecurityService.SaveSecureLicense(activationInfo, filePath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "❌ Aktivasyon kaydedilemedi");
                return false;
            }
        }

        /// <summary>
        /// Same load, with the validation status thrown away, for callers that only need the record
        /// or null.
        /// </summary>
        public static ActivationInfo? LoadActivation()
        {
            return LoadActivation(out _);
        }

        public static ActivationInfo? LoadActivation(out LicenseValidationStatus status)
        {
            try
            {
                string filePath = ApiConfiguration.ActivationFilePath;
                return LicenseSecurityService.LoadSecureLicense(filePath, out status);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "❌ Aktivasyon yüklenemedi");
                // An exception during load is reported as Corrupt, so callers always get a defined
                // status alongside the null.
                status = LicenseValidationStatus.Corrupt;
                return null;
            }
        }

        /// <summary>
        /// Returns true when the file is already absent, so a repeated delete still counts as
        /// success. False means an exception occurred, for example from a locked file.
        /// </summary>
        public static bool DeleteActivation()
        {
            try
            {
                string filePath = ApiConfiguration.ActivationFilePath;

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    Log.Information("🗑️ Aktivasyon dosyası silindi");
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "❌ Aktivasyon dosyası silinemedi");
                return false;
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure returns. The order is stored file,
        /// then hardware ID, then online check or offline fallback, then expiry. The tuple carries
        /// a user-facing message in every case, success included.
        /// </summary>
        public async Task<(bool isValid, string message)> CheckActivationAsync()
        {
            try
            {
                var activation = LoadActivation(out var secureStatus);

                if (activation == null)
                {
                    // Only Tampered, ClockTampered, HardwareMismatch and DecryptionFailed get
                    // their own text. Any other status that comes with a null record, including
                    // Corrupt, falls through to the generic "activation not found" message.
                    if (secureStatus == LicenseValidationStatus.Tampered)
                    {
                        return (false, "⚠️ Lisans kaydı doğrulanamadı.\n\nDosya değiştirilmiş, bozulmuş veya bu cihaza ait olmayabilir.\nGeçerli lisans dosyasını tekrar kurun veya destek alın.");
                    }

                    if (secureStatus == LicenseValidationStatus.ClockTampered)
                    {
                        return (false, "⚠️ Sistem saati geçerli lisans tarihiyle uyuşmuyor.\n\nLisans süresinin doğru doğrulanabilmesi için cihaz saatini kontrol edip tekrar deneyin.");
                    }

                    if (secureStatus == LicenseValidationStatus.HardwareMismatch || secureStatus == LicenseValidationStatus.DecryptionFailed)
                    {
                        return (false, "⚠️ Lisans bu cihaz için geçerli değil.\n\nLisans dosyası bu kurulum cihazına ait doğrulamayı geçemedi.\nOrnek Yazılım/destek için bilgisayar bilgilerinizi paylaşın.");
                    }

                    return (false, "⚠️ Aktivasyon bulunamadı.\n\nLütfen aktivasyon kodunuzu girin.");
                }

                // Hardware ID kontrolü - cihaz değiştirilmiş olabilir
                var currentHardwareId = HardwareIdService.GetHardwareId();
                // Plain string equality, so any difference in case or format between the stored
                // and the current ID counts as a different device. This is checked before any
                // network call.
                if (activation.HardwareId != currentHardwareId)
                {
                    Log.Warning("⚠️ Hardware ID değişmiş! Stored={Stored}, Current={Current}",
                        activation.HardwareId, currentHardwareId);
                    return (false, "⚠️ Bu lisans başka bir cihaza ait.\n\nLütfen yeni aktivasyon kodu girin.");
                }

                Log.Information("🌐 Online aktivasyon doğrulaması yapılıyor...");

                var checkRequest = new ActivationCheckRequest
                {
                    ActivationCode = activation.ActivationCode,
                    HardwareId = activation.HardwareId,
                    RequestSource = "Desktop_App"
                };

                // Math.Min keeps Substring in range for values shorter than eight characters. For
                // example, a code "AB12" is logged as "AB12...", and a longer code is logged as
                // its first eight characters plus "...".
                Log.Debug("API Request: Code={Code}, HardwareId={HardwareId}",
                    activation.ActivationCode.Substring(0, Math.Min(8, activation.ActivationCode.Length)) + "...",
                    activation.HardwareId.Substring(0, Math.Min(8, activation.HardwareId.Length)) + "...");

                // ⚡ HIZLANDIRILMIŞ: Online kontrol max 3 saniye timeout
                ActivationCheckResponse? onlineResponse = null;
                try
                {
                    // The token cancels after three seconds. Any exception from the call, a
                    // cancellation included, is caught below and leaves onlineResponse null, so a
                    // slow server takes the same offline path as an unreachable one.
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3));
                    onlineResponse = await _apiClient.PostAsync<ActivationCheckRequest, ActivationCheckResponse>(
                        "api/activation/check",
                        checkRequest,
                        cts.Token);
                }
                catch (Exception apiEx)
                {
                    Log.Warning("⚠️ API çağrısı başarısız: {Message}", apiEx.Message);
                }

                // Offline acceptance needs a stored ExpiresAt later than the local clock. A record
                // with no expiry date is rejected here as expired. LastOnlineCheck is not
                // consulted on this path.
                if (onlineResponse == null)
                {
                    Log.Warning("⚠️ API’ye bağlanılamadı, local aktivasyon kabul ediliyor");

                    // ✅ İnternet yoksa local aktivasyonu kabul et
                    if (activation.ExpiresAt.HasValue && activation.ExpiresAt.Value > DateTime.Now)
                    {
                        Log.Information("✅ Local aktivasyon geçerli (offline): {ExpiresAt}", activation.ExpiresAt);
                        return (true, "⚠️ Son doğrulama 10 gün öncesine ait\n\nOnline kontrol yapılamadı ancak kodunuz çalışıyor.");
                    }
                    else
                    {
                        return (false, "⚠️ Aktivasyonunuz süresi dolmuş.\n\nLütfen yeni aktivasyon kodu girin.");
                    }
                }

                // ✅ API'den gelen sonucu kontrol et
                var success = onlineResponse.Success;
                var isValid = onlineResponse.Data?.IsValid;
                // Lower-casing makes the later comparison with "active" case-insensitive. For
                // example, "Active" and "ACTIVE" both pass.
                var status = onlineResponse.Data?.Status?.ToLower();
                var message = onlineResponse.Message;

                Log.Debug("API Response: Success={Success}, IsValid={IsValid}, Status={Status}, Message={Message}",
                    success, isValid?.ToString() ?? "N/A", status ?? "N/A", message ?? "N/A");

                // Geçerlilik kontrolü - hem Success hem de Status "active" olmalı
                var isActive = success && status == "active";
                
                // IsValid alanı varsa onu da kontrol et (backward compatibility)
                if (isValid.HasValue)
                {
                    isActive = isActive && isValid.Value;
                }

                Log.Information("🔍 Aktivasyon değerlendirmesi: IsActive={IsActive}, Success={Success}, Status={Status}",
                    isActive, success, status ?? "N/A");

                if (!isActive)
                {
                    // API geçersiz diyorsa
                    string invalidMessage = GetOnlineActivationRejectionMessage(onlineResponse);
                    Log.Warning("⚠️ Online aktivasyon geçersiz: Success={Success}, IsValid={IsValid}, Status={Status}, Message={Message}",
                        success, isValid?.ToString() ?? "N/A", status ?? "N/A", invalidMessage);
                    return (false, invalidMessage);
                }

                // ✅ Başarılı - sonucu güncelle ve kaydet
                Log.Information("✅ Online aktivasyon geçerli! Status: {Status}", status);

                // ExpiresAt is replaced only when the server sent one; otherwise the stored date
                // stays. The save result is ignored, and the record is saved before the expiry
                // test below, so an expired date is still written to disk.
                activation.LastOnlineCheck = DateTime.Now;
                if (onlineResponse.Data?.ExpiresAt != null)
                {
                    activation.ExpiresAt = onlineResponse.Data.GetExpiresAtDateTime();
                }

                SaveActivation(activation);

                Log.Information("✅ Aktivasyon bilgileri güncellendi: Status={Status}, RemainingDays={Days}",
                    onlineResponse.Data?.Status, onlineResponse.Data?.RemainingDays);

                // ExpiresAt kontrolü
                if (activation.ExpiresAt.HasValue && activation.ExpiresAt.Value < DateTime.Now)
                {
                    return (false, "Lisansınızın süresi dolmuş.\nLütfen lisansınızı yenileyin.");
                }

                var resultMessage = GetOnlineActivationSuccessMessage(onlineResponse.Data);
                return (true, resultMessage);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "❌ Aktivasyon kontrolü başarısız");
                return (false, "Aktivasyon kontrolü sırasında hata oluştu.\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// Keyword tests run in order and the first match wins. For example, the message "Code
        /// expired or invalid" gets the expired text, not the invalid-code text. English and
        /// Turkish phrases are matched in lower case.
        /// </summary>
        public static string GetActivationErrorMessage(ActivationResponse? response)
        {
            if (response == null)
                return "Sunucuya bağlanılamadı.\n\nLütfen internet bağlantınızı kontrol edin.";

            // Error message varsa onu kullan, yoksa genel mesaj
            string rawMessage = response.Message ?? response.Error?.Message ?? "Bilinmeyen hata";
            string lowerMessage = rawMessage.ToLower();

            // Hata mesajlarını kullanıcı dostu hale getir
            if (lowerMessage.Contains("already been activated") || lowerMessage.Contains("zaten aktif"))
            {
                return "⚠️ Bu lisans zaten aktif.\n\n" +
                       "Lütfen:\n" +
                       "• Orijinal cihazınızda çalışın\n" +
                       "• Veya ozel@ornekyazilim.example ile iletişime geçin";
            }

            if (lowerMessage.Contains("expired") || lowerMessage.Contains("süresi dolmuş"))
            {
                return "⚠️ Aktivasyon kodunuzun süresi dolmuş.\n\n" +
                       "Lütfen:\n" +
                       "• Yeni bir aktivasyon kodu satın alın\n" +
                       "• Veya ozel@ornekyazilim.example ile iletişime geçin";
            }

            if (lowerMessage.Contains("invalid") || lowerMessage.Contains("not found") || lowerMessage.Contains("bulunamadı"))
            {
                return "⚠️ Geçersiz aktivasyon kodu.\n\n" +
                       "Lütfen kodu kontrol edip yeniden deneyin:\n" +
                       "• Kodu doğru girdiğinizden emin olun\n" +
                       "• Boşluk veya özel karakter olmadığından emin olun";
            }

            if (lowerMessage.Contains("revoked") || lowerMessage.Contains("deactivated") || lowerMessage.Contains("iptal edilmiş"))
            {
                return "⚠️ Bu aktivasyon kodu iptal edilmiş.\n\n" +
                       "Lütfen:\n" +
                       "• Geçerli bir kod girin\n" +
                       "• Veya ozel@ornekyazilim.example ile iletişime geçin";
            }

            if (lowerMessage.Contains("connection") || lowerMessage.Contains("timeout") || lowerMessage.Contains("bağlanılamı"))
            {
                return "⚠️ Sunucuya bağlanılamadı.\n\n" +
                       "Lütfen:\n" +
                       "• İnternet bağlantınızı kontrol edin\n" +
                       "• Birkaç saniye sonra tekrar deneyin";
            }

            // Genel hata mesajı - API'den gelen mesajı göster
            return !string.IsNullOrEmpty(rawMessage) 
                ? $"⚠️ {rawMessage}" 
                : "⚠️ Aktivasyon doğrulanırken hata oluştu.\n\nLütfen tekrar deneyin.";
        }

        /// <summary>
        /// Online kontrol başarısız olduğunda kullanıcıya gösterilecek mesaj
        /// </summary>
        private static string GetOnlineActivationRejectionMessage(ActivationCheckResponse response)
        {
            // Known statuses map to fixed texts. An unknown status uses the server's Message or
            // Error.Message, or otherwise the fixed "unknown error" text with the raw status
            // appended.
            if (response.Data?.Status != null)
            {
                return response.Data.Status.ToLower() switch
                {
                    "expired" => "⚠️ Aktivasyon kodunuzun süresi dolmuş.\n\nLütfen:\n• Yeni bir aktivasyon kodu satın alın\n• Veya ozel@ornekyazilim.example ile iletişime geçin",
                    "deactivated" => "⚠️ Aktivasyonunuz devre dışı bırakılmış.\n\nLütfen:\n• Geçerli bir kod girin\n• Veya ozel@ornekyazilim.example ile iletişime geçin",
                    "suspended" => "⚠️ Aktivasyonunuz askıya alınmış.\n\nLütfen:\n• Geçerli bir kod girin\n• Veya ozel@ornekyazilim.example ile iletişime geçin",
                    "revoked" => "⚠️ Aktivasyon kodunuz iptal edilmiş.\n\nLütfen:\n• Geçerli bir kod girin\n• Veya ozel@ornekyazilim.example ile iletişime geçin",
                    "active" => "✅ Aktivasyon aktif",
                    _ => response.Message ?? response.Error?.Message ?? "Bilinmeyen hata: " + response.Data.Status
                };
            }

            // Reached when Data or Status is missing. As above, an empty Message gives the generic
            // text instead of a bare warning sign.
            string message = response.Message ?? response.Error?.Message ?? "Bilinmeyen hata";
            return !string.IsNullOrEmpty(message)
                ? $"⚠️ {message}"
                : "⚠️ Aktivasyon doğrulanamadı.";
        }

        /// <summary>
        /// Online kontrol başarılı olduğunda gösterilecek mesaj
        /// </summary>
        private static string GetOnlineActivationSuccessMessage(ActivationCheckData? data)
        {
            // A missing or negative day count gives the plain active text, so only zero or more
            // days get a countdown.
            if (data == null || data.RemainingDays == null || data.RemainingDays < 0)
                return "✅ Aktivasyonunuz aktif";

            var remainingDays = data.RemainingDays.Value;

            // Arms are tested top to bottom, so the bands are 0, 1, 2 to 3, 4 to 7, 8 to 14, then
            // more than 14. For example, 5 days gives the "buy a new code" warning with 5 in it,
            // and 10 days gives the active text with a 10-day note.
            return remainingDays switch
            {
                0 => "⚠️ Aktivasyonunuz bugün sona eriyor!\n\nLütfen yeni kod satın alın.",
                1 => "⚠️ Aktivasyonunuz yarın sona erecek!\n\nLütfen yeni kod hazırlayın.",
                <= 3 => $"⚠️ Aktivasyonunuz {remainingDays} gün sonra sona erecek\n\n⏰ Yakın zamanda yeni kod hazırlayın!",
                <= 7 => $"⚠️ Aktivasyonunuz {remainingDays} gün sonra sona erecek\n\nLütfen yeni kod satın alın.",
                <= 14 => $"✅ Aktivasyonunuz aktif\n\n💡 {remainingDays} gün sonra sona erecek",
                _ => "✅ Aktivasyonunuz aktif"
            };
        }
    }

}
