using CommunityToolkit.Mvvm.ComponentModel;

namespace GartaTro.UI.ViewModels;

/// <summary>
/// Hızlı seçim listesindeki tekil abone; yalnızca IsSelected değişikliği bildirilir.
/// </summary>
public partial class SubscriberQuickItem : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public int Id { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Surname { get; set; } = string.Empty;
    public string FullName => $"{Name} {Surname}".Trim();
    public string IdentityNo { get; set; } = string.Empty;
    public string BirthDate { get; set; } = string.Empty;
    public string BirthPlace { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Operator { get; set; } = string.Empty;
    public string ProjectName { get; set; } = string.Empty;
}
