/*
 * Shared test helpers. ClaudeStandIn runs the prebuilt ClaudeApi program as a child dotnet process
 * on a free loopback port and waits until it answers. Poll waits for background work with a
 * deadline. ScriptedChatClient is an IChatClient that picks its reply from the last message's text
 * and records every request it receives. TestRepo builds the standard repository through the
 * command bus. The chat tests combine them: start a host, prepare a repository, send commands,
 * then poll for the asynchronous replies.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using EvraNix.FileSystem;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;
using Microsoft.Extensions.AI;

namespace EvraNix.Ide.Tests;

/// <summary>The built Claude stand-in (stubs/ClaudeApi) on a free local port, stopped with the fixture.</summary>
public sealed class ClaudeStandIn : IAsyncLifetime
{
    /// <summary>
    /// Kept so DisposeAsync can stop the child process.
    /// </summary>
    private Process? _process;

    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Built through the test project's ProjectReference, beside this assembly's own output path.
        var dll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "EvraNix.Ide.Tests"),
            Path.Combine("stubs", "ClaudeApi")), "ClaudeApi.dll");
        // Binding port 0 lets the OS choose a free port. The listener is stopped right away so the
        // child process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        _process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", BaseUrl]) { RedirectStandardOutput = true })!;
        using var http = new HttpClient();
        // The server is ready when a POST to /v1/messages without a key returns 401. While it is
        // still starting, connections fail with HttpRequestException, which counts as not ready.
        // Waits up to Poll's default of 30 s.
        await Poll.Until(async () =>
        {
            try { return (await http.PostAsync(BaseUrl + "/v1/messages", null)).StatusCode == HttpStatusCode.Unauthorized; }
            catch (HttpRequestException) { return false; }
        });
    }

    public Task DisposeAsync()
    {
        // Kills the dotnet host together with any processes it started.
        _process?.Kill(entireProcessTree: true);
        _process?.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>Bounded polling for background work.</summary>
public static class Poll
{
    public static async Task Until(Func<Task<bool>> condition, int seconds = 30)
    {
        // The deadline is checked only after a failed check, so a condition that is already true
        // returns without delay. Otherwise it checks every 20 ms and throws TimeoutException once
        // the deadline has passed.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Condition not met in time");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Wraps a synchronous condition for the async overload.
    /// </summary>
    public static Task Until(Func<bool> condition, int seconds = 30) => Until(() => Task.FromResult(condition()), seconds);
}

/// <summary>
/// Scripted model: "hang" streams one piece and waits to be cancelled; "timeout" fails as an HTTP
/// client timeout does; "call NAME {json}" calls a tool;
/// a tool result is answered "got: RESULT"; anything else is echoed in three pieces with usage 10/3.
/// </summary>
public sealed class ScriptedChatClient : IChatClient
{
    /// <summary>
    /// One entry per streaming call: the full message list the model received. Items are added
    /// under a lock because several chats can be processed at once.
    /// </summary>
    public List<List<ChatMessage>> Requests { get; } = [];

    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages,
        ChatOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var list = messages.ToList();
        lock (Requests) Requests.Add(list);
        // Only the last message decides the reply.
        var text = list[^1].Text;
        var call = Regex.Match(text, @"^call (\S+) (.*)$");
        // A tool result is checked first, so a message that carries one is answered "got: RESULT"
        // whatever its text.
        if (list[^1].Contents.OfType<FunctionResultContent>().FirstOrDefault() is { } result)
            yield return new(ChatRole.Assistant, $"got: {result.Result}");
        else if (call.Success)
            yield return new(ChatRole.Assistant, [new FunctionCallContent("call1", call.Groups[1].Value,
                JsonSerializer.Deserialize<Dictionary<string, object?>>(call.Groups[2].Value))]);
        else if (text == "timeout")
            throw new TaskCanceledException("The request timed out.", new TimeoutException());
        else if (text == "hang")
        {
            yield return new(ChatRole.Assistant, "partial");
            // Never finishes on its own; cancelling the token ends the stream with an
            // OperationCanceledException.
            await Task.Delay(Timeout.Infinite, cancellationToken);
        }
        else
        {
            // The pieces join to "You said: " plus the text; the usage that follows reports 10
            // input and 3 output tokens.
            foreach (var piece in new[] { "You", " said", ": " + text })
                yield return new(ChatRole.Assistant, piece);
            yield return new(ChatRole.Assistant, [new UsageContent(new() { InputTokenCount = 10, OutputTokenCount = 3 })]);
        }
    }

    public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null,
        CancellationToken cancellationToken = default)
        => Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, "named")));

    public object? GetService(Type serviceType, object? serviceKey = null) => null;

    public void Dispose() { }
}

public static class TestRepo
{
    /// <summary>Creates a repository through the bus with a.txt committed, checked out on branch "dev".</summary>
    public static async Task<GitRepositoryId> CreateAsync(IdeTestHost host, string name = "alpha")
    {
        // Creates the repository through the bus, writes a.txt, then stages and commits it as
        // "init" by author "T".
        var id = await host.CreateRepositoryAsync(name);
        var path = Path.Combine(host.Root, name);
        await File.WriteAllTextAsync(Path.Combine(path, "a.txt"), "hello from a");
        await host.Send(id, new StageFiles { FilePaths = [(RelativePath)"a.txt"] });
        await host.Send(id, new CommitChanges { Message = "init", AuthorName = "T", AuthorEmail = "t@example.com" });
        // dev is created with LibGit2Sharp at the init commit, then checked out through the bus.
        using (var repo = new LibGit2Sharp.Repository(path)) repo.Branches.Add("dev", repo.Head.Tip);
        await host.Send(id, new CheckoutRepository { BranchOrTag = "dev" });
        return id;
    }
}
