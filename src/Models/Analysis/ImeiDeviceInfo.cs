namespace GartaTro.UI.Models.Analysis;

/// <summary>
/// IMEI TAC cihaz bilgisi.
/// IMEI RIF TAC Code Assignment Database'den gelen cihaz bilgileri.
/// </summary>
public class ImeiDeviceInfo
{
    /// <summary>TAC kodu (ilk 8 hane).</summary>
    public string Tac { get; set; } = string.Empty;

    /// <summary>Üretici (ör. "Apple INC", "Samsung Electronics").</summary>
    public string Manufacturer { get; set; } = string.Empty;

    /// <summary>Model adı (ör. "iPhone 15", "Galaxy S24").</summary>
    public string ModelName { get; set; } = string.Empty;

    /// <summary>Cihaz kategorisi.</summary>
    public DeviceCategory Category { get; set; } = DeviceCategory.Unknown;

    /// <summary>Desteklenen ağ kuşakları (ör. "GSM 900/1800").</summary>
    public string NetworkGenerations { get; set; } = "–";

    /// <summary>GPRS/3G/4G data desteği var mı.</summary>
    public bool HasGprsDataCapability { get; set; } = true;

    /// <summary>Kategorinin Türkçe görünüm adı.</summary>
    public string CategoryDisplay => Category switch
    {
        DeviceCategory.SmartPhone => "Akıllı Telefon",
        DeviceCategory.FeaturePhone => "Düz Tuşlu Telefon",
        DeviceCategory.Tablet => "Tablet",
        DeviceCategory.ModemM2M => "Modem/M2M (Veri Kartı)",
        _ => "Bilinmiyor",
    };

    /// <summary>Tam cihaz açıklaması: Apple iPhone 15.</summary>
    public string FullDescription
    {
        get
        {
            // Blank parts are skipped so the description never has a stray space or comes out
            // empty.
            if (string.IsNullOrWhiteSpace(Manufacturer) && string.IsNullOrWhiteSpace(ModelName))
                return "Bilinmiyor";
            if (string.IsNullOrWhiteSpace(Manufacturer))
                return ModelName;
            if (string.IsNullOrWhiteSpace(ModelName))
                return Manufacturer;
            // The model name is used alone when it already begins with the manufacturer, so
            // "Apple" with "Apple iPhone 15" is not shown twice.
            if (ModelName.StartsWith(Manufacturer, StringComparison.OrdinalIgnoreCase))
                return ModelName;
            return $"{Manufacturer} {ModelName}".Trim();
        }
    }

    /// <summary>UI display: "Apple iPhone 15 (Akıllı Telefon)"</summary>
    public string ShortDisplay => $"{FullDescription} ({CategoryDisplay})";
}
