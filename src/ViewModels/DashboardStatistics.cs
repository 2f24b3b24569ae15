namespace GartaTro.UI.ViewModels;

/// <summary>
/// Ana penceredeki kayıt sayıları; TotalRecords arama, mesaj, internet ve diğer arama kayıtlarının toplamıdır.
/// </summary>
public class DashboardStatistics
{
    public int TotalProjects { get; set; }
    public int TotalFiles { get; set; }
    public int TotalSubscribers { get; set; }
    public int TotalSubscriberRecords { get; set; }
    public int TotalCallRecords { get; set; }
    public int TotalMessageRecords { get; set; }
    public int TotalInternetRecords { get; set; }
    public int TotalOtherCallRecords { get; set; }
    public int TotalBaseStations { get; set; }
    public string? LastImportFileName { get; set; }

    public int TotalRecords => TotalCallRecords + TotalMessageRecords + TotalInternetRecords + TotalOtherCallRecords;
    public bool HasData => TotalFiles > 0;
}

/// <summary>
/// Ana penceredeki son işlemler listesinin öğesi.
/// </summary>
public class RecentActivity
{
}
