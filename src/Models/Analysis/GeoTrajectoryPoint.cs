namespace GartaTro.UI.Models.Analysis;

/// <summary>
/// Coğrafi seyahat noktası — HTML/Leaflet harita için
/// LatLong tablosundan gelen baz lokasyon + CDR verisi
/// </summary>
public class GeoTrajectoryPoint : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    // ═══ HARİTA CHECKBOX ═══
    private bool _isSelectedForMap = true;
    /// <summary>
    /// Numara filtre checkbox'ı — FALSE ise bu numara haritaya çizilmez.
    /// Varsayılan true (yeni eklenen numaralar otomatik dahil edilsin).
    /// Kullanıcı sağ panelden toggle edebilir.
    /// </summary>
    public bool IsSelectedForMap
    {
        // Only SetProperty raises change notification, so the map checkbox binding refreshes when
        // the flag is toggled.
        get => _isSelectedForMap;
        set => SetProperty(ref _isSelectedForMap, value);
    }

    // Kimlik
    public int Id { get; set; }
    public int SequenceNumber { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string SubscriberName { get; set; } = string.Empty;

    // Zaman
    public DateTime ActivityDate { get; set; }
    public string ActivityDateStr => ActivityDate.ToString("yyyy-MM-dd HH:mm:ss");

    // İletişim
    public string CommunicationType { get; set; } = "ARAMA";
    public string? TargetNumber { get; set; }
    public int DurationSeconds { get; set; }
    public string DurationDisplay
    {
        get
        {
            // Zero and negative durations both show a dash instead of "0sn".
            if (DurationSeconds <= 0)
                return "–";
            var ts = TimeSpan.FromSeconds(DurationSeconds);
            // TotalHours is cast to int so durations over a day keep counting hours, e.g. 90061 s
            // gives "25s 1dk 1sn".
            if (ts.TotalHours >= 1)
                return $"{(int)ts.TotalHours}s {ts.Minutes}dk {ts.Seconds}sn";
            if (ts.TotalMinutes >= 1)
                return $"{ts.Minutes}dk {ts.Seconds}sn";
            return $"{ts.Seconds}sn";
        }
    }

    // Baz İstasyonu
    public string BaseNo { get; set; } = string.Empty;
    public string? BaseNumber { get; set; }
    public string? BaseName { get; set; }

    // Lokasyon
    public string? City { get; set; }
    public string? District { get; set; }
    public string? Mahalle { get; set; }

    // Koordinatlar (LatLong tablosundan)
    public double Latitude { get; set; }
    public double Longitude { get; set; }

    /// <summary>
    /// A point at exactly 0,0 is treated as having no coordinates, as are values outside the valid
    /// latitude and longitude ranges.
    /// </summary>
    public bool HasCoordinates => (Latitude != 0 || Longitude != 0)
        && Latitude >= -90 && Latitude <= 90
        && Longitude >= -180 && Longitude <= 180;

    public string CoordinatesDisplay => HasCoordinates
        ? $"{Latitude:F6}, {Longitude:F6}"
        : "Koordinat yok";

    // CoLocation
    public bool IsCoLocationMatch { get; set; }
    public string? CoLocationDetail { get; set; }

    // Harita renklendirmesi
    public string Color { get; set; } = "#2980B9";

    // Özet
    public string LocationSummary
    {
        get
        {
            var loc = Services.Excel.BaseStationParser.FormatCityDistrictMahalle(City, District, Mahalle);
            // A dash from the formatter means no city, district or neighbourhood, so the base name
            // is used, then the base number, then a dash.
            if (loc == "–") return BaseName ?? BaseNumber ?? "–";
            return loc;
        }
    }
}
