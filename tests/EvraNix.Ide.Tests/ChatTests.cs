/*
 * Tests that drive chats through the command bus. ChatStandInTests use the configured model client
 * against ClaudeStandIn, set through Claude:ApiKey and Claude:BaseUrl. ChatProcessorTests register
 * ScriptedChatClient as the IChatClient so replies are predictable. They check streaming into
 * ChatReadModel, the history sent to the model, attached files, tool calls, stop and cancel,
 * failures and session commands. Replies arrive in the background, so each test sends a command
 * and then polls the live session object before asserting.
 */
using System.ComponentModel.DataAnnotations;
using EvraNix.Ide.Chat;
using EvraNix.Ide.Chat.Tools;
using EvraNix.Ide.Git;
using MicroPlumberd;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;

namespace EvraNix.Ide.Tests;

/// <summary>The library's own Anthropic client against the running stand-in.</summary>
public class ChatStandInTests(ClaudeStandIn claude) : IClassFixture<ClaudeStandIn>
{
    private Task<IdeTestHost> StartAsync() => IdeTestHost.StartAsync(
        new() { ["Claude:ApiKey"] = "test-key", ["Claude:BaseUrl"] = claude.BaseUrl },
        (services, configuration) => services.AddIdeChatServices(configuration));

    /// <summary>
    /// Counts assistant text messages that are no longer streaming. Waiting for count n means the
    /// n-th reply has finished, whether it completed or failed.
    /// </summary>
    private static Task Replies(ChatSession session, int count) => Poll.Until(() => session.Messages.Count(m =>
        m.Role == ChatMessageRole.Assistant && m.Kind == ChatMessageKind.Text && m.Status != ChatMessageStatus.Streaming) == count);

    [Fact]
    public async Task SendChatMessage_StreamsEchoAndRunsToolRoundTrip()
    {
        await using var host = await StartAsync();
        var repo = await TestRepo.CreateAsync(host);
        var chat = ChatId.New();
        // The session is fetched before any message is sent and then read as events update it.
        var session = host.Get<ChatReadModel>().GetSession(chat)!;

        await host.Send(chat, new SendChatMessage { RepositoryId = repo, Content = "hi there" });
        await Replies(session, 1);
        var reply = session.Messages.Last();
        // ClaudeStandIn echoes the text and reports 4 output tokens and some input tokens.
        Assert.Equal((ChatMessageStatus.Completed, "You said: hi there", 4), (reply.Status, reply.Content, reply.OutputTokens));
        Assert.True(reply.InputTokens > 0);

        // A message starting with "/tool" names a tool and its JSON arguments. The reply shows the
        // result JSON-quoted.
        await host.Send(chat, new SendChatMessage { RepositoryId = repo, Content = "/tool file_read {\"path\":\"a.txt\"}" });
        await Replies(session, 2);
        Assert.Equal("hello from a", Assert.Single(host.Get<ChatReadModel>().GetToolInvocations("file_read")).Result);
        var final = session.Messages.Last(m => m.Kind == ChatMessageKind.Text);
        Assert.Equal((ChatMessageStatus.Completed, "Tool result: \"hello from a\""), (final.Status, final.Content));
    }

    [Fact]
    public async Task FifthUserMessage_RenamesChatThroughNonStreamedCall()
    {
        await using var host = await StartAsync();
        var repo = await host.CreateRepositoryAsync("alpha");
        var chat = ChatId.New();
        var session = host.Get<ChatReadModel>().GetSession(chat)!;

        for (var i = 1; i <= 5; i++)
        {
            // Checked before every send, the fifth included, so four messages never name the chat.
            Assert.Null(session.Name);
            await host.Send(chat, new SendChatMessage { RepositoryId = repo, Content = $"fix the parser bug number {i} today" });
            await Replies(session, i);
        }
        await Poll.Until(() => session.Name != null);
        // The expected name is the first message's first six words.
        Assert.Equal("fix the parser bug number 1", session.Name);
    }
}

/// <summary>The chat path through the bus with a scripted model in place of the Anthropic client.</summary>
public class ChatProcessorTests
{
    /// <summary>
    /// xUnit creates a new class instance per test, so each test has its own client and Requests
    /// list. It is registered as a singleton so the test can read those requests.
    /// </summary>
    private readonly ScriptedChatClient _model = new();

    private Task<IdeTestHost> StartAsync(Action<IServiceCollection>? more = null) => IdeTestHost.StartAsync(null, (services, configuration) =>
    {
        services.AddIdeChatServices(configuration);
        services.AddSingleton<IChatClient>(_model);
        // Runs after the default registrations, so it can add tools or decorate services.
        more?.Invoke(services);
    });

