// In-memory stand-in for the MicroPlumberd library (event store, aggregates, command bus and
// subscriptions), which no package registry serves. Only the members the IDE's code calls are here.
// Unlike the real store, which delivers events to subscribers asynchronously, this one hands every
// appended event to its subscribers before AppendEvent returns.
using Microsoft.Extensions.DependencyInjection;

namespace MicroPlumberd;

[AttributeUsage(AttributeTargets.Class)]
public sealed class OutputStreamAttribute(string outputStreamName) : Attribute
{
    public string OutputStreamName { get; } = outputStreamName;
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class EventHandlerAttribute : Attribute;

[AttributeUsage(AttributeTargets.Class)]
public sealed class CommandHandlerAttribute : Attribute;

/// <summary>Marks an aggregate. Snapshots are not needed in memory, so SnapshotEvery is not used.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class AggregateAttribute : Attribute
{
    public int SnapshotEvery { get; set; }
}

/// <summary>Where a subscription begins: every stored event first, or only later ones.</summary>
public enum FromRelativeStreamPosition { Start, End }

/// <summary>What a handler learns about an event besides its body.</summary>
/// <param name="Id">The id the event was appended under.</param>
public sealed record Metadata(string Id, long Position, DateTime Created)
{
    public T StreamId<T>() where T : IParsable<T> => T.Parse(Id, null);
}

public interface IEventHandler
{
    Task Handle(Metadata m, object ev);
}

/// <summary>The event types a handler takes.</summary>
public interface ITypeRegister
{
    static abstract IEnumerable<Type> Types { get; }
}

public interface IPlumberInstance
{
    /// <summary>Stores the event in the stream of <paramref name="id"/> and hands it to subscribers.</summary>
    Task AppendEvent(object ev, object id);
    /// <summary>Stores a new aggregate's pending events; throws when its stream already has events.</summary>
    Task SaveNew<T>(T aggregate) where T : IAggregate;
    Task SaveChanges<T>(T aggregate) where T : IAggregate;
    /// <summary>Replays the aggregate's stream; an empty stream gives a new aggregate.</summary>
    Task<T> Get<T>(object id) where T : IAggregate;
}

public interface IAggregate
{
    object Id { get; }
    IReadOnlyList<object> PendingEvents { get; }
    void Rehydrate(IEnumerable<object> events);
    void AckCommitted();
}

/// <summary>
/// Base of event-sourced aggregates. A pending event is applied to State at once and queued until
/// saved; the aggregate supplies the event-to-state dispatch through <see cref="Apply"/>.
/// </summary>
public abstract class AggregateBase<TId, TState>(TId id) : IAggregate where TId : notnull where TState : new()
{
    private readonly List<object> _pending = new();

    public TId Id { get; } = id;
    protected TState State { get; private set; } = new();

    protected abstract TState Apply(TState state, object ev);

    protected void AppendPendingChange(object ev)
    {
        State = Apply(State, ev);
        _pending.Add(ev);
    }

    object IAggregate.Id => Id;
    IReadOnlyList<object> IAggregate.PendingEvents => _pending;
    void IAggregate.Rehydrate(IEnumerable<object> events)
    {
        foreach (var ev in events) State = Apply(State, ev);
    }
    void IAggregate.AckCommitted() => _pending.Clear();
}

public interface ICommandBus
{
    /// <summary>Runs the handler registered for the command's type; its exceptions reach the sender.</summary>
    Task SendAsync(object recipientId, object command);
}

public interface ICommandHandler
{
    Task<object?> Execute(string id, object command);
}

public interface ICommandHandler<in TCommand>
{
    Task<object?> Execute(string id, TCommand command);
}

public interface ICommandHandler<TId, in TCommand> : ICommandHandler<TCommand> where TId : IParsable<TId>
{
    Task<object?> Execute(TId id, TCommand command);
    Task<object?> ICommandHandler<TCommand>.Execute(string id, TCommand command) => Execute(TId.Parse(id, null), command);
}

/// <summary>Lets a command handler register itself and name the commands it takes.</summary>
public interface IServiceTypeRegister
{
    static abstract IServiceCollection RegisterHandlers(IServiceCollection services, bool scoped);
    static abstract IEnumerable<Type> CommandTypes { get; }
    static abstract IEnumerable<Type> ReturnTypes { get; }
    static abstract IEnumerable<Type> FaultTypes { get; }
}
