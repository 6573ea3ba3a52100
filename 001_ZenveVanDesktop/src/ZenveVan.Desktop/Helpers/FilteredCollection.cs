/*
 * Keeps a filtered copy of a source sequence as an observable list. The constructor subscribes to
 * the source's change events when it has them and builds the first copy. Each source change or
 * Refresh call rebuilds the copy whole. DeferRefresh holds back rebuilds until its last open scope
 * closes, and Dispose unsubscribes.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ZenveVan.Desktop.Helpers;

/// <summary>
/// Filtered snapshot view over an upstream collection.
/// Notifies on <see cref="Refresh"/> to drive a bound list.
/// </summary>
public sealed class FilteredCollection : ObservableCollection<object>, IDisposable
{
    private readonly IEnumerable _source;
    private readonly INotifyCollectionChanged? _notifications;
    private int _deferred;

    public Predicate<object>? Filter { get; set; }

    public FilteredCollection(IEnumerable source)
    {
        _source = source;
        _notifications = source as INotifyCollectionChanged;
        if (_notifications is not null)
            _notifications.CollectionChanged += OnChanged;
        Refresh();
    }

    private void OnChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        // Any change in the source recomputes the whole snapshot.
        Refresh();
    }

    public void Refresh()
    {
        // While any deferral scope is open, rebuilds are skipped; closing the last scope runs one.
        if (_deferred > 0) return;

        // A null Filter keeps every item. The result is made into an array before Items is
        // cleared, so the source is read in full first.
        var filtered = _source.Cast<object?>().Where(x => Filter?.Invoke(x!) ?? true).ToArray();
        // Writing to Items raises no events, so the three notifications below announce the rebuilt
        // list once, as a Reset.
        Items.Clear();
        foreach (var item in filtered)
            Items.Add(item);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    public IDisposable DeferRefresh()
    {
        _deferred++;
        return new Deferred(this);
    }

    public void Dispose()
    {
        if (_notifications is not null)
            _notifications.CollectionChanged -= OnChanged;
    }

    private sealed class Deferred : IDisposable
    {
        private readonly FilteredCollection _owner;
        public Deferred(FilteredCollection owner) => _owner = owner;
        public void Dispose()
        {
            if (--_owner._deferred == 0)
                _owner.Refresh();
        }
    }
}