    /// <summary>Waits for the last text message to be a finished reply other than <paramref name="after"/>.</summary>
    private static async Task<Chat.ChatMessage> Reply(ChatSession session, Guid? after = null)
    {
        Chat.ChatMessage? last = null;
        // last is set inside the condition. Passing the previous reply's id as after stops that
        // old reply from satisfying the wait right away.
        await Poll.Until(() => (last = session.Messages.LastOrDefault(m => m.Kind == ChatMessageKind.Text)) is
            { Role: ChatMessageRole.Assistant, Status: not ChatMessageStatus.Streaming } && last.MessageId != after);
        return last!;
    }

    [Fact]
    public async Task SendChatMessage_StreamsReplyInChunksAndCountsTokens()
    {
        await using var host = await StartAsync();
        var repo = await TestRepo.CreateAsync(host);
        var chat = ChatId.New();
        var session = host.Get<ChatReadModel>().GetSession(chat)!;

        await host.Send(chat, new SendChatMessage { RepositoryId = repo, Content = "hello" });
        await Reply(session);

        // Repository name and branch come from the repository, which TestRepo left on dev.
        Assert.Equal(("alpha", "dev"), (session.RepositoryName, session.Branch));
        Assert.Equal((ChatMessageRole.User, "hello"), (session.Messages[0].Role, session.Messages[0].Content));
        var reply = session.Messages[1];
        Assert.Equal((ChatMessageStatus.Completed, "You said: hello", 10, 3), (reply.Status, reply.Content, reply.InputTokens, reply.OutputTokens));
        // Each streamed piece is stored as its own ChatResponseChunk in the stream
        // "Conversation-{chat}".
        var chunks = (await host.Get<InMemoryEventStore>().Read($"Conversation-{chat}")).OfType<ChatResponseChunk>().ToList();
        Assert.Equal(["You", " said", ": hello"], chunks.Select(c => c.ContentDelta));
        var stats = host.Get<TokenUsageReadModel>().GetStats(repo);
        // One request of 10 in and 3 out, counted both in the totals and in today's usage.
        Assert.Equal((new TokenUsage(10, 3), new TokenUsage(10, 3), 1), (stats.TotalUsage, stats.TodayUsage, stats.TotalRequests));
    }

    [Fact]
    public async Task History_HoldsMessagesBeforeCurrentOne_CurrentSentOnce()
    {
        await using var host = await StartAsync();
        var repo = await host.CreateRepositoryAsync("alpha");
        var chat = ChatId.New();
        var session = host.Get<ChatReadModel>().GetSession(chat)!;

        await host.Send(chat, new SendChatMessage { RepositoryId = repo, Content = "one" });
        var reply = await Reply(session);
        await host.Send(chat, new SendChatMessage { RepositoryId = repo, Content = "two" });
        await Reply(session, reply.MessageId);
        // While another chat's reply holds the queue, "four" is stored after "three", before "three" is answered.
        var other = ChatId.New();
        await host.Send(other, new SendChatMessage { RepositoryId = repo, Content = "hang" });
        // Three requests means "one", "two" and this "hang" have reached the model.
        await Poll.Until(() => _model.Requests.Count == 3);
        await host.Send(chat, new SendChatMessage { RepositoryId = repo, Content = "three" });
        await host.Send(chat, new SendChatMessage { RepositoryId = repo, Content = "four" });
        await host.Send(other, new CancelChatInteractions());
        // Five requests: cancelling the other chat frees the queue for "three" and then "four".
        await Poll.Until(() => _model.Requests.Count == 5);

        // Requests[1] answers "two": system prompt, "one", its reply, then "two".
        Assert.Equal([ChatRole.System, ChatRole.User, ChatRole.Assistant, ChatRole.User], _model.Requests[1].Select(m => m.Role));
        Assert.Equal(["one", "You said: one", "two"], _model.Requests[1].Skip(1).Select(m => m.Text));
        // Requests[3] answers "three". "four" is stored already but is not sent, and "three"
        // appears only once.
        Assert.Equal(["one", "You said: one", "two", "You said: two", "three"], _model.Requests[3].Skip(1).Select(m => m.Text));
    }

