using System;
using System.Linq;

namespace GartaTro.UI.Models.ContactAnalysis;

/// <summary>
/// One call, SMS or data row from a single subscriber's record file, with device info derived from
/// its IMEI on every read.
/// </summary>
public class MutualContactRecord
{
    public string RecordType { get; set; } = string.Empty;
    public string Date { get; set; } = string.Empty;
    public string Duration { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string IMEI { get; set; } = string.Empty;
    public string BaseNumber { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Null when the row did not come from a spreadsheet.
    /// </summary>
    public int? ExcelRowNumber { get; set; } // Excel satır numarası (düzeltme için)

    /// <summary>
    /// Diğer tarafın adı soyadı (ArananAdiSoyadi veya GonderenAdiSoyadi)
    /// Format: "{Ad Soyad} ({TC/VKN})"
    /// </summary>
    public string? OtherFullName { get; set; }

    /// <summary>
    /// Diğer tarafın TC/VKN numarası
    /// </summary>
    public string? OtherIdentityNo { get; set; }

    /// <summary>
    /// Bu kaydın ait olduğu proje ID'si
    /// </summary>
    public int? ProjectId { get; set; }

    /// <summary>
    /// Mesaj boyutu (byte cinsinden) - SMS için
    /// </summary>
    public int? MessageSize { get; set; }

    /// <summary>
    /// Mesaj içerik tipi (MimeType veya ContentType) - SMS için
    /// </summary>
    public string? MessageContentType { get; set; }

    /// <summary>
    /// IMEI'den cihaz bilgisi (Badge için - TAC lookup)
    /// Örnek: "Samsung Galaxy S23"
    /// </summary>
    public string? DeviceDescription
    {
        get
        {
            if (string.IsNullOrWhiteSpace(IMEI))
                return null;

            // IMEI'den sadece rakamları al
            var digits = new string(IMEI.Trim().Where(char.IsDigit).ToArray());
            // A TAC is the first 8 IMEI digits, so shorter values cannot be looked up; separators
            // are dropped first, so "35-123456-..." yields TAC "35123456".
            if (digits.Length < 8)
                return null;

            // Recomputed on each get; a bound list calls the catalog once per row per property.
            var tac = digits.Substring(0, 8);
            if (Services.Analysis.ImeiTacCatalog.Catalog.TryGetValue(tac, out var deviceInfo))
            {
                return deviceInfo.FullDescription;
            }

            return null;
        }
    }

    /// <summary>
    /// IMEI'den cihaz kategorisi (renklendirme için)
    /// </summary>
    public string? DeviceCategory
    {
        get
        {
            if (string.IsNullOrWhiteSpace(IMEI))
                return null;

            // IMEI'den sadece rakamları al
            var digits = new string(IMEI.Trim().Where(char.IsDigit).ToArray());
            if (digits.Length < 8)
                return null;

            var tac = digits.Substring(0, 8);
            if (Services.Analysis.ImeiTacCatalog.Catalog.TryGetValue(tac, out var deviceInfo))
            {
                return deviceInfo.CategoryDisplay;
            }

            return null;
        }
    }

    /// <summary>
    /// IMEI'den ağ jenerasyonları (tooltip için)
    /// </summary>
    public string? DeviceTooltip
    {
        get
        {
            if (string.IsNullOrWhiteSpace(IMEI))
                return "IMEI bilgisi yok";

            // IMEI'den sadece rakamları al
            var digits = new string(IMEI.Trim().Where(char.IsDigit).ToArray());
            // Fewer than 8 digits still gives a tooltip with the raw IMEI rather than null.
            if (digits.Length >= 8)
            {
                var tac = digits.Substring(0, 8);
                if (Services.Analysis.ImeiTacCatalog.Catalog.TryGetValue(tac, out var deviceInfo))
                {
                    // The raw IMEI is shown as stored, not the digit-only form used for the
                    // lookup.
                    return $"IMEI: {IMEI}\n{deviceInfo.FullDescription}\n{deviceInfo.CategoryDisplay}\nNetworks: {deviceInfo.NetworkGenerations}";
                }
            }

            return $"IMEI: {IMEI}";
        }
    }

    /// <summary>
    /// Type değerine göre ikon
    /// </summary>
    public string GetTypeIcon()
    {
        if (string.IsNullOrEmpty(Type))
            return "📞";

        var typeLower = Type.Trim().Replace('İ', 'i').Replace('I', 'i').Replace('ı', 'i').ToLowerInvariant();

        // SMS - Hem Data kayıtları için hem Type'dan anlama
        if (typeLower.Contains("sms") || RecordType == "SMS") return "💬";

        // Servis mesajı
        if (typeLower.Contains("servis mesaj")) return "💬";

        // Data
        if (typeLower.Contains("gprs") || typeLower.Contains("internet")) return "🌐";

        // Gelen
        if (typeLower.Contains("gelen")) return "📲";

        // Diğer aktiviteler
        if (typeLower.Contains("beklemede library") || typeLower.Contains("ışba") || typeLower.Contains("işba")) return "📞";
        // Checks run in order and the first hit wins; a type holding both "gelen" and "abone ile"
        // gets the incoming icon.
        if (typeLower.Contains("abone ile") || typeLower.Contains("güncelleme") || typeLower.Contains("guncelleme")) return "💬";

        return "📞";
    }

    /// <summary>
    /// Type değerine göre renk tonu
    /// </summary>
    public string GetTypeColor()
    {
        if (string.IsNullOrEmpty(Type))
            return "#6366F1"; // var(--primary)

        // Uses the same folding and order as GetTypeIcon, so both must be changed together to keep
        // icon and colour consistent.
        var typeLower = Type.Trim().Replace('İ', 'i').Replace('I', 'i').Replace('ı', 'i').ToLowerInvariant();

        // SMS ve servis mesajı
        if (typeLower.Contains("sms") || typeLower.Contains("servis mesaj") || RecordType == "SMS") return "#3B82F6"; // var(--blue)

        // Data and incoming types have no colour of their own and fall through to the primary
        // colour.
        if (typeLower.Contains("beklemede library") || typeLower.Contains("ışba") || typeLower.Contains("işba")) return "#10B981"; // var(--green)

        if (typeLower.Contains("abone ile") || typeLower.Contains("güncelleme") || typeLower.Contains("guncelleme")) return "#8B5CF6"; // var(--purple)

        return "#6366F1"; // primary
    }
}
