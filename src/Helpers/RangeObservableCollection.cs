using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace GartaTro.UI.Helpers;

/// <summary>
/// AddRange destekleyen ObservableCollection.
/// Her eleman icin ayri ayri CollectionChanged tetiklemek yerine
/// toplu ekleme yapar ve tek bir Reset bildirimi gonderir.
/// </summary>
public class RangeObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// While true, both overrides drop every notification, so a bulk operation raises nothing until
    /// NotifyReset runs after the flag is cleared.
    /// </summary>
    private bool _suppressNotification;

    public RangeObservableCollection() : base() { }
    public RangeObservableCollection(IEnumerable<T> collection) : base(collection) { }
    public RangeObservableCollection(List<T> list) : base(list) { }

    /// <summary>
    /// Bildirimler sadece toplu operasyon bitince yapilir.
    /// </summary>
    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        // Only individual Add/Remove events are dropped here; the final Reset still reaches
        // listeners because the flag is already false when it is raised.
        if (!_suppressNotification)
            base.OnCollectionChanged(e);
    }

    /// <summary>
    /// Property changed bildirimlerini de bastir.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        if (!_suppressNotification)
            base.OnPropertyChanged(e);
    }

    /// <summary>
    /// Toplu ekleme — sadece bir kez bildirim gonderir.
    /// </summary>
    public void AddRange(IEnumerable<T>? items)
    {
        if (items == null)
            return;

        // The work is wrapped in a delegate so a caller on a background thread can hand the whole
        // batch to the UI thread in one step.
        System.Action action = () =>
            {
                _suppressNotification = true;
                try
                {
                    // Items are enumerated on the dispatcher thread, so a lazy sequence is evaluated
                    // there rather than on the caller's thread.
                    foreach (var item in items)
                        base.Add(item);
                }
                finally
                {
                    // The flag must be cleared before NotifyReset, otherwise the Reset and the
                    // Count/Item[] events would be suppressed as well.
                    _suppressNotification = false;

                    // Tum degisikligi tek bir kez bildir
                    NotifyReset();
                }
            };

        InvokeOnDispatcher(action);
    }

    /// <summary>
    /// Tum icerigi temizle, yeni items ile degistir — tek bir kez bildirim gonderir.
    /// </summary>
    public void ReplaceAll(IEnumerable<T>? items)
    {
        System.Action action = () =>
            {
                _suppressNotification = true;
                try
                {
                    // Items.Clear() works on the inner list directly, so no Remove events are built;
                    // the single Reset below covers both the clear and the adds.
                    Items.Clear();
                    // A null argument leaves the collection empty but still sends the Reset.
                    if (items != null)
                        foreach (var item in items)
                            base.Add(item);
                }
                finally
                {
                    _suppressNotification = false;

                    // Tek bir yenileme bildirimi
                    NotifyReset();
                }
            };

        InvokeOnDispatcher(action);
    }

    /// <summary>
    /// Count, indexer ve Reset bildirimlerini gonderir.
    /// </summary>
    private void NotifyReset()
    {
        // Bindings on Count and the indexer would otherwise stay stale, because every per-item
        // PropertyChanged was dropped.
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>
    /// Islemi UI thread'inde calistirir; zaten UI thread'indeyse dogrudan cagirir.
    /// </summary>
    private static void InvokeOnDispatcher(System.Action action)
    {
        // Without a running Application (for example in tests), the action runs synchronously on
        // the current thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Invoke blocks until the UI thread has finished, so the collection is fully updated when
        // AddRange or ReplaceAll returns.
        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.Invoke(action);
        else
            action();
    }
}
