/*
 * StartAsync builds and starts a host that tests use through Get and Send. Send passes an
 * aggregate id and a command to the command bus, so handler exceptions reach the awaiting test.
 * Configuration is layered in order: the base storage and secret keys, then the optional settings,
 * then the configure hook, which runs after AddIdeServices so it can add to the registrations.
 * DisposeAsync stops the host before deleting its temporary folder.
 */
using EvraNix.EventAggregator;
using EvraNix.Ide.Repositories;
using MicroPlumberd;
using MicroPlumberd.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace EvraNix.Ide.Tests;

/// <summary>
/// A started host wired as a program would wire the library: AddPlumberd, the event-aggregator
/// pool and AddIdeServices over a fresh temporary storage folder.
/// </summary>
public sealed class IdeTestHost : IAsyncDisposable
{
    private readonly IHost _host;

    private IdeTestHost(IHost host, string root)
    {
        _host = host;
        Root = root;
    }

    /// <summary>The repository storage base directory.</summary>
    public string Root { get; }

    public IServiceProvider Services => _host.Services;

    /// <summary>
    /// GetRequiredService throws if T is not registered.
    /// </summary>
    public T Get<T>() where T : notnull => _host.Services.GetRequiredService<T>();

    public Task Send(object id, object command) => Get<ICommandBus>().SendAsync(id, command);

    public static async Task<IdeTestHost> StartAsync(
        Dictionary<string, string?>? settings = null,
        Action<IServiceCollection, IConfiguration>? configure = null)
    {
        // Each host gets its own new temporary folder, so tests never share repository storage.
        var root = Directory.CreateTempSubdirectory("evranix-").FullName;
        var builder = Host.CreateApplicationBuilder();
        // Clearing the providers keeps logging out of test output.
        builder.Logging.ClearProviders();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            [IdeConfigurationExtensions.RepositoryStoragePathsKey] = root,
            [IdeConfigurationExtensions.CredentialSecretKey] = "test-secret",
        });
        // Sources added later win on duplicate keys, so settings can replace the storage path or
        // secret set above.
        if (settings != null)
            builder.Configuration.AddInMemoryCollection(settings);

        builder.Services.AddPlumberd();
        builder.Services.AddSingleton<IEventAggregatorPool, EventAggregatorPool>();
        builder.Services.AddIdeServices(builder.Configuration);
        // Runs after the library's own registrations, so tests can add services that depend on
        // them.
        configure?.Invoke(builder.Services, builder.Configuration);

        var host = builder.Build();
        // The hosted services are started before the host is handed back.
        await host.StartAsync();
        return new IdeTestHost(host, root);
    }

    /// <summary>Creates a repository through the bus and returns its id.</summary>
    public async Task<Git.GitRepositoryId> CreateRepositoryAsync(string name)
    {
        // Each call makes a new id, so two calls with the same name create two different
        // aggregates.
        var id = Git.GitRepositoryId.New();
        await Send(id, new CreateRepository { Name = name });
        return id;
    }

    public async ValueTask DisposeAsync()
    {
        // The host is stopped first, so no service is still writing into Root when it is deleted.
        await _host.StopAsync();
        _host.Dispose();
        // A folder that is locked or cannot be removed is left behind instead of failing the test.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
