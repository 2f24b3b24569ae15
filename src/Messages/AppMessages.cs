namespace GartaTro.UI.Messages;

/// <summary>
/// Ana penceredeki global tarih/saat filtresi değiştiğinde analiz pencerelerine gönderilir.
/// </summary>
public sealed class DateFilterChangedMessage(bool isEnabled, DateTime? startDate, DateTime? endDate, string startTimeText, string endTimeText)
{
    public bool IsEnabled { get; } = isEnabled;
    public DateTime? StartDate { get; } = startDate;
    public DateTime? EndDate { get; } = endDate;
    public string StartTimeText { get; } = startTimeText;
    public string EndTimeText { get; } = endTimeText;
}

/// <summary>
/// Proje listesi değiştiğinde (içe aktarma, silme) gönderilir; null ise seçim alıcıya bırakılır.
/// </summary>
public sealed class ProjectListChangedMessage(string? selectedProjectName)
{
    public string? SelectedProjectName { get; } = selectedProjectName;
}

/// <summary>
/// Veritabanı tamamen temizlendiğinde gönderilir.
/// </summary>
public sealed class DatabaseClearedMessage
{
}
