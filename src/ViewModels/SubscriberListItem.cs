/*
 * Holds one subscriber row for the list view and tells bound views when any of its values change.
 * Most fields become change-notifying properties through the toolkit's generated code. IsSelected
 * also reports each real change to the SelectionChanged callback. BirthDate is reformatted on the
 * way in, and BirthSummary is built from BirthDate and BirthPlace, so setting either of them also
 * raises a change for BirthSummary.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Serilog;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models;
using GartaTro.UI.Services;

namespace GartaTro.UI.ViewModels;

public partial class SubscriberListItem : ObservableObject
{
    /// <summary>
    /// Gönderen numara
    /// </summary>
    [ObservableProperty]
    private string _phoneNumber = string.Empty;

    /// <summary>
    /// Ad Soyad
    /// </summary>
    [ObservableProperty]
    private string _fullName = string.Empty;

    /// <summary>
    /// Kimlik No
    /// </summary>
    [ObservableProperty]
    private string? _identityNo;

    /// <summary>
    /// İl
    /// </summary>
    [ObservableProperty]
    private string? _city;

    /// <summary>
    /// Operatör
    /// </summary>
    [ObservableProperty]
    private string? _operator;

    /// <summary>
    /// Rehberde kayıtlı mı?
    /// </summary>
    [ObservableProperty]
    private bool _hasContacts;

    /// <summary>
    /// İşlem seçili mi?
    /// </summary>
    private bool _isSelected;

    /// <summary>
    /// Seçim değiştiğinde tetiklenecek callback
    /// </summary>
    public Action<SubscriberListItem, bool>? SelectionChanged { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // SetProperty returns false when the value is unchanged, so setting the same value
            // again does not run the callback.
            if (SetProperty(ref _isSelected, value))
            {
                SelectionChanged?.Invoke(this, value);
            }
        }
    }

    private string? _birthDate;
    private string? _birthPlace;

    public string? BirthDate
    {
        get => _birthDate;
        set
        {
            // The incoming value is reformatted before the equality check, so the stored value and
            // the comparison both use the reformatted text.
            var cleaned = DateHelper.FormatBirthDate(value);
            if (SetProperty(ref _birthDate, cleaned))
            {
                // BirthSummary has no backing field and is computed on read, so its change has to
                // be raised here or bound views would keep the old text.
                OnPropertyChanged(nameof(BirthSummary));
            }
        }
    }

    public string? BirthPlace
    {
        get => _birthPlace;
        set
        {
            if (SetProperty(ref _birthPlace, value))
            {
                OnPropertyChanged(nameof(BirthSummary));
            }
        }
    }

    public string BirthSummary
    {
        get
        {
            // Examples: an empty date with place "P" gives "P"; both empty (place null) gives "";
            // date "D" with place "P" gives "D / P".
            if (string.IsNullOrWhiteSpace(BirthDate)) return BirthPlace ?? "";
            if (string.IsNullOrWhiteSpace(BirthPlace)) return BirthDate;
            return $"{BirthDate} / {BirthPlace}";
        }
    }

    /// <summary>
    /// Görüntüleme metni (Ad + Numara)
    /// </summary>
    public string DisplayText => $"{FullName} - {PhoneNumber}";
}
