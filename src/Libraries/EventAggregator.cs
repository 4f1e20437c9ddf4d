using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace EvraNix.EventAggregator;

/// <summary>
/// In-process messages that are not events of the store, such as file content changes.
/// </summary>
public interface IEventAggregatorPool
{
    /// <summary>Hands the message to every subscriber of its type.</summary>
    void Broadcast<T>(T message);

    /// <summary>Subscribes to messages of type <typeparamref name="T"/> until the result is disposed.</summary>
    IDisposable Subscribe<T>(Action<T> handler);
}

public sealed class EventAggregatorPool : IEventAggregatorPool
{
    private readonly ConcurrentDictionary<Type, ImmutableList<Delegate>> _handlers = new();

    public void Broadcast<T>(T message)
    {
        if (_handlers.TryGetValue(typeof(T), out var handlers))
            foreach (var handler in handlers)
                ((Action<T>)handler)(message);
    }

    public IDisposable Subscribe<T>(Action<T> handler)
    {
        _handlers.AddOrUpdate(typeof(T), _ => [handler], (_, list) => list.Add(handler));
        return new Subscription(() => _handlers.AddOrUpdate(typeof(T), _ => [], (_, list) => list.Remove(handler)));
    }

    private sealed class Subscription(Action unsubscribe) : IDisposable
    {
        public void Dispose() => unsubscribe();
    }
}
