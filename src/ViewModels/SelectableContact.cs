using CommunityToolkit.Mvvm.ComponentModel;

namespace GartaTro.UI.ViewModels;

/// <summary>
/// İki kişi arasındaki eşleşme için seçilebilir kişi
/// </summary>
public partial class SelectableContact : ObservableObject
{
    /// <summary>
    /// The ObservableProperty fields generate public properties. ContactIcon and ContactCountColor
    /// are computed without change notifications, so they do not refresh on their own when
    /// ContactCount changes.
    /// </summary>
    [ObservableProperty]
    private string _phoneNumber = string.Empty;
    
    [ObservableProperty]
    private string _fullName = string.Empty;
    
    [ObservableProperty]
    private string? _identityNo;
    
    [ObservableProperty]
    private int _contactCount;
    
    [ObservableProperty]
    private bool _isSelected;
    
    [ObservableProperty]
    private string _displayText = string.Empty;
    
    /// <summary>
    /// Arama sayısına göre simge belirleme
    /// </summary>
    public string ContactIcon
    {
        get
        {
            // Thresholds are strict, so a count of exactly 100 still shows the lower tier. The
            // checks run from highest to lowest and the first match wins.
            if (ContactCount > 100)
                return "🔥";
            if (ContactCount > 50)
                return "📞";
            if (ContactCount > 10)
                return "💬";
            return "📱";
        }
    }
    
    /// <summary>
    /// Arama sayısına göre renk belirleme
    /// </summary>
    public string ContactCountColor
    {
        get
        {
            // Uses the same strict thresholds as ContactIcon, so the icon and colour always agree.
            // Zero and negative counts fall through to grey.
            if (ContactCount > 100)
                return "#E74C3C"; // Kırmızı - Çok yoğun
            if (ContactCount > 50)
                return "#E67E22"; // Turuncu - Yoğun
            if (ContactCount > 10)
                return "#F39C12"; // Sarı - Normal
            return "#95A5A6"; // Gri - Az
        }
    }
}
