using System.Security.Cryptography;

namespace GartaTro.UI.Services.Security
{
    /// <summary>
    /// Success is value 0, so a default-initialised LicenseValidationStatus reads as Success.
    /// </summary>
    public enum LicenseValidationStatus
    {
        Success,
        NotFound,
        Tampered,
        HardwareMismatch,
        DecryptionFailed,
        ClockTampered,
        Corrupt
    }
}
