/*
 * Tests each chat AI tool against a real git repository in a started IdeTestHost. Tests call the
 * tool methods directly and check their exact reply strings and their effects on disk, in git and
 * on the event aggregator. Before every test, InitializeAsync registers the chat services plus the
 * private EchoTool, creates the "alpha" repository with a.txt committed on branch dev, and builds
 * one shared ToolContext for it. DisposeAsync stops the host, so each test starts from the same
 * committed state. The last tests cover lazy ToolContext values, how AiToolRegistry combines its
 * tools, and how IToolInvoker dispatches and records a call.
 */
using System.ComponentModel;
using EvraNix.EventAggregator;
using EvraNix.Ide.Chat;
using EvraNix.Ide.Chat.Tools;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;
using MicroPlumberd;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;

namespace EvraNix.Ide.Tests;

public class AiToolTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before any test method, so the null!
    /// placeholders are never read.
    /// </summary>
    private IdeTestHost _host = null!;
    private GitRepositoryId _repo;
    private ToolContext _ctx = null!;

    /// <summary>
    /// Working directory of the repository TestRepo.CreateAsync creates under its default name
    /// "alpha".
    /// </summary>
    private string Root => Path.Combine(_host.Root, "alpha");
    /// <summary>
    /// Read and Write take paths relative to Root, such as "src/x/b.cs". Write does not create
    /// folders, so tests create parent directories first.
    /// </summary>
    private string Read(string path) => File.ReadAllText(Path.Combine(Root, path));
    private void Write(string path, string text) => File.WriteAllText(Path.Combine(Root, path), text);

    public async Task InitializeAsync()
    {
        _host = await IdeTestHost.StartAsync(null, (services, configuration) =>
        {
            services.AddIdeChatServices(configuration);
            // EchoTool is registered on top of the chat services, so this host offers one more
            // tool than AddIdeChatServices alone: 20 here against 19 in
            // AddIdeChatServices_Offers19Tools.
            services.AddIaiTool<EchoTool>();
        });
        _repo = await TestRepo.CreateAsync(_host);
        // Built only after the repository exists, because the context stores its id.
        _ctx = Context(_repo, Root);
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();

    /// <summary>A tool context with the keys ChatProcessor fills, from the started host's services.</summary>
    private ToolContext Context(GitRepositoryId repo, string? root)
    {
        var ctx = new ToolContext();
        // A null root leaves RepositoryRoot unset, which the git_status test uses to reach the
        // "root not set" error.
        if (root != null) ctx.SetContext(ToolContextKeys.RepositoryRoot, root);
        ctx.SetContext(ToolContextKeys.RepositoryId, repo);
        ctx.SetContext(ToolContextKeys.GitFileSystem, _host.Get<IGitFileSystem>());
        ctx.SetContext(ToolContextKeys.CommandBus, _host.Get<ICommandBus>());
        ctx.SetContext(ToolContextKeys.GitOperations, _host.Get<IGitOperations>());
        // Default options, so git_commit uses the default CommitAuthorName that the commit test
        // compares against.
        ctx.SetContext(ToolContextKeys.ChatProcessorOptions, new ChatProcessorOptions());
        ctx.SetContext(ToolContextKeys.EventAggregatorPool, _host.Get<IEventAggregatorPool>());
        return ctx;
    }

    /// <summary>
    /// Collects the relative path of every GitFileContentChanged published on the host's pool. The
    /// list only fills with events raised after the subscription, so call this before the tool
    /// acts.
    /// </summary>
    private List<string> ChangedFiles()
    {
        var changed = new List<string>();
        _host.Get<IEventAggregatorPool>().Subscribe<GitFileContentChanged>(e => changed.Add(e.Path.Path));
        return changed;
    }

    [Fact]
    public async Task FileRead_ReturnsTextOrNotFound()
    {
        var tool = new FileReadTool(_ctx);
        // "hello from a" is the content TestRepo commits for a.txt; b.txt was never created, so
        // the tool returns its not-found error.
        Assert.Equal("hello from a", await tool.file_read("a.txt"));
        Assert.Equal("Error: File not found: b.txt", await tool.file_read("b.txt"));
    }

    [Fact]
    public async Task FileWrite_CreatesFoldersAndBroadcastsChange()
    {
        var changed = ChangedFiles();
        // 5 is the length of "class". src/x does not exist beforehand, so the write must create
        // both folders and raise exactly one change event with the relative path.
        Assert.Equal("Written 5 characters to src/x/b.cs", await new FileWriteTool(_ctx).file_write("src/x/b.cs", "class"));
        Assert.Equal("class", Read("src/x/b.cs"));
        Assert.Equal(["src/x/b.cs"], changed);
    }

    [Fact]
    public async Task FileEdit_ReplacesOnlyAUniqueFragment()
    {
        var changed = ChangedFiles();
        var tool = new FileEditTool(_ctx);
        // "two" occurs twice and "one" once, so only "one" can be replaced.
        Write("b.txt", "one two two");
        Assert.Equal("Error: File not found: c.txt", await tool.file_edit("c.txt", "one", "1"));
        Assert.Equal("Error: oldText cannot be empty", await tool.file_edit("b.txt", "", "1"));
        Assert.StartsWith("Error: Text not found in b.txt.", await tool.file_edit("b.txt", "three", "3"));
        Assert.StartsWith("Error: Text appears 2 times in b.txt.", await tool.file_edit("b.txt", "two", "2"));
        // None of the four refused edits above may raise a change event.
        Assert.Empty(changed);
        Assert.Equal("Replaced text in b.txt", await tool.file_edit("b.txt", "one", "1"));
        // The one successful edit changes the file and raises exactly one event, for b.txt.
        Assert.Equal(("1 two two", "b.txt"), (Read("b.txt"), Assert.Single(changed)));
    }

    [Fact]
    public async Task FileList_ListsDirectoriesThenFiles()
    {
        var tool = new FileListTool(_ctx);
        Directory.CreateDirectory(Path.Combine(Root, "src", "empty"));
        Write("src/b.cs", "abc");
        // The directory line comes before the file even though "empty" sorts after "b.cs", so
        // directories are listed first. Sizes are in bytes ("abc" is 3), and lines are joined with
        // "\n".
        Assert.Equal("[DIR]  src/empty\n[FILE] src/b.cs (3 bytes)", await tool.file_list("src"));
        // a.txt holds "hello from a", which is 12 bytes.
        Assert.Contains("[FILE] a.txt (12 bytes)", await tool.file_list("."));
        Assert.Equal("Directory is empty: src/empty", await tool.file_list("src/empty"));
        Assert.Equal("Error: Directory not found: nope", await tool.file_list("nope"));
    }

    [Fact]
    public async Task FileRemove_DeletesFileOrReportsMissing()
    {
        var tool = new FileRemoveTool(_ctx);
        Assert.Equal("Removed a.txt", await tool.file_remove("a.txt"));
        Assert.False(File.Exists(Path.Combine(Root, "a.txt")));
        // After the first removal the file is gone, so the same call now reports not found.
        Assert.Equal("Error: File not found: a.txt", await tool.file_remove("a.txt"));
    }

    [Fact]
    public async Task GitStatus_ShowsBranchAndChanges_NoRootIsError()
    {
        Write("a.txt", "changed");
        Write("b.txt", "new");
        var status = await new GitStatusTool(_ctx).git_status();
        Assert.Contains("Branch: dev", status);
        Assert.Contains("Staged: 0 file(s)", status);
        // a.txt is tracked and modified (M), b.txt is untracked (?). Neither is staged, giving 0
        // staged and 2 unstaged. Line endings are normalized because the output may use platform
        // newlines.
        Assert.Contains("Unstaged: 2 file(s)\n  M a.txt\n  ? b.txt", status.ReplaceLineEndings("\n"));
        Assert.Equal("Error: Repository root not set in context", await new GitStatusTool(Context(_repo, null)).git_status());
    }

    [Fact]
    public async Task GitAdd_StagesListedOrAllChanges_RefusesOutsidePaths()
    {
        var tool = new GitAddTool(_ctx);
        Write("a.txt", "changed");
        Write("b.txt", "new");
        Write("c.txt", "new");
        // ../x.txt resolves outside Root, so the whole call returns the bounds error even though
        // b.txt is inside.
        Assert.Equal("Error: Path is outside repository bounds", await tool.git_add("b.txt,../x.txt"));
        // The blank entry between the commas is skipped, leaving two paths.
        Assert.Equal("Staged 2 file(s).", await tool.git_add("a.txt, ,b.txt"));
        Assert.Contains("Staged: 2 file(s)", await new GitStatusTool(_ctx).git_status());
        // "." stages every remaining unstaged change, here only c.txt. A second "." finds nothing
        // left and returns its own message.
        Assert.Equal("Staged 1 file(s).", await tool.git_add("."));
        Assert.Equal("No unstaged changes to stage.", await tool.git_add("."));
    }

    [Fact]
    public async Task GitCommitAndLog_CommitStagedWithConfiguredAuthor_NothingStagedIsError()
    {
        Write("b.txt", "new");
        await new GitAddTool(_ctx).git_add("b.txt");
        var committed = await new GitCommitTool(_ctx).git_commit("add b");
        // git_log prints newest first, one commit per line. The first token of each line is the
        // short hash that git_commit also reports.
        var log = (await new GitLogTool(_ctx).git_log()).Trim().Split('\n');

        // The two commits are "add b" and TestRepo's "init", whose author is "T".
        Assert.Equal(2, log.Length);
        Assert.Equal($"Committed {log[0].Split(' ')[0]}: add b", committed);
        Assert.EndsWith($"{new ChatProcessorOptions().CommitAuthorName} add b", log[0]);
        Assert.EndsWith("T init", log[1]);
        // git_log(1) limits the output to the newest commit.
        Assert.Single((await new GitLogTool(_ctx).git_log(1)).Trim().Split('\n'));
        // Nothing is staged any more, so a second commit is refused.
        Assert.StartsWith("Error: ", await new GitCommitTool(_ctx).git_commit("nothing"));
    }

    [Fact]
    public async Task GitDiscard_RestoresListedOrAllFiles_RefusesOutsidePaths()
    {
        var tool = new GitDiscardTool(_ctx);
        Write("a.txt", "changed");
        Assert.Equal("Error: Path is outside repository bounds", await tool.git_discard("../a.txt"));
        Assert.StartsWith("Error: No paths given", await tool.git_discard(" , ,"));
        Assert.Equal("changed", Read("a.txt"));
        Assert.Equal("Discarded changes in 1 file(s).", await tool.git_discard("a.txt"));
        Assert.Equal("hello from a", Read("a.txt"));
        Write("a.txt", "changed again");
        Assert.Equal("Discarded all uncommitted changes.", await tool.git_discard("."));
        Assert.Equal("hello from a", Read("a.txt"));
    }

    [Fact]
    public async Task GitRevert_UndoesCommit_UnknownOrEmptyHashIsError()
    {
        Write("a.txt", "changed");
        await new GitAddTool(_ctx).git_add("a.txt");
        // Splitting "Committed <sha>: change a" on space and colon gives ["Committed", sha, "",
        // "change", "a"], so index 1 is the hash.
        var sha = (await new GitCommitTool(_ctx).git_commit("change a")).Split(' ', ':')[1];

        Assert.Equal($"Reverted commit {sha}.", await new GitRevertTool(_ctx).git_revert(sha));
        // The revert restores a.txt to its committed content.
        Assert.Equal("hello from a", Read("a.txt"));
        Assert.StartsWith("Error: ", await new GitRevertTool(_ctx).git_revert("0000000"));
        Assert.Equal("Error: Commit hash is required", await new GitRevertTool(_ctx).git_revert(""));
    }

    [Fact]
    public async Task GitPushAndPull_UseOrigin_NoOriginIsError()
    {
        // A fresh test repository has no remote, so push fails before any network work.
        Assert.Equal("Error: No origin remote configured", await new GitPushTool(_ctx).git_push());

        var origin = Path.Combine(_host.Root, "origin.git");
        // A bare repository under the host root acts as origin. Local dev tracks refs/heads/dev
        // there, giving push and pull an upstream.
        LibGit2Sharp.Repository.Init(origin, isBare: true);
        using (var local = new LibGit2Sharp.Repository(Root))
        {
            local.Network.Remotes.Add("origin", origin);
            local.Branches.Update(local.Head, b => b.Remote = "origin", b => b.UpstreamBranch = "refs/heads/dev");
        }
        Assert.Equal("Pushed successfully.", await new GitPushTool(_ctx).git_push());
        // The push delivered dev, whose tip is still TestRepo's "init" commit.
        using (var bare = new LibGit2Sharp.Repository(origin))
            Assert.Equal("init", bare.Branches["dev"].Tip.MessageShort);

        Assert.Equal("Pulled successfully.", await new GitPullTool(_ctx).git_pull());
        var entity = _host.Get<GitRepositoryReadModel>().GetById(_repo)!;
        // After the pull, the repository read model shows the repository synced on dev with no
        // error.
        Assert.Equal((GitRepoStatus.Synced, "dev", null), (entity.Status, entity.CurrentBranch, entity.ErrorMessage));
    }

    [Fact]
    public async Task RestoreAndBuildCsproj_RunDotnet_OnlyForExistingCsproj()
    {
        // Turns off MSBuild node reuse and the shared compiler server, so dotnet leaves no worker
        // processes running after the test.
        Environment.SetEnvironmentVariable("MSBUILDDISABLENODEREUSE", "1");
        Environment.SetEnvironmentVariable("UseSharedCompilation", "false");
        Directory.CreateDirectory(Path.Combine(Root, "lib"));
        Write("lib/Lib.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
        Write("lib/C.cs", "public class C { }");
        var restore = new RestoreCsprojTool(_ctx);
        var build = new BuildCsprojTool(_ctx);

        // C.cs exists, so these calls fail on the .csproj extension check rather than on a missing
        // file.
        Assert.Equal("Error: path must point to a .csproj file", await restore.restore_csproj("lib/C.cs"));
        Assert.Equal("Error: path must point to a .csproj file", await build.build_csproj("lib/C.cs"));
        Assert.Equal("Error: File not found: x.csproj", await restore.restore_csproj("x.csproj"));
        Assert.Equal("Error: File not found: x.csproj", await build.build_csproj("x.csproj"));
        // Call order matters here. The first build runs before any restore and must fail with exit
        // 1. Only after restore_csproj does the build succeed and write bin/Debug/net10.0/Lib.dll.
        Assert.StartsWith("dotnet build failed (exit 1)", await build.build_csproj("lib/Lib.csproj"));
        Assert.StartsWith("dotnet restore succeeded (exit 0)", await restore.restore_csproj("lib/Lib.csproj"));
        Assert.StartsWith("dotnet build succeeded (exit 0)", await build.build_csproj("lib/Lib.csproj"));
        Assert.True(File.Exists(Path.Combine(Root, "lib", "bin", "Debug", "net10.0", "Lib.dll")));
    }

    [Fact]
    public async Task ToolContext_FactoryKeyReadWhileItRuns_GivesEveryReaderTheValue()
    {
        var ctx = new ToolContext();
        using var entered = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // A factory value: the first reader signals entered, then blocks inside the factory until
        // release is set.
        ctx.SetContext<object>("key", () => { entered.Set(); release.Wait(); return "value"; });
        var first = Task.Run(() => ctx.GetContext<object>("key"));
        entered.Wait();
        // This second read starts while the factory is still running.
        var second = Task.Run(() => ctx.GetContext<object>("key"));
        // Gives the second reader up to 500 ms to return or block before the factory is released.
        await Task.WhenAny(second, Task.Delay(500));
        release.Set();
        // Both readers must end up with the factory's value, whichever of them ran it.
        Assert.Equal(["value", "value"], await Task.WhenAll(first, second));
    }

    [Fact]
    public void AiToolRegistry_JoinsDiAndFactoryTools_DuplicateDiNamesRefused()
    {
        // 19 tools from AddIdeChatServices plus EchoTool.
        Assert.Equal(20, _host.Get<AiToolRegistry>().CreateFunctions(_ctx).Count);
        // From takes ready tool instances, and Register adds FileReadTool as a type built for each
        // context. CreateFunctions lists the instances first, then the registered types.
        var registry = AiToolRegistry.From([new EchoTool()]).Register<FileReadTool>();
        Assert.Equal(["echo", "file_read"], registry.CreateFunctions(_ctx).Select(f => f.Name));
        Assert.NotNull(registry.GetFunction("echo"));
        // GetFunction finds only instance tools. file_read exists only as a registered type, so it
        // returns null.
        Assert.Null(registry.GetFunction("file_read"));
        // Two instances sharing the name "echo" are refused when the registry is built.
        Assert.Throws<ArgumentException>(() => AiToolRegistry.From([new EchoTool(), new EchoTool()]));
    }

    [Fact]
    public async Task AddIdeChatServices_Offers19Tools()
    {
        await using var host = await IdeTestHost.StartAsync(null, (services, configuration) => services.AddIdeChatServices(configuration));
        // A host without EchoTool. The _ctx from the class host is still valid input for
        // CreateFunctions.
        Assert.Equal(19, host.Get<AiToolRegistry>().CreateFunctions(_ctx).Count);
    }

    [Fact]
    public async Task ToolInvoker_RunsDiToolByNameAndRecordsIt_UnknownNameThrows()
    {
        var invoker = _host.Get<IToolInvoker>();
        var chat = ChatId.New();
        // The third argument carries the chat id as a string and marks the call's source as "ui".
        var result = await invoker.InvokeAsync("echo", new Dictionary<string, object> { ["text"] = "hi" }, new(chat.ToString(), Source: "ui"));

        Assert.Equal("echo: hi", result?.ToString());
        // The invocation is recorded in ChatReadModel with its arguments, its result and a null
        // error.
        var used = Assert.Single(_host.Get<ChatReadModel>().GetToolInvocations("echo"));
        Assert.Equal(("hi", "echo: hi", null), (used.Arguments["text"], used.Result, used.Error));
        // An unknown name throws rather than returning an error string, and the exception carries
        // that name.
        var missing = await Assert.ThrowsAsync<ToolNotFoundException>(() => invoker.InvokeAsync("nope", new Dictionary<string, object>(), new(chat.ToString())));
        Assert.Equal("nope", missing.FunctionName);
    }

    private sealed class EchoTool : IAiTool
    {
        /// <summary>
        /// One string parameter named text, described for the model; the function is named "echo"
        /// and returns "echo: " followed by the text.
        /// </summary>
        public AIFunction GetFunction() => AIFunctionFactory.Create(([Description("Text")] string text) => "echo: " + text, "echo");
    }
}
