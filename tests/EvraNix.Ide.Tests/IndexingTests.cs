/*
 * These tests cover C# symbol indexing. An IndexProject command sent over the bus runs an
 * extractor program and stores its types in SymbolIndexDb. It also records one IndexingActivity
 * per command, and SymbolHelpService and the chat tools read those types back. Each database test
 * creates its own TestDatabase and starts a host with the connection string, the extractor path
 * and optional priority namespaces. Further tests cover how ExtractorRunner.ResolveLauncher picks
 * the program to start, concurrent reads of IndexingActivityStore, reading NuGet READMEs and
 * discovering repositories under the storage roots.
 */
using EvraNix.CSharp.Services;
using EvraNix.Ide.Chat.Tools;
using EvraNix.Ide.Indexing;
using EvraNix.Ide.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using static EvraNix.CSharp.Services.SymbolExtractor;

namespace EvraNix.Ide.Tests;

public class IndexingTests
{
    // The stand-in extractor, built beside this test project in the same configuration; its own dll
    // (public types, XML doc file, one package beside it) is the project indexed here.
    private static readonly string StubBin = AppContext.BaseDirectory.Replace(
        Path.Combine("tests", "EvraNix.Ide.Tests"), Path.Combine("stubs", "SymbolExtractor"));
    /// <summary>
    /// The extractor executable has no file extension.
    /// </summary>
    private static readonly string Extractor = Path.Combine(StubBin, "SymbolExtractor");

    /// <summary>
    /// Maps the connection string and extractor path onto the PostgreSQL and
    /// Indexing:LinuxExtractorPath settings.
    /// </summary>
    private static Task<IdeTestHost> StartAsync(string connectionString, string extractorPath, params string[] priorityNamespaces) =>
        StartAsync(new() { ["PostgreSQL"] = connectionString, ["Indexing:LinuxExtractorPath"] = extractorPath }, priorityNamespaces);

    private static Task<IdeTestHost> StartAsync(Dictionary<string, string?> settings, params string[] priorityNamespaces) =>
        IdeTestHost.StartAsync(settings,
            (services, config) =>
            {
                // The data source is created when it is first resolved, from the connection string
                // in the merged configuration.
                services.AddSingleton(_ => NpgsqlDataSource.Create(config.GetPostgreSqlConnectionString()));
                services.AddIdeIndexingServices(config, priorityNamespaces);
                services.AddIdeIndexingDaemon(config);
            });

    /// <summary>
    /// ProjectPath is always the same csproj, so tests vary only the assembly and the hash. The
    /// project path and hash pair is what IsProjectUpToDateAsync checks.
    /// </summary>
    private static IndexProject Command(string assembly, string hash) => new()
    {
        ProjectPath = Path.Combine(StubBin, "SymbolExtractor.csproj"),
        AssemblyPath = assembly,
        Tfm = "net10.0",
        Toolchain = "linux",
        Configuration = "Debug",
        AssemblyHash = hash,
    };

    /// <summary>
    /// The help tools look up SymbolHelpService in the context under this key.
    /// </summary>
    private static ToolContext HelpContext(SymbolHelpService help)
    {
        var context = new ToolContext();
        context.SetContext("SymbolHelpService", help);
        return context;
    }

