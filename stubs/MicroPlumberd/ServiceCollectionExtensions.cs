// In-memory stand-in for MicroPlumberd: see Abstractions.cs. The real store delivers asynchronously.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace MicroPlumberd.Services;

public static class ServiceCollectionExtensions
{
    /// <summary>Registers the store, IPlumberInstance, ICommandBus and the subscription starter.</summary>
    public static IServiceCollection AddPlumberd(this IServiceCollection services)
    {
        services.TryAddSingleton<InMemoryEventStore>();
        services.TryAddSingleton<IPlumberInstance, PlumberInstance>();
        services.TryAddSingleton<ICommandBus, CommandBus>();
        services.AddHostedService<SubscriptionStarter>();
        return services;
    }

    public static IServiceCollection AddSingletonCommandHandler<T>(this IServiceCollection services) where T : IServiceTypeRegister
        => T.RegisterHandlers(services, false);

    /// <summary>Registers <typeparamref name="T"/> once as a singleton and subscribes it when the host starts.</summary>
    public static IServiceCollection AddSingletonEventHandler<T>(this IServiceCollection services, FromRelativeStreamPosition start = FromRelativeStreamPosition.Start)
        where T : class, IEventHandler, ITypeRegister
    {
        services.TryAddSingleton<T>();
        services.AddSingleton(new EventHandlerRegistration(typeof(T), T.Types, start));
        return services;
    }
}
