/*
 * Holds the state of one subscriber tab as bindable properties, along with the plain row classes
 * those properties collect. Fields marked with ObservableProperty get generated public properties
 * that raise change notifications. IsTimelineTab, IsNameSearchTab, NoResultsFound and
 * NameSearchResults are written by hand with SetProperty and notify in the same way. Flags such as
 * IsTimelineTab, IsCommonContactsTab, IsCommonBaseStationsTab and IsNameSearchTab mark which kind
 * of tab an instance is, and each kind has its own collections.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GartaTro.UI.Models;

namespace GartaTro.UI.ViewModels;

public partial class SubscriberTabItem : ObservableObject
{
    /// <summary>
    /// The generated PhoneNumber property raises PropertyChanged when set, as does every property
    /// generated from an attributed field below.
    /// </summary>
    [ObservableProperty]
    private string _phoneNumber = string.Empty;

    [ObservableProperty]
    private string _header = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// SetProperty assigns the value and raises PropertyChanged only when the new value differs
    /// from the old one.
    /// </summary>
    private bool _isTimelineTab;
    public bool IsTimelineTab
    {
        get => _isTimelineTab;
        set => SetProperty(ref _isTimelineTab, value);
    }

    [ObservableProperty]
    private Subscriber? _subscriber;

    /// <summary>
    /// Every collection starts empty rather than null, so callers can add rows straight away.
    /// Assigning a new collection notifies through the property, while adding items notifies
    /// through the collection itself.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Subscriber> _subscriberInfo = new();

    [ObservableProperty]
    private ObservableCollection<ContactDisplayItem> _contacts = new();

    [ObservableProperty]
    private ObservableCollection<BaseStationDisplayItem> _baseStations = new();

    [ObservableProperty]
    private ObservableCollection<ImeiDisplayItem> _imeiNumbers = new();

    /// <summary>
    /// The empty collection expression and new() both create an empty ObservableCollection.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<SameNameSubscriber> _sameNameSubscribers = [];

    [ObservableProperty]
    private ObservableCollection<Models.Analysis.TimelineRecord> _timelineRecords = [];

    [ObservableProperty]
    private bool _isCommonContactsTab;

    [ObservableProperty]
    private ObservableCollection<CommonContactDisplayItem> _commonContacts = [];

    [ObservableProperty]
    private int _analyzedSubscriberCount;

    [ObservableProperty]
    private string _analyzedSubscriberNames = string.Empty;

    [ObservableProperty]
    private bool _isCommonBaseStationsTab;

    [ObservableProperty]
    private ObservableCollection<CommonBaseStationDisplayItem> _commonBaseStations = [];

    private bool _isNameSearchTab;
    public bool IsNameSearchTab
    {
        get => _isNameSearchTab;
        set => SetProperty(ref _isNameSearchTab, value);
    }

    private bool _noResultsFound;
    public bool NoResultsFound
    {
        get => _noResultsFound;
        set => SetProperty(ref _noResultsFound, value);
    }

    /// <summary>
    /// NoResultsFound is a separate flag and is not computed from this collection's count, so
    /// whoever fills the results also sets it.
    /// </summary>
    private ObservableCollection<NameSearchResultItem> _nameSearchResults = [];
    public ObservableCollection<NameSearchResultItem> NameSearchResults
    {
        get => _nameSearchResults;
        set => SetProperty(ref _nameSearchResults, value);
    }
}

/// <summary>
/// BaseNo and ImeiNumber below read the same value as BaseNumber and IMEI; the subscriber detail
/// export reads them under those names. The tab fills no subscriber name or date per row.
/// </summary>
public class BaseStationDisplayItem
{
    public string BaseNumber { get; set; } = string.Empty;
    public int UsageCount { get; set; }
    /// <summary>
    /// BaseNo has no setter and always returns BaseNumber, which starts as an empty string.
    /// </summary>
    public string? BaseNo => BaseNumber;
    public string? AnalyzedSubscriberName { get; set; }
    public string? RecordDate { get; set; }
}

public class ImeiDisplayItem
{
    public string IMEI { get; set; } = string.Empty;
    public int UsageCount { get; set; }
    /// <summary>
    /// ImeiNumber has no setter and always mirrors IMEI.
    /// </summary>
    public string? ImeiNumber => IMEI;
    public string? AnalyzedSubscriberName { get; set; }
    public string? RecordDate { get; set; }
}

public class SameNameSubscriber
{
    public string PhoneNumber { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
}

/// <summary>
/// Per-subscriber usage is kept here as a dictionary, while the display item below holds it as a
/// UsageDetails string.
/// </summary>
public class CommonBaseStationItem
{
    public string BaseNo { get; set; } = string.Empty;
    public string BaseNumber { get; set; } = string.Empty;
    public string BaseCity { get; set; } = string.Empty;
    public string BaseDistrict { get; set; } = string.Empty;
    public string BaseAddress { get; set; } = string.Empty;
    public int TotalUsageCount { get; set; } // Sum of usage counts for all subscribers
    public int MatchingSubscriberCount { get; set; } // How many subscribers used this base station (min 2)
    /// <summary>
    /// A new dictionary is created for each instance, so items never share counts.
    /// </summary>
    public Dictionary<string, int> UsageCountsBySubscriber { get; set; } = new(); // Individual usage counts per subscriber
}

public class CommonBaseStationDisplayItem
{
    public string BaseNo { get; set; } = string.Empty;
    public string BaseNumber { get; set; } = string.Empty;
    public string BaseCity { get; set; } = string.Empty;
    public string BaseDistrict { get; set; } = string.Empty;
    public string BaseAddress { get; set; } = string.Empty;
    public int TotalUsageCount { get; set; } // Sum of usage counts for all subscribers
    public string UsageDetails { get; set; } = string.Empty; // Usage count per subscriber number
    public int MatchingSubscriberCount { get; set; } // How many subscribers used this base station (min 2)
    /// <summary>
    /// Computed on every read. For example, a MatchingSubscriberCount of 3 yields "3 Abone". The
    /// class raises no change notifications, so a bound view does not refresh on its own when the
    /// count changes.
    /// </summary>
    public string MatchingSubscriberCountDisplay => $"{MatchingSubscriberCount} Abone";
}
