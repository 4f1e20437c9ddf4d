/*
 * Registers the IDE's dependency-injection services in four groups: repository, Git and credential
 * services; chat processing with its AI tool registry; symbol indexing; and the indexing daemon.
 * Several concrete singletons are also exposed through an interface whose factory resolves the
 * same instance, so both names share one object and its state. The indexing group bridges
 * repositories found by CSharpIndexingService into the command bus. For each one it derives an id
 * from the repository name and a relative path from the longest matching storage base directory,
 * using IRepositoryStorageSettings as registered by AddIdeServices.
 */
using System.Security.Cryptography;
using System.Text;
using Anthropic;
using MicroPlumberd;
using MicroPlumberd.Services;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EvraNix.CSharp.Services;
using EvraNix.FileSystem;
using EvraNix.Ide.Chat;
using EvraNix.Ide.Chat.Tools;
using EvraNix.Ide.Git;
using EvraNix.Ide.Indexing;
using EvraNix.Ide.Intellisense;
using EvraNix.Ide.Repositories;
using EvraNix.Ide.Security;

using Npgsql;

namespace EvraNix.Ide;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Configuration is read when this method is called, not when services are resolved, so a
    /// missing CredentialSecret throws InvalidOperationException during startup registration. The
    /// secret and the resolved storage paths are captured by the singleton factories below.
    /// </summary>
    public static IServiceCollection AddIdeServices(this IServiceCollection services, IConfiguration configuration)
    {
        // Get required configuration
        var secret = configuration.GetCredentialSecret();
        // Null when RepositoryStoragePaths is absent; the value is passed to
        // RepositoryStorageSettings unchanged.
        var storagePaths = configuration.GetRepositoryStoragePaths();

        // Register repository storage settings
        services.AddSingleton<IRepositoryStorageSettings>(_ =>
            new RepositoryStorageSettings(storagePaths));

        // Register Git operations service
        services.AddSingleton<IGitOperations, GitOperations>();

        // Register credential encryption
        services.AddSingleton<ICredentialEncryption>(_ => new AesCredentialEncryption(secret));

        // Register CQRS command handlers
        services.AddSingletonCommandHandler<RepositoryCommandHandler>();
        services.AddSingletonCommandHandler<IoCommandHandler>();

        // Register event handler for read model
        services.AddSingletonEventHandler<GitRepositoryReadModel>();

        // Register interface pointing to the same singleton
        services.AddSingleton<IGitRepositoryReadModel>(sp =>
            sp.GetRequiredService<GitRepositoryReadModel>());

        // Register Path implementations
        services.AddSingleton<IGitPath, GitPathResolver>();
        services.AddSingleton<IGitFileSystem, GitFileSystem>();

        // Register CQRS event handler
        services.AddSingletonEventHandler<IoReadModel>(FromRelativeStreamPosition.End);

        return services;
    }

    /// <summary>
    /// Adds Claude chat processing services to the service collection.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">The configuration.</param>
    /// <param name="registerApiChatProcessor">If true, registers the ChatProcessor as an event handler and hosted service (API mode).</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddIdeChatServices(this IServiceCollection services, IConfiguration configuration, bool registerApiChatProcessor = true)
    {
        // Binds the "Claude" configuration section, which supplies ApiKey, BaseUrl and Model for
        // the client factory below.
        services.Configure<ChatProcessorOptions>(configuration.GetSection("Claude"));

        services.AddSingleton<IChatClient>(sp =>
        {
            var options = sp.GetRequiredService<IOptions<ChatProcessorOptions>>().Value;
            // Without an API key the factory yields null instead of a client, so anything that
            // depends on IChatClient has to cope with it being absent.
            if (string.IsNullOrEmpty(options.ApiKey)) return null!;

            return new AnthropicClient { ApiKey = options.ApiKey, BaseUrl = options.BaseUrl }
                .AsIChatClient(options.Model);
        });

        services.AddSingletonCommandHandler<ChatCommandHandler>();
        services.AddSingletonEventHandler<ChatReadModel>();
        // Resolves the ChatReadModel singleton registered on the line above, so the event handler
        // and the interface are the same instance.
        services.AddSingleton<IChatReadModel>(sp => sp.GetRequiredService<ChatReadModel>());
        services.AddSingletonEventHandler<TokenUsageReadModel>();

        // The registry starts from every IAiTool added through AddIaiTool and then adds the
        // built-in file, C#, NuGet, build and Git tools by type.
        services.AddSingleton<AiToolRegistry>(sp =>
            AiToolRegistry.From(sp.GetServices<IAiTool>())
                .Register<FileReadTool>()
                .Register<FileWriteTool>()
                .Register<FileEditTool>()
                .Register<FileListTool>()
                .Register<FileRemoveTool>()
                .Register<CSharpDiagnosticsTool>()
                .Register<CSharpSymbolInfoTool>()
                .Register<CSharpGetHelpTool>()
                .Register<NugetReadmeTool>()
                .Register<RestoreCsprojTool>()
                .Register<BuildCsprojTool>()
                .Register<GitAddTool>()
                .Register<GitCommitTool>()
                .Register<GitLogTool>()
                .Register<GitStatusTool>()
                .Register<GitPushTool>()
                .Register<GitPullTool>()
                .Register<GitRevertTool>()
                .Register<GitDiscardTool>());

        services.AddSingleton<ICSharpLanguageService, CSharpLanguageService>();
        services.AddSingleton<ToolInvoker>();
        // Same pattern as IChatReadModel: IToolInvoker and ToolInvoker resolve to one shared
        // instance.
        services.AddSingleton<IToolInvoker>(sp => sp.GetRequiredService<ToolInvoker>());
        services.AddSingleton<ChatProcessor>();

        // Only register ChatProcessor as event handler and hosted service in API mode
        if (registerApiChatProcessor)
        {
            // Subscribes from the end of the stream, so events stored before startup are not
            // replayed into ChatProcessor.
            services.AddSingletonEventHandler<ChatProcessor>(FromRelativeStreamPosition.End);
            services.AddHostedService<ChatProcessorStarter>();
        }

        return services;
    }

    /// <summary>
    /// Registers an IAI tool with the service collection.
    /// Tools registered this way are auto-discovered by AiToolRegistry.
    /// </summary>
    public static IServiceCollection AddIaiTool<T>(this IServiceCollection services)
        where T : class, IAiTool
    {
        return services.AddSingleton<IAiTool, T>();
    }

    public static IServiceCollection AddIdeIndexingServices(this IServiceCollection services, IConfiguration configuration, params string[] priorityNamespaces)
    {
        // Requires an NpgsqlDataSource registered elsewhere; the params array is handed to the
        // database as its PriorityNamespaces.
        services.AddSingleton<SymbolIndexDb>(sp =>
            new SymbolIndexDb(sp.GetRequiredService<NpgsqlDataSource>()) { PriorityNamespaces = priorityNamespaces });
        services.AddSingleton<SymbolHelpService>();
        services.AddSingleton<NugetRepository>();
        services.AddSingleton<NugetUpdateService>();
        services.AddSingleton<ProjectIndexer>();

        // The factory runs once for the singleton, so the RepositoryDetected handler is attached
        // exactly once per container.
        services.AddSingleton(sp =>
        {
            var indexer = sp.GetRequiredService<ProjectIndexer>();
            var logger = sp.GetService<ILogger<CSharpIndexingService>>();
            var db = sp.GetRequiredService<SymbolIndexDb>();
            var service = new CSharpIndexingService(indexer, db, logger);

            // Bridge discovered repositories into the CQRS command bus.
            var commandBus = sp.GetRequiredService<ICommandBus>();
            var log = sp.GetRequiredService<ILoggerFactory>().CreateLogger("CSharpIndexingService.RepositoryBridge");
            var storage = sp.GetRequiredService<IRepositoryStorageSettings>();

            // Runs as an async event handler, so the detecting code does not await it; every
            // failure of SendAsync is caught below rather than escaping.
            service.RepositoryDetected += async (_, e) =>
            {
                var diskPath = (AbsolutePath)e.DiskPath;
                // Null when the repository lies outside every configured base directory; such
                // repositories are logged and not registered.
                var relativePath = TryGetRelativePath(diskPath, storage.BaseDirectories);

                if (relativePath is null)
                {
                    log.LogWarning(
                        "Repository {Name} at {Path} is not under any configured BaseDirectory, skipping CQRS registration. Configure additional base directories via RepositoryStoragePaths.",
                        e.Name, e.DiskPath);
                    return;
                }

                // The id depends only on the name, so the same name always produces the same id
                // and a repeated detection targets the existing repository.
                var id = new GitRepositoryId(ToGuid(e.Name));
                try
                {
                    await commandBus.SendAsync(id, new RegisterLocalRepository
                    {
                        Name = e.Name,
                        RelativePath = relativePath.Value
                    });
                    log.LogInformation("Registered discovered repository: {Name} (relative: {RelativePath})", e.Name, relativePath);
                }
                catch (Exception ex)
                {
                    // Logged at Debug, because a repeated detection of an already registered
                    // repository ends up here.
                    log.LogDebug(ex, "Repository {Name} registration skipped (already exists or failed)", e.Name);
                }
            };

            return service;
        });

        return services;
    }

    public static IServiceCollection AddIdeIndexingDaemon(this IServiceCollection services, IConfiguration configuration)
    {
        // Binds the section named by ExtractorOptions.SectionName.
        services.Configure<ExtractorOptions>(configuration.GetSection(ExtractorOptions.SectionName));
        services.AddSingleton<IExtractorRunner, ExtractorRunner>();
        services.AddSingleton<IndexingActivityStore>();
        services.AddSingletonCommandHandler<IndexProjectCommandHandler>();

        return services;
    }

    /// <summary>
    /// Folds the 32-byte SHA-256 hash of the input into a 16-byte Guid. Encoding.Default is UTF-8
    /// on .NET Core, so the result stays stable across machines for the same text.
    /// </summary>
    private static Guid ToGuid(string input)
    {
        var hashBytes = SHA256.HashData(Encoding.Default.GetBytes(input));
        // v1 is bytes 0–7 XORed with bytes 16–23, and v2 is bytes 8–15 XORed with bytes 24–31,
        // each read as a little- or big-endian UInt64 according to the machine.
        var v1 = BitConverter.ToUInt64(hashBytes, 0) ^ BitConverter.ToUInt64(hashBytes, 16);
        var v2 = BitConverter.ToUInt64(hashBytes, 8) ^ BitConverter.ToUInt64(hashBytes, 24);

        Span<byte> s = stackalloc byte[16];
        BitConverter.TryWriteBytes(s, v1);
        // v2 fills the second half of the span, after the 8 bytes of v1, and is written in the
        // same machine byte order in which it was read.
        BitConverter.TryWriteBytes(s[8..], v2);
        return new Guid(s);
    }

    /// <summary>
    /// Picks the longest base directory that the path starts with. Example: with base directories
    /// /repos and /repos/work, the path /repos/work/app matches both, /repos/work is chosen and the
    /// result is app. Returns null when none matches or the list is empty.
    /// </summary>
    private static RelativePath? TryGetRelativePath(AbsolutePath absolutePath, IReadOnlyList<AbsolutePath> baseDirectories)
    {
        AbsolutePath? bestMatch = null;

        foreach (var baseDir in baseDirectories)
        {
            // The length comparison makes nested base directories take precedence over their
            // parents, whatever their order in the list.
            if (absolutePath.StartsWith(baseDir) && (bestMatch is null || baseDir.Length > bestMatch.Value.Length))
            {
                bestMatch = baseDir;
            }
        }

        return bestMatch is not null ? absolutePath - bestMatch.Value : null;
    }

}