    [Fact]
    public async Task AttachedFiles_ReachSystemPrompt()
    {
        await using var host = await StartAsync();
        var repo = await TestRepo.CreateAsync(host);
        var chat = ChatId.New();

        await host.Send(chat, new SendChatMessage { RepositoryId = repo, Content = "look", AttachedFilePaths = ["a.txt", "missing.txt"] });
        await Reply(host.Get<ChatReadModel>().GetSession(chat)!);

        // Single: exactly one model request was made.
        var system = _model.Requests.Single()[0];
        Assert.Equal(ChatRole.System, system.Role);
        Assert.Contains("Repository: alpha\nBranch: dev\n\n## Attached Files\n### a.txt\n```txt\nhello from a\n```", system.Text.ReplaceLineEndings("\n"));
        // A missing attached file is left out of the prompt without an error.
        Assert.DoesNotContain("missing.txt", system.Text);
    }

    [Fact]
    public async Task ToolCall_RunsThroughToolInvokerAndReturnsResult_FailureRecordsError()
    {
        await using var host = await StartAsync(s => s.AddIaiTool<ExplodingTool>());
        var repo = await TestRepo.CreateAsync(host);
        var chat = ChatId.New();
        var session = host.Get<ChatReadModel>().GetSession(chat)!;

        // The scripted model returns a call to file_read. The tool runs through the invoker, and
        // the model answers the result as "got: ...".
        await host.Send(chat, new SendChatMessage { RepositoryId = repo, Content = "call file_read {\"path\":\"a.txt\"}" });
        var reply = await Reply(session);
        var read = Assert.Single(host.Get<ChatReadModel>().GetToolInvocations("file_read"));
        Assert.Equal(("a.txt", "hello from a", null), (read.Arguments["path"], read.Result, read.Error));
        Assert.Equal((ChatMessageStatus.Completed, "got: hello from a"), (reply.Status, reply.Content));

        await host.Send(chat, new SendChatMessage { RepositoryId = repo, Content = "call explode {}" });
        reply = await Reply(session, reply.MessageId);
        var failed = Assert.Single(host.Get<ChatReadModel>().GetToolInvocations("explode"));
        // The tool's exception is recorded as the error with no result.
        Assert.Equal(("boom", null), (failed.Error, failed.Result));
        Assert.Equal(ChatMessageStatus.Completed, reply.Status);
        // The model receives an error text as the tool result, so the reply still completes.
        Assert.StartsWith("got: Error:", reply.Content);
    }

    [Fact]
    public async Task StopAndCancel_FailActiveReplyAndDropQueuedMessages()
    {
        await using var host = await StartAsync();
        var repo = await host.CreateRepositoryAsync("alpha");
        var chat = ChatId.New();
        var chats = host.Get<ChatReadModel>();
        var session = chats.GetSession(chat)!;

        // Two rounds: first StopChatResponse for the active reply, then CancelChatInteractions.
        // Each round adds "hang", the "partial" reply and "queued", so the replies sit at indexes
        // 1 and 4.
        foreach (var stop in new Func<Guid, object>[] { id => new StopChatResponse { ResponseId = id }, _ => new CancelChatInteractions() })
        {
            await host.Send(chat, new SendChatMessage { RepositoryId = repo, Content = "hang" });
            // Waits until the single piece of the "hang" reply has streamed.
            await Poll.Until(() => session.Messages.LastOrDefault()?.Content == "partial");
            var active = session.Messages.Last();
            await host.Send(chat, new SendChatMessage { RepositoryId = repo, Content = "queued" });
            await host.Send(chat, stop(active.MessageId));

            // Checked without polling, so the reply is already failed and processing stopped by
            // the time Send returns.
            Assert.Equal((ChatMessageStatus.Failed, "partial", false), (active.Status, active.Content, session.IsProcessing));
            // The queue is one FIFO for all chats: once another chat is answered, the queued message was passed over.
            var other = ChatId.New();
            await host.Send(other, new SendChatMessage { RepositoryId = repo, Content = "next" });
            await Reply(chats.GetSession(other)!);
            Assert.Equal("queued", session.Messages.Last().Content);
        }
        Assert.Equal("Response cancelled by user", session.Messages[1].ErrorMessage);
        Assert.Equal("Canceled by user", session.Messages[4].ErrorMessage);
        var canceled = (await host.Get<InMemoryEventStore>().Read($"Conversation-{chat}")).OfType<ChatInteractionsCanceled>().Single();
        // The cancel dropped one pending message, "queued", and names the reply active at index 4.
        Assert.Equal((1, session.Messages[4].MessageId), (canceled.PendingMessagesCanceled, canceled.ActiveResponseId));
    }

