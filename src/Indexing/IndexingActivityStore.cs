using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace EvraNix.Ide.Indexing;

/// <summary>
/// Observable, bounded, newest-first feed of indexing activity. Singleton + thread-safe; the bus
/// handler records into it, and the Index Activity monitor rereads <see cref="Items"/>, a copy taken
/// under the lock, on each <see cref="Changed"/>.
/// </summary>
public sealed class IndexingActivityStore
{
    /// <summary>
    /// Oldest entries beyond this count are dropped on every Record.
    /// </summary>
    public const int Capacity = 200;

    private readonly object _gate = new();
    private readonly ObservableCollection<IndexingActivity> _items = new();

    public ObservableCollection<IndexingActivity> Items
    {
        get { lock (_gate) return new(_items); }
    }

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