    [Fact]
    public async Task IndexProject_StoresTypesOfBuiltAssembly_AndHelpToolFindsThem()
    {
        await using var db = await TestDatabase.CreateAsync();
        await using var host = await StartAsync(db.ConnectionString, Extractor);

        // The activity can be read straight after Send, so it is recorded before the command
        // completes.
        await host.Send(new IndexProjectId(Guid.NewGuid()), Command(Path.Combine(StubBin, "SymbolExtractor.dll"), "h1"));

        var activity = Assert.Single(host.Get<IndexingActivityStore>().Items);
        Assert.Equal(IndexingOutcome.Indexed, activity.Outcome);
        Assert.True(activity.SourceTypes > 0);
        Assert.Equal(1, activity.PackageTypes);

        var tool = new CSharpGetHelpTool(HelpContext(host.Get<SymbolHelpService>()));
        // Help starts with the kind and the full type name, then the summary and members in
        // signature — summary form.
        var help = await tool.csharp_get_help("SymbolExtractorStub.Program");
        Assert.StartsWith("class SymbolExtractorStub.Program", help);
        Assert.Contains("Entry point of the symbol extractor stand-in.", help);
        Assert.Contains("Int32 Main(String[] args) — Prints the ExtractResult JSON", help);
        Assert.Contains("Package: System.Reflection.MetadataLoadContext 10.0.15", await tool.csharp_get_help("PathAssemblyResolver"));
    }

    [Fact]
    public async Task IndexProject_SameHashAgain_IsNoOpWithoutRunningExtractor()
    {
        await using var db = await TestDatabase.CreateAsync();
        // An extractor that cannot start: running it would record Error.
        await using var host = await StartAsync(db.ConnectionString, "/nonexistent/extractor");
        // Storing symbols for hash h1 marks the project up to date. The command with the same hash
        // must then record NoOp and never start the unreachable extractor.
        var command = Command("/nonexistent/App.dll", "h1");
        host.Get<SymbolIndexDb>().UpsertProjectSymbols(command.ProjectPath, "h1", new ExtractResult());

        await host.Send(new IndexProjectId(Guid.NewGuid()), command);

        Assert.Equal(IndexingOutcome.NoOp, Assert.Single(host.Get<IndexingActivityStore>().Items).Outcome);
    }

    [Fact]
    public async Task IndexProject_FailingExtractor_RecordsErrorAndFailsCommand()
    {
        await using var db = await TestDatabase.CreateAsync();
        await using var host = await StartAsync(db.ConnectionString, Extractor);

        var command = Command(Path.Combine(StubBin, "Missing.dll"), "h1");
        // The command's exception message and the recorded error must be the same text.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => host.Send(new IndexProjectId(Guid.NewGuid()), command));

        var activity = Assert.Single(host.Get<IndexingActivityStore>().Items);
        Assert.Equal(IndexingOutcome.Error, activity.Outcome);
        Assert.Contains("Assembly not found", activity.Error);
        Assert.Equal(ex.Message, activity.Error);
        // A failed run must not mark the project as up to date for its hash.
        Assert.False(await host.Get<SymbolIndexDb>().IsProjectUpToDateAsync(command.ProjectPath, "h1"));
    }