    [Fact]
    public async Task ReplyFailures_AreRecordedAndQueueGoesOn()
    {
        var broken = ChatId.New();
        await using var host = await StartAsync(s => s.Decorate<IPlumberInstance>(inner => new RefusingPlumber(inner, broken)));
        var repo = await host.CreateRepositoryAsync("alpha");
        var chat = ChatId.New();
        var session = host.Get<ChatReadModel>().GetSession(chat)!;

        // The store refuses one chat's reply events, its failure record included.
        await host.Send(broken, new SendChatMessage { RepositoryId = repo, Content = "hello" });
        // A backend timeout is no user cancel: the reply is failed.
        await host.Send(chat, new SendChatMessage { RepositoryId = repo, Content = "timeout" });
        // A timeout fails the reply with the exception's message.
        var failed = await Reply(session);
        Assert.Equal((ChatMessageStatus.Failed, "The request timed out."), (failed.Status, failed.ErrorMessage));
        await host.Send(chat, new SendChatMessage { RepositoryId = repo, Content = "again" });
        // The queue goes on after both failures: the next message gets a normal reply.
        Assert.Equal("You said: again", (await Reply(session, failed.MessageId)).Content);
    }

    [Fact]
    public async Task ClearAndRename_ChangeSession_EmptyNameRefused()
    {
        await using var host = await StartAsync();
        var repo = await host.CreateRepositoryAsync("alpha");
        var chat = ChatId.New();
        var session = host.Get<ChatReadModel>().GetSession(chat)!;
        await host.Send(chat, new SendChatMessage { RepositoryId = repo, Content = "hello" });
        await Reply(session);

        await host.Send(chat, new ClearChatSession());
        // Clearing empties the same session object and resets its token totals.
        Assert.Equal((0, 0, 0), (session.Messages.Count, session.TotalInputTokens, session.TotalOutputTokens));
        await host.Send(chat, new SendChatMessage { RepositoryId = repo, Content = "again" });
        await Reply(session);
        // After new activity, the repository still has exactly one session, the same object.
        Assert.Equal([session], host.Get<ChatReadModel>().GetSessionsForRepository(repo));

        await host.Send(chat, new RenameChatSession { Name = "Parser work" });
        Assert.Equal("Parser work", session.DisplayName);
        // A whitespace-only name is rejected by a ValidationException from Send, and the name
        // stays unchanged.
        var refused = await Assert.ThrowsAsync<ValidationException>(() => host.Send(chat, new RenameChatSession { Name = " " }));
        Assert.Equal("Name is required", refused.Message);
        Assert.Equal("Parser work", session.Name);
    }

    [Fact]
    public async Task NoApiKey_MessageIsRecordedButNotProcessed()
    {
        // No Claude:ApiKey is configured, so no IChatClient is registered and messages are stored
        // but never answered.
        await using var host = await IdeTestHost.StartAsync(null, (services, configuration) => services.AddIdeChatServices(configuration));
        var repo = await host.CreateRepositoryAsync("alpha");
        var chat = ChatId.New();

        await host.Send(chat, new SendChatMessage { RepositoryId = repo, Content = "hello" });

        var session = host.Get<ChatReadModel>().GetSession(chat)!;
        Assert.Equal(("alpha", "hello", false), (session.RepositoryName, Assert.Single(session.Messages).Content, session.IsProcessing));
        Assert.Null(host.Services.GetService<IChatClient>());
    }

    private sealed class RefusingPlumber(IPlumberInstance inner, ChatId refused) : IPlumberInstance
    {
        /// <summary>
        /// Throws only when both conditions hold: the event is ChatResponseStarted or
        /// ChatResponseFailed, and it belongs to the refused chat. Every other call passes to the
        /// inner instance.
        /// </summary>
        public Task AppendEvent(object ev, object id) => ev is ChatResponseStarted or ChatResponseFailed && refused.Equals(id)
            ? throw new IOException("store unavailable") : inner.AppendEvent(ev, id);
        public Task SaveNew<T>(T aggregate) where T : IAggregate => inner.SaveNew(aggregate);
        public Task SaveChanges<T>(T aggregate) where T : IAggregate => inner.SaveChanges(aggregate);
        public Task<T> Get<T>(object id) where T : IAggregate => inner.Get<T>(id);
    }

    private sealed class ExplodingTool : IAiTool
    {
        /// <summary>
        /// Takes no parameters and always throws "boom".
        /// </summary>
        public AIFunction GetFunction() => AIFunctionFactory.Create(string () => throw new InvalidOperationException("boom"), "explode");
    }
}
