/*
 * Row model for the import wizard's file grid, observable so the grid updates as each file's state
 * changes. The CommunityToolkit source generator turns every [ObservableProperty] field into a
 * public property that raises change notification and then calls the matching partial On…Changed
 * hook. Those hooks keep two computed displays in step: a change to the number or name
 * re-announces SubscriberDisplay, and a change to either date rebuilds DateRangeDisplay. FileName,
 * FilePath and FileSize are plain properties and raise no notification.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GartaTro.UI.Models;

/// <summary>
/// İçe aktarma sihirbazı için dosya satır modeli.
/// </summary>
public partial class ImportFileItem : ObservableObject
{
    // ================================================================
    // DOSYA BİLGİLERİ
    // ================================================================

    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string FileSize { get; set; } = string.Empty;

    // ================================================================
    // CDR SAHİBİ
    // ================================================================

    [ObservableProperty]
    private string _queriedNumber;

    [ObservableProperty]
    private string _subscriberName;

    /// <summary>
    /// Grid'de gösterilecek: CDR sahibi hat bilgisi (isim + numara veya sadece numara).
    /// </summary>
    public string SubscriberDisplay
    {
        // Prefers name with number: name "A" and number "5551234567" give "A (5551234567)". If
        // only one is present, that one is shown alone. If both are missing or whitespace, the
        // result is "-".
        get
        {
            if (!string.IsNullOrWhiteSpace(SubscriberName) && !string.IsNullOrWhiteSpace(QueriedNumber))
                return $"{SubscriberName} ({QueriedNumber})";
            if (!string.IsNullOrWhiteSpace(SubscriberName))
                return SubscriberName;
            if (!string.IsNullOrWhiteSpace(QueriedNumber))
                return QueriedNumber;
            return "-";
        }
    }

    // ================================================================
    // TARİH ARALIĞI
    // ================================================================

    [ObservableProperty]
    private string _dateRangeDisplay = "-";

    [ObservableProperty]
    private DateTime? _startDate;

    [ObservableProperty]
    private DateTime? _endDate;
    // ================================================================
    // ÇAKIŞMA
    // ================================================================

    [ObservableProperty]
    private bool _hasDateOverlap;

    [ObservableProperty]
    private string _overlapWarning;

    // ================================================================
    // DURUM & İLERLEME
    // ================================================================

    [ObservableProperty]
    private string _status = "Kuyrukta";

    /// <summary>
    /// Starts paired with the initial Status. Nothing in this class updates the colour when Status
    /// changes, so both must be set together.
    /// </summary>
    [ObservableProperty]
    private string _statusBadgeColor = "#64748B";

    /// <summary>
    /// New rows start selected.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected = true;

    [ObservableProperty]
    private int _importedRecordCount;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private bool _isCompleted;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _isDuplicate;

    /// <summary>
    /// Grid'de gösterilecek formatlı süre.
    /// </summary>
    [ObservableProperty]
    private string _durationDisplay = "-";

    /// <summary>
    /// SubscriberDisplay has no backing field, so without these two hooks the grid would keep the
    /// old text after QueriedNumber or SubscriberName changes.
    /// </summary>
    partial void OnQueriedNumberChanged(string value) => OnPropertyChanged(nameof(SubscriberDisplay));
    partial void OnSubscriberNameChanged(string value) => OnPropertyChanged(nameof(SubscriberDisplay));
    partial void OnStartDateChanged(DateTime? value) => UpdateDateRangeDisplay();
    partial void OnEndDateChanged(DateTime? value) => UpdateDateRangeDisplay();

    /// <summary>
    /// Formats dates as dd.MM.yyyy and shows "?" for the missing side. A start with no end gives
    /// "dd.MM.yyyy - ?", and an end with no start gives "? - dd.MM.yyyy". With neither date it
    /// resets to "-".
    /// </summary>
    private void UpdateDateRangeDisplay()
    {
        if (StartDate.HasValue && EndDate.HasValue)
        {
            DateRangeDisplay = $"{StartDate.Value:dd.MM.yyyy} - {EndDate.Value:dd.MM.yyyy}";
        }
        else if (StartDate.HasValue)
        {
            DateRangeDisplay = $"{StartDate.Value:dd.MM.yyyy} - ?";
        }
        else if (EndDate.HasValue)
        {
            DateRangeDisplay = $"? - {EndDate.Value:dd.MM.yyyy}";
        }
        else
        {
            DateRangeDisplay = "-";
        }
    }
}
