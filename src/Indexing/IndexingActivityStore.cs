using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace EvraNix.Ide.Indexing;

/// <summary>
/// Observable, bounded, newest-first feed of indexing activity. Singleton + thread-safe; the Index
/// Activity monitor binds to <see cref="Items"/>, and the bus handler records into it.
/// </summary>
public sealed class IndexingActivityStore
{
    /// <summary>
    /// Oldest entries beyond this count are dropped on every Record.
    /// </summary>
    public const int Capacity = 200;

    private readonly object _gate = new();
    private readonly ObservableCollection<IndexingActivity> _items = new();

    public ObservableCollection<IndexingActivity> Items => _items;

    public event NotifyCollectionChangedEventHandler? Changed;

    public void Record(IndexingActivity activity)
    {
        lock (_gate)
        {
            // Index 0 holds the newest entry; trimming removes from the tail, so the oldest go
            // first.
            _items.Insert(0, activity);
            while (_items.Count > Capacity)
                _items.RemoveAt(_items.Count - 1);
        }
        // Raised outside the lock so handlers cannot deadlock against Record; Reset tells binders
        // to reread the whole list.
        Changed?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
