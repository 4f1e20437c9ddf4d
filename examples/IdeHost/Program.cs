// Host example: the part of an IDE front end that wires the library, starts it, sends commands
// and shows read models. Reads lines from standard input until it ends:
//   send COMMAND ID JSON | show repos | show chat CHATID | show tools | show usage [REPOID]
//   show tree REPOID | show activity | wait CHATID
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvraNix.CSharp.Services;
using EvraNix.EventAggregator;
using EvraNix.Ide;
using EvraNix.Ide.Chat;
using EvraNix.Ide.Git;
using EvraNix.Ide.Indexing;
using EvraNix.Ide.Repositories;
using MicroPlumberd;
using MicroPlumberd.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

// Builds a console host that registers the event store, command bus, IDE and chat services, and
// adds the indexing services only when PostgreSQL is configured. It then reads one command per
// line from standard input, runs it against services taken from the started host, and writes
// either a reply or "error: message" to standard output. Command types are found by their simple
// name and filled in from JSON. Repository trees are subscribed on first request and reused after
// that.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
// The console logger sends every level from Trace up to standard error, so log lines do not mix
// with the replies written to standard output.
builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
builder.Services.AddPlumberd();
builder.Services.AddSingleton<IEventAggregatorPool, EventAggregatorPool>();
builder.Services.AddIdeServices(builder.Configuration);
builder.Services.AddIdeChatServices(builder.Configuration);
// Indexing is optional: without a PostgreSQL connection string, no data source or indexing
// services are registered, and the discovery step below is skipped.
var indexing = builder.Configuration.IsPostgreSqlConfigured();
if (indexing)
{
    builder.Services.AddSingleton(NpgsqlDataSource.Create(builder.Configuration.GetPostgreSqlConnectionString()));
    builder.Services.AddIdeIndexingServices(builder.Configuration);
    builder.Services.AddIdeIndexingDaemon(builder.Configuration);
}

using var host = builder.Build();
// StartAsync returns once the hosted services have started, unlike RunAsync, so the read loop
// below can run while they work.
await host.StartAsync();
var services = host.Services;
// Printed from whatever thread publishes the event, so these lines can appear between command
// replies.
services.GetRequiredService<IEventAggregatorPool>().Subscribe<GitFileContentChanged>(e => Console.WriteLine($"file changed: {e.Path}"));
// Discovery runs synchronously before the first command is read and raises RepositoryDetected for
// each working copy under the configured base directories.
if (indexing)
    services.GetRequiredService<CSharpIndexingService>().DiscoverRepositories(
        services.GetRequiredService<IRepositoryStorageSettings>().BaseDirectories.Select(d => (string)d));

// The Web defaults give camelCase, case-insensitive property names; enums are read and written as
// their names, and relaxed escaping keeps non-ASCII text readable in the output.
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, Converters = { new JsonStringEnumConverter() } };
// Looks types up by simple name, so the Single call below throws when a name is unknown or is
// shared by two types; the catch block reports either case as an error line.
var commandTypes = typeof(CreateRepository).Assembly.GetTypes().Where(t => t.Namespace?.StartsWith("EvraNix.Ide") == true).ToLookup(t => t.Name);
// Keeps each repository's IO subscription for the whole session, so a second "show tree" for the
// same repository reuses it.
var trees = new ConcurrentDictionary<GitRepositoryId, RepositoryIoSubscription>();

while (Console.ReadLine() is { } line)
{
    // A limit of four pieces keeps the JSON body of "send" whole even if it contains spaces, and
    // repeated spaces between words are ignored. For example, "send CreateRepository r1 {"name":
    // "a b"}" gives four words, the last being the whole JSON.
    var words = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
    try
    {
        // List patterns match the exact word count, so "show usage" picks the total usage and
        // "show usage ID" picks one repository's stats.
        switch (words)
        {
            case ["send", var name, var id, var body]:
                var command = JsonSerializer.Deserialize(body, commandTypes[name].Single(), json)!;
                await services.GetRequiredService<ICommandBus>().SendAsync(id, command);
                Console.WriteLine("ok");
                break;
            case ["show", "repos"]:
                Show(services.GetRequiredService<GitRepositoryReadModel>().Items);
                break;
            case ["show", "chat", var chatId]:
                Show(services.GetRequiredService<IChatReadModel>().GetSession(ChatId.Parse(chatId)));
                break;
            case ["show", "tools"]:
                Show(services.GetRequiredService<IChatReadModel>().GetToolInvocations());
                break;
            case ["show", "usage"]:
                Show(services.GetRequiredService<TokenUsageReadModel>().GetTotalUsage());
                break;
            case ["show", "usage", var repoId]:
                Show(services.GetRequiredService<TokenUsageReadModel>().GetStats(GitRepositoryId.Parse(repoId)));
                break;
            case ["show", "tree", var repoId]:
                var id2 = GitRepositoryId.Parse(repoId);
                // An unknown repository id ends this command with an error line before any
                // subscription is made.
                var repo = services.GetRequiredService<GitRepositoryReadModel>().GetById(id2) ?? throw new InvalidOperationException($"Repository {repoId} not found");
                if (!trees.TryGetValue(id2, out var tree))
                    trees[id2] = tree = await services.GetRequiredService<IoReadModel>().SubscribeAsync(id2, repo.LocalPath!);
                Show(tree.Io.RootNodes);
                break;
            case ["show", "activity"]:
                Show(services.GetRequiredService<IndexingActivityStore>().Items);
                break;
            case ["wait", var chatId]:
                var session = services.GetRequiredService<IChatReadModel>().GetSession(ChatId.Parse(chatId));
                // Polls every 100 ms, for at most 1200 rounds (about two minutes), while the
                // session is processing or its last message is still the user's. It prints
                // nothing, whether the wait ends or times out.
                for (var i = 0; i < 1200 && (session.IsProcessing || session.Messages.LastOrDefault()?.Role == ChatMessageRole.User); i++)
                    await Task.Delay(100);
                break;
            default:
                Console.WriteLine("error: unknown command");
                break;
        }
    }
    catch (Exception ex)
    {
        // Any failure, including bad JSON, an unparsable id or an unknown command type, is
        // reported on one line, and the loop goes on to the next input line.
        Console.WriteLine($"error: {ex.Message}");
    }
}

// Reached when standard input ends, because ReadLine then returns null.
await host.StopAsync();

void Show(object value) => Console.WriteLine(JsonSerializer.Serialize(value, json));
