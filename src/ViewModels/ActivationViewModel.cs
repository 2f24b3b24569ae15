/*
 * View model for the activation dialog. The constructor reads the hardware id once. ActivateAsync
 * checks the entered code online through ActivationManager, saves the result locally and then
 * closes the owning window with DialogResult true. The other commands copy, paste or clear codes,
 * open the portal, cancel or show hardware details. StatusMessage is the shared channel: its
 * leading symbol (❌, ⚠️, ✅) drives the computed flags the view binds to. Both close paths find
 * their window by scanning Application.Current.Windows for the one whose DataContext is this
 * instance.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GartaTro.UI.Models;
using GartaTro.UI.Services;
using GartaTro.UI.Services.Activation;
using Serilog;

namespace GartaTro.UI.ViewModels
{
    /// <summary>
    /// Aktivasyon Dialog ViewModel'i.
    /// </summary>
    public partial class ActivationViewModel : ObservableObject
    {
        /// <summary>
        /// Used only for VerifyOnlineAsync; GetActivationErrorMessage and SaveActivation are called
        /// statically on the class.
        /// </summary>
        private readonly ActivationManager _activationManager;

        /// <summary>
        /// Set once in the constructor from HardwareIdService, then sent with every verification
        /// and stored as the activation's HardwareId.
        /// </summary>
        [ObservableProperty]
        private string _deviceCode = string.Empty;

        /// <summary>
        /// The generated setter also raises HasActivationCode, so anything bound to it updates as
        /// the user types.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasActivationCode))]
        private string _activationCode = string.Empty;

        /// <summary>
        /// All four flags read StatusMessage, so each status change re-raises them together.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsErrorMessage), nameof(IsSuccessMessage), nameof(IsInfoMessage), nameof(HasStatusMessage))]
        private string _statusMessage = string.Empty;

        /// <summary>
        /// True only while ActivateAsync runs; it suppresses IsInfoMessage so the "verifying" text
        /// is not styled as info.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsInfoMessage))]
        private bool _isLoading = false;

        /// <summary>
        /// Once true, IsSuccessMessage stays true whatever StatusMessage says.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSuccessMessage))]
        private bool _isActivated = false;

        [ObservableProperty]
        private bool _isDeviceCodeCopied = false;

        // ==================================================================
        // COMPUTED PROPERTIES (HESAPLANAN ÖZELLİKLER)
        // ==================================================================

        public bool HasActivationCode => !string.IsNullOrWhiteSpace(ActivationCode);

        /// <summary>
        /// Whitespace-only text counts as no message.
        /// </summary>
        public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

        /// <summary>
        /// A warning (⚠️) is styled the same as an error (❌); for example "⚠️ Lütfen aktivasyon
        /// kodunu giriniz" gives IsErrorMessage true and IsInfoMessage false.
        /// </summary>
        public bool IsErrorMessage => !string.IsNullOrWhiteSpace(StatusMessage) &&
                                      (StatusMessage.StartsWith("❌") || StatusMessage.StartsWith("⚠️"));

        /// <summary>
        /// Activation state wins over text, so the success style holds during the 1.5 second wait
        /// before the window closes.
        /// </summary>
        public bool IsSuccessMessage => IsActivated || (!string.IsNullOrWhiteSpace(StatusMessage) &&
                                                       StatusMessage.StartsWith("✅"));

        /// <summary>
        /// The fallback style for non-empty text with no error or success prefix and no
        /// verification running. For example, "📋 Kod panodan yapıştırıldı" is info, while "Sunucu
        /// ile doğrulanıyor..." is not info while IsLoading is true.
        /// </summary>
        public bool IsInfoMessage => !string.IsNullOrWhiteSpace(StatusMessage) &&
                                     !IsErrorMessage &&
                                     !IsSuccessMessage &&
                                     !IsLoading;

        /// <summary>
        /// Aktivasyon ViewModel'i oluşturur
        /// </summary>
        public ActivationViewModel(ActivationManager activationManager)
        {
            _activationManager = activationManager;

            // Donanım kimliğini senkron ve hızlı şekilde al
            DeviceCode = HardwareIdService.GetHardwareId();

            Log.Debug("ActivationViewModel oluşturuldu, DeviceCode: {DeviceCode}", DeviceCode);
        }

        /// <summary>
        /// Aktivasyon kodunu doğrular ve etkinleştirir
        /// </summary>
        [RelayCommand]
        private async Task ActivateAsync()
        {
            try
            {
                // This early return happens before IsLoading is set; the finally block still
                // resets it harmlessly.
                if (string.IsNullOrWhiteSpace(ActivationCode))
                {
                    StatusMessage = "⚠️ Lütfen aktivasyon kodunu giriniz";
                    return;
                }

                IsLoading = true;
                StatusMessage = "Sunucu ile doğrulanıyor...";

                Log.Information("Aktivasyon işlemi başlatıldı, DeviceCode: {DeviceCode}", DeviceCode);

                // Online doğrulama
                var response = await _activationManager.VerifyOnlineAsync(ActivationCode.Trim(), DeviceCode);

                // A null response covers the case where there is no usable reply. Any response
                // with Success false takes the same path.
                if (response == null || !response.Success)
                {
                    // The dialog text comes from the manager, while the status line picks the
                    // first of Message, Error.Message or a default text.
                    var errorMessage = ActivationManager.GetActivationErrorMessage(response);
                    StatusMessage = $"❌ {response?.Message ?? response?.Error?.Message ?? "Aktivasyon başarısız oldu"}";
                    Log.Error("Online aktivasyon başarısız: {Message}", response?.Message ?? response?.Error?.Message ?? "Sunucuya ulaşılamadı");

                    // Kullanıcıya hata penceresi göster
                    MessageBox.Show(
                        errorMessage,
                        "Aktivasyon Hatası",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );

                    return;
                }

                // This success text is shown only briefly; it is replaced after the save below.
                StatusMessage = "✅ Sunucu doğrulaması başarılı!";
                Log.Information("Online aktivasyon başarılı");

                // Aktivasyonu kaydet
                var activationInfo = new ActivationInfo
                {
                    ActivationCode = ActivationCode.Trim(),
                    HardwareId = DeviceCode,
                    ActivatedAt = DateTime.Now,
                    LastOnlineCheck = DateTime.Now,
                    ExpiresAt = response?.Data?.GetExpiresAtDateTime()
                };

                // ExpiresAt stays null when the response has no Data. The saved code is trimmed
                // the same way as the verified one.
                var saved = ActivationManager.SaveActivation(activationInfo);

                if (saved)
                {
                    // Set before the delay so the success styling is visible for the 1500 ms
                    // before CloseWindow runs.
                    IsActivated = true;
                    StatusMessage = "✅ Aktivasyon başarılı! Uygulama başlatılıyor...";
                    Log.Information("Aktivasyon başarıyla kaydedildi");

                    // Kısa bir bekleme
                    await Task.Delay(1500);

                    // Dialog'u kapat
                    CloseWindow();
                }
                else
                {
                    // The dialog stays open, so the user can retry even though the server accepted
                    // the code.
                    StatusMessage = "❌ Aktivasyon kaydedilemedi!";
                    Log.Error("Aktivasyon kaydetme başarısız");
                }
            }
            catch (Exception ex)
            {
                // Any exception from verification or saving ends here. Its message is shown to the
                // user in a box.
                StatusMessage = "❌ Aktivasyon sırasında hata oluştu";
                Log.Error(ex, "Aktivasyon hatası");

                MessageBox.Show(
                    "❌ Beklenmeyen Bir Hata Oluştu!\n\n" +
                    $"Hata Detayı: {ex.Message}\n\n" +
                    "Lütfen internet bağlantınızı kontrol edip tekrar deneyiniz.\n" +
                    "Sorun devam ederse destek ekibiyle iletişime geçiniz.",
                    "Aktivasyon Hatası",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
            finally
            {
                // Runs on every path, including the early returns, so the view never stays in the
                // loading state.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Donanım kimliğini panoya kopyala
        /// </summary>
        [RelayCommand]
        private void CopyDeviceCode()
        {
            // SetText reports failure through its return value, and the UI presents that as a busy
            // clipboard.
            if (Helpers.ClipboardHelper.SetText(DeviceCode))
            {
                IsDeviceCodeCopied = true;
                StatusMessage = "✅ Cihaz kodu panoya kopyalandı";
                Log.Debug("Cihaz kodu kopyalandı: {DeviceCode}", DeviceCode);
            }
            else
            {
                StatusMessage = "❌ Kopyalama başarısız (Pano meşgul)";
                Log.Warning("Cihaz kodu kopyalama başarısız oldu");
            }
        }

        /// <summary>
        /// Panodaki metni aktivasyon kodu alanına yapıştır
        /// </summary>
        [RelayCommand]
        private void PasteActivationCode()
        {
            try
            {
                // Text is trimmed and upper-cased, so " ab12-cd " becomes "AB12-CD".
                // Whitespace-only text leaves the current code untouched.
                var clipboardText = Helpers.ClipboardHelper.GetText();
                if (!string.IsNullOrWhiteSpace(clipboardText))
                {
                    ActivationCode = clipboardText.Trim().ToUpperInvariant();
                    StatusMessage = "📋 Kod panodan yapıştırıldı";
                }
                else
                {
                    StatusMessage = "⚠️ Panoda yapıştırılacak geçerli metin bulunamadı";
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; StatusMessage keeps its previous value.
                Log.Warning(ex, "Panodan yapıştırma hatası");
            }
        }

        /// <summary>
        /// Aktivasyon kodunu temizle
        /// </summary>
        [RelayCommand]
        private void ClearActivationCode()
        {
            // Clearing both also resets HasActivationCode and every message flag through the
            // change notifications.
            ActivationCode = string.Empty;
            StatusMessage = string.Empty;
        }

        /// <summary>
        /// Yönetim paneli web sitesini açar
        /// </summary>
        [RelayCommand]
        private void OpenAdminPortal()
        {
            try
            {
                // UseShellExecute true lets the OS open the URL in the default handler rather than
                // treating it as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = ApiConfiguration.WebsiteUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Admin portalı açılamadı: {Url}", ApiConfiguration.WebsiteUrl);
            }
        }

        /// <summary>
        /// Dialogu iptal et ve pencereyi kapat
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            // Closes without setting DialogResult, unlike CloseWindow, so the caller can tell a
            // cancel from a completed activation. Only the first matching window is closed.
            foreach (Window window in Application.Current.Windows)
            {
                if (window.DataContext == this)
                {
                    window.Close();
                    break;
                }
            }
        }

        /// <summary>
        /// Detaylı donanım bilgilerini mesaj kutusunda gösterir
        /// </summary>
        [RelayCommand]
        private void ShowDetailedInfo()
        {
            try
            {
                // Errors are only logged, so nothing is shown if gathering the information fails.
                var detailedInfo = HardwareIdService.GetDetailedHardwareInfo();
                MessageBox.Show(detailedInfo, "Donanım Bilgileri", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Detaylı bilgi gösterme hatası");
            }
        }

        /// <summary>
        /// Dialog penceresini kapat
        /// </summary>
        private void CloseWindow()
        {
            foreach (Window window in Application.Current.Windows)
            {
                if (window.DataContext == this)
                {
                    // In WPF, DialogResult may only be set on a window opened with ShowDialog; the
                    // value true signals a successful activation to the caller.
                    window.DialogResult = true;
                    window.Close();
                    break;
                }
            }
        }
    }
}
