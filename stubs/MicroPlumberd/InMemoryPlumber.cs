// In-memory stand-in for MicroPlumberd: see Abstractions.cs. The real store delivers asynchronously.
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MicroPlumberd;

/// <summary>
/// Thread-safe event store with one global order. Appends are serialised, and each appended event
/// reaches every subscriber whose types hold its type, in order, before the append returns.
/// </summary>
public sealed class InMemoryEventStore(ILogger<InMemoryEventStore> logger)
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly List<(Metadata Metadata, object Event)> _all = new();
    private readonly Dictionary<string, List<object>> _streams = new();
    private readonly List<(IEventHandler Handler, HashSet<Type> Types)> _subscribers = new();

    public async Task Append(string stream, string id, IReadOnlyList<object> events, bool expectNew)
    {
        await _gate.WaitAsync();
        try
        {
            if (!_streams.TryGetValue(stream, out var list))
                _streams[stream] = list = new List<object>();
            else if (expectNew && list.Count > 0)
                throw new InvalidOperationException($"Stream {stream} already exists");

            foreach (var ev in events)
            {
                var metadata = new Metadata(id, _all.Count, DateTime.UtcNow);
                list.Add(ev);
                _all.Add((metadata, ev));
                foreach (var (handler, types) in _subscribers)
                    if (types.Contains(ev.GetType()))
                        await Deliver(handler, metadata, ev);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<object>> Read(string stream)
    {
        await _gate.WaitAsync();
        try
        {
            return _streams.TryGetValue(stream, out var list) ? list.ToArray() : [];
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task Subscribe(IEventHandler handler, IEnumerable<Type> types, FromRelativeStreamPosition start)
    {
        var typeSet = types.ToHashSet();
        await _gate.WaitAsync();
        try
        {
            if (start == FromRelativeStreamPosition.Start)
                foreach (var (metadata, ev) in _all)
                    if (typeSet.Contains(ev.GetType()))
                        await Deliver(handler, metadata, ev);
            _subscribers.Add((handler, typeSet));
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task Deliver(IEventHandler handler, Metadata metadata, object ev)
    {
        try
        {
            await handler.Handle(metadata, ev);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Handler {Handler} failed on {Event}", handler.GetType().Name, ev.GetType().Name);
        }
    }
}

/// <summary>Events appended under an id go to the stream named by the event's output stream and the id.</summary>
public sealed class PlumberInstance(InMemoryEventStore store) : IPlumberInstance
{
    public Task AppendEvent(object ev, object id)
    {
        var category = ev.GetType().GetCustomAttribute<OutputStreamAttribute>()?.OutputStreamName ?? ev.GetType().Name;
        return store.Append($"{category}-{id}", id.ToString()!, [ev], expectNew: false);
    }

    public Task SaveNew<T>(T aggregate) where T : IAggregate => Save(aggregate, expectNew: true);

    public Task SaveChanges<T>(T aggregate) where T : IAggregate => Save(aggregate, expectNew: false);

    public async Task<T> Get<T>(object id) where T : IAggregate
    {
        var aggregate = (T)Activator.CreateInstance(typeof(T), id)!;
        aggregate.Rehydrate(await store.Read(StreamOf<T>(id)));
        return aggregate;
    }

    private async Task Save<T>(T aggregate, bool expectNew) where T : IAggregate
    {
        await store.Append(StreamOf<T>(aggregate.Id), aggregate.Id.ToString()!, aggregate.PendingEvents.ToArray(), expectNew);
        aggregate.AckCommitted();
    }

    private static string StreamOf<T>(object id) => $"{typeof(T).Name}-{id}";
}

public sealed class CommandBus(IServiceProvider serviceProvider) : ICommandBus
{
    public async Task SendAsync(object recipientId, object command)
    {
        var handlerType = typeof(ICommandHandler<>).MakeGenericType(command.GetType());
        var handler = serviceProvider.GetService(handlerType)
            ?? throw new InvalidOperationException($"No command handler for {command.GetType().Name}");
        var execute = handlerType.GetMethod(nameof(ICommandHandler<object>.Execute))!;
        await (Task<object?>)execute.Invoke(handler, BindingFlags.DoNotWrapExceptions, null, [recipientId.ToString(), command], null)!;
    }
}

/// <summary>Checks the command's DataAnnotations before the inner handler runs.</summary>
public sealed class CommandHandlerAttributeValidator<TCommand>(ICommandHandler<TCommand> inner) : ICommandHandler<TCommand>
    where TCommand : notnull
{
    public Task<object?> Execute(string id, TCommand command)
    {
        Validator.ValidateObject(command, new ValidationContext(command), validateAllProperties: true);
        return inner.Execute(id, command);
    }
}

/// <summary>A handler registered by AddSingletonEventHandler, subscribed when the host starts.</summary>
public sealed record EventHandlerRegistration(Type HandlerType, IEnumerable<Type> Types, FromRelativeStreamPosition Start);

public sealed class SubscriptionStarter(InMemoryEventStore store, IEnumerable<EventHandlerRegistration> registrations, IServiceProvider serviceProvider) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var registration in registrations)
            await store.Subscribe((IEventHandler)serviceProvider.GetRequiredService(registration.HandlerType), registration.Types, registration.Start);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
