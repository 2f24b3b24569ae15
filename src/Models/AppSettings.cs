/*
 * Holds list and filter settings as a bindable object. Each setter writes its backing field and
 * raises PropertyChanged only when the new value differs, so bound views refresh once per real
 * change. By default, subscribers without contact records are shown and incomplete records are
 * kept. The global date filter starts off, with a full-day time window from 00:00 to 23:59.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GartaTro.UI.Models;

/// <summary>
/// Uygulama settings modeli
/// </summary>
public class AppSettings : INotifyPropertyChanged
{
    /// <summary>
    /// These defaults apply to every new instance until a caller or binding overwrites them.
    /// </summary>
    private bool _showSubscribersWithoutContacts = true;
    private bool _hideIncompleteRecords = false;
    private bool _isGlobalDateFilterEnabled = false;
    private DateTime? _globalStartDate;
    private DateTime? _globalEndDate;
    /// <summary>
    /// Times are held as text rather than TimeSpan, so any parsing happens where they are consumed;
    /// the two defaults span the whole day.
    /// </summary>
    private string _globalStartTime = "00:00";
    private string _globalEndTime = "23:59";
    
    /// <summary>
    /// Hiç çağrı kaydı olmayan aboneleri listeye dahil et
    /// </summary>
    public bool ShowSubscribersWithoutContacts
    {
        get => _showSubscribersWithoutContacts;
        set
        {
            // The equality guard suppresses redundant notifications, so assigning the current
            // value leaves listeners untouched.
            if (_showSubscribersWithoutContacts != value)
            {
                _showSubscribersWithoutContacts = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Eksik bilgili kayıtları listeye dahil etme (baz no boş, konum bilgisi yok)
    /// </summary>
    public bool HideIncompleteRecords
    {
        get => _hideIncompleteRecords;
        set
        {
            if (_hideIncompleteRecords != value)
            {
                _hideIncompleteRecords = value;
                OnPropertyChanged();
            }
        }
    }
    
    /// <summary>
    /// Genel tarih filtrelemesi aktif mi
    /// </summary>
    public bool IsGlobalDateFilterEnabled
    {
        get => _isGlobalDateFilterEnabled;
        set
        {
            if (_isGlobalDateFilterEnabled != value)
            {
                _isGlobalDateFilterEnabled = value;
                OnPropertyChanged();
            }
        }
    }
    
    /// <summary>
    /// Genel başlangıç tarihi
    /// </summary>
    public DateTime? GlobalStartDate
    {
        get => _globalStartDate;
        set
        {
            // Nullable DateTime equality treats two nulls as equal, so clearing an already empty
            // date raises no event.
            if (_globalStartDate != value)
            {
                _globalStartDate = value;
                OnPropertyChanged();
            }
        }
    }
    
    /// <summary>
    /// Genel bitiş tarihi
    /// </summary>
    public DateTime? GlobalEndDate
    {
        get => _globalEndDate;
        set
        {
            if (_globalEndDate != value)
            {
                _globalEndDate = value;
                OnPropertyChanged();
            }
        }
    }
    
    /// <summary>
    /// Genel başlangıç saati
    /// </summary>
    public string? GlobalStartTime
    {
        get => _globalStartTime;
        set
        {
            // String comparison here is ordinal and case-sensitive, so "00:00" and "0:00" count as
            // different values and raise a change.
            if (_globalStartTime != value)
            {
                _globalStartTime = value;
                OnPropertyChanged();
            }
        }
    }
    
    /// <summary>
    /// Genel bitiş saati
    /// </summary>
    public string? GlobalEndTime
    {
        get => _globalEndTime;
        set
        {
            if (_globalEndTime != value)
            {
                _globalEndTime = value;
                OnPropertyChanged();
            }
        }
    }
    
    public event PropertyChangedEventHandler? PropertyChanged;
    
    /// <summary>
    /// CallerMemberName supplies the calling property's name, so the setters pass no argument. The
    /// method is virtual so derived types can hook into notifications.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