    [Fact]
    public async Task IndexProject_ExtractorPastTimeout_IsKilledAndRecordedAsError()
    {
        await using var db = await TestDatabase.CreateAsync();
        var slow = Path.Combine(Directory.CreateTempSubdirectory("evranix-slow-").FullName, "extractor");
        // The script writes its own process id next to itself ($0.pid), then execs sleep. exec
        // keeps the same id, so the file names the sleeping process.
        File.WriteAllText(slow, "#!/bin/sh\necho $$ > \"$0.pid\"\nexec sleep 60\n");
        File.SetUnixFileMode(slow, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // A one-second timeout ends the run long before sleep 60 would.
        await using var host = await StartAsync(new()
        {
            ["PostgreSQL"] = db.ConnectionString, ["Indexing:LinuxExtractorPath"] = slow, ["Indexing:TimeoutSeconds"] = "1",
        });

        // ThrowsAnyAsync also accepts subclasses of OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => host.Send(new IndexProjectId(Guid.NewGuid()), Command("/x/App.dll", "h1")));

        Assert.Equal(IndexingOutcome.Error, Assert.Single(host.Get<IndexingActivityStore>().Items).Outcome);
        var pid = File.ReadAllText(slow + ".pid").Trim();
        // The third field of /proc/<pid>/stat is the process state. The check passes once the
        // process is gone or is a zombie (Z), which shows it was killed.
        await Poll.Until(() => !File.Exists($"/proc/{pid}/stat") || File.ReadAllText($"/proc/{pid}/stat").Split(' ')[2] == "Z", 5);
    }

    [Fact]
    public async Task IndexingActivityStore_ItemsReadWhileRecording_AreWhole()
    {
        var store = new IndexingActivityStore();
        // Writes 20000 entries while the loop below keeps reading Items.
        var writer = Task.Run(() =>
        {
            for (var i = 0; i < 20000; i++)
                store.Record(new IndexingActivity(DateTimeOffset.UtcNow, $"p{i}.csproj", "linux", IndexingOutcome.NoOp, 0, 0, null));
        });
        // Every snapshot read during writing must be free of null entries.
        while (!writer.IsCompleted)
            Assert.All(store.Items, a => Assert.NotNull(a));
        await writer;
        // Items lists the newest first, so the last record, p19999, is at index 0.
        Assert.Equal("p19999.csproj", store.Items[0].ProjectPath);
    }

    [Fact]
    public void ResolveLauncher_MapsToolchainAndPlatform()
    {
        // The toolchain name is matched without regard to case. Off Windows, linux runs the
        // extractor path directly with no prefix arguments.
        var (exe, prefix) = ExtractorRunner.ResolveLauncher("LINUX", "win.exe", "/opt/extractor", onWindows: false);
        Assert.Equal("/opt/extractor", exe);
        Assert.Empty(prefix);

        (exe, prefix) = ExtractorRunner.ResolveLauncher("linux", "win.exe", "/opt/extractor", onWindows: true);
        Assert.Equal("wsl.exe", exe);
        Assert.Equal(["-e", "/opt/extractor"], prefix);

        (exe, prefix) = ExtractorRunner.ResolveLauncher("Win", "win.exe", "/opt/extractor", onWindows: true);
        Assert.Equal("win.exe", exe);
        Assert.Empty(prefix);

        // The throws, in order: a win toolchain off Windows, a blank Windows path, an empty Linux
        // path, and an empty toolchain (ArgumentException).
        Assert.Throws<InvalidOperationException>(() => ExtractorRunner.ResolveLauncher("win", "win.exe", "/opt/extractor", false));
        Assert.Throws<InvalidOperationException>(() => ExtractorRunner.ResolveLauncher("win", " ", "/opt/extractor", true));
        Assert.Throws<InvalidOperationException>(() => ExtractorRunner.ResolveLauncher("linux", "win.exe", "", false));
        Assert.Throws<ArgumentException>(() => ExtractorRunner.ResolveLauncher("", "win.exe", "/opt/extractor", false));
    }

    [Fact]
    public async Task GetSymbolHelp_ExactThenPartialWithPriorityNamespacesFirst()
    {
        await using var db = await TestDatabase.CreateAsync();
        await using var host = await StartAsync(db.ConnectionString, Extractor, "Prio");
        var index = host.Get<SymbolIndexDb>();
        // Every test type is a class whose summary is "About <name>." followed by its given
        // members.
        static TypeSymbol Type(string ns, string name, params MemberSymbol[] members) =>
            new() { FullName = $"{ns}.{name}", Namespace = ns, Kind = "class", Summary = $"About {name}.", Members = [.. members] };

        // The project is indexed under h1 and then h2, and the second upsert replaces the first
        // one's types.
        index.UpsertProjectSymbols("app.csproj", "h1", new ExtractResult { SourceTypes = [Type("Old", "Widget")] });
        index.UpsertProjectSymbols("app.csproj", "h2", new ExtractResult
        {
            SourceTypes = [Type("Other", "Widget", new MemberSymbol { Name = "Run", Kind = "method", Signature = "Void Run()", Summary = "Runs." })],
            PackageTypes =
            [
                new PackageTypes { PackageId = "Pkg", Version = "1.0.0", Types = [Type("Prio.Core", "WidgetHost"), Type("PrioExtra", "Widget")] },
            ],
        });
        var help = host.Get<SymbolHelpService>();

        // An exact full-name match prints kind and name, the summary, then a Members block with
        // signature — summary lines.
        Assert.Equal("class Other.Widget\nAbout Widget.\n\nMembers:\n  Void Run() — Runs.\n", help.GetSymbolHelp("Other.Widget")!.ReplaceLineEndings("\n"));
        // Prio.Core is a priority namespace; PrioExtra is not, though it starts with the same letters.
        Assert.Equal(
            "class Prio.Core.WidgetHost\nPackage: Pkg 1.0.0\nAbout WidgetHost.\n\nOther matches:\n  Other.Widget\n  PrioExtra.Widget\n",
            help.GetSymbolHelp("widget")!.ReplaceLineEndings("\n"));
        // Re-indexing replaced the project's earlier types.
        Assert.Null(help.GetSymbolHelp("Old.Widget"));
        // A query that matches nothing gives null.
        Assert.Null(help.GetSymbolHelp("Gadget"));
        // Only the latest hash counts as up to date.
        Assert.True(await index.IsProjectUpToDateAsync("app.csproj", "h2"));
        Assert.False(await index.IsProjectUpToDateAsync("app.csproj", "h1"));
    }

    [Fact]
    public async Task NugetReadmeTool_ReadsReadmeOfRestoredPackage()
    {
        // No TestDatabase is created for this test; only a data source object is built.
        await using var source = NpgsqlDataSource.Create("Host=127.0.0.1");
        var tool = new NugetReadmeTool(HelpContext(new SymbolHelpService(new SymbolIndexDb(source))));

        // xunit names its README in a subfolder through the nuspec; both packages are restored for this project.
        Assert.StartsWith("# About xUnit.net", await tool.nuget_readme("xunit", "2.9.3"));
        Assert.Contains("Npgsql is the open source .NET data provider", await tool.nuget_readme("Npgsql", "10.0.3"));
        // An unknown version returns a message, not an exception.
        Assert.Equal("No README found for xunit 0.0.0-missing.", await tool.nuget_readme("xunit", "0.0.0-missing"));
    }

    [Fact]
    public async Task DiscoverRepositories_RegistersRepositoryUnderBaseDirectory_SkipsOneOutside()
    {
        await using var host = await IdeTestHost.StartAsync(configure: (services, config) =>
        {
            services.AddSingleton(_ => NpgsqlDataSource.Create("Host=127.0.0.1"));
            services.AddIdeIndexingServices(config);
        });
        // Parent of the created .git folder is team/app, the folder expected to be registered.
        var inside = Directory.CreateDirectory(Path.Combine(host.Root, "team", "app", ".git")).Parent!.FullName;
        var outside = Directory.CreateTempSubdirectory("evranix-outside-").FullName;
        Directory.CreateDirectory(Path.Combine(outside, "lonely", ".git"));
        var readModel = host.Get<GitRepositoryReadModel>();

        try
        {
            // One root is the host's storage folder and the other is outside it. Only the
            // repository under the storage folder may be registered.
            host.Get<CSharpIndexingService>().DiscoverRepositories([host.Root, outside]);

            // Registration shows up in the read model later, so this polls for it.
            var entity = await Eventually(() => readModel.Items.FirstOrDefault(e => e.Name == "app"));
            Assert.Equal(inside, (string?)entity.LocalPath);
            Assert.DoesNotContain(readModel.Items, e => e.Name == "lonely");
        }
        finally
        {
            Directory.Delete(outside, recursive: true);
        }
    }

    /// <summary>
    /// Tries up to 100 times, 50 ms apart (about 5 s), and returns the first non-null probe result.
    /// </summary>
    private static async Task<T> Eventually<T>(Func<T?> probe) where T : class
    {
        for (var i = 0; i < 100; i++)
        {
            if (probe() is { } value)
                return value;
            await Task.Delay(50);
        }
        throw new TimeoutException("Condition not met within 5 s.");
    }
}
