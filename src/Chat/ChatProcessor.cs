using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MicroPlumberd;
using EvraNix.EventAggregator;
using EvraNix.FileSystem;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;
using EvraNix.Ide.Chat.Tools;
using EvraNix.CSharp.Services;
using EvraNix.Ide.Intellisense;
using EvraNix.Ide.Security;

namespace EvraNix.Ide.Chat;

/// <summary>
/// Event handler for chat events. Processes incoming user messages and streams AI responses.
/// Uses a single-threaded queue to prevent reordering.
/// </summary>
[OutputStream("ChatProcessor")]
[EventHandler]
public class ChatProcessor :
    IEventHandler,
    ITypeRegister
{
    private readonly IPlumberInstance _plumber;
    private readonly IGitRepositoryReadModel _repositoryReadModel;
    private readonly IChatReadModel _chatReadModel;
    /// <summary>
    /// The chat client is nullable even though the constructor parameter is not, so EnqueueMessage
    /// and TryAutoRenameChatAsync still check it and skip work when it is null.
    /// </summary>
    private readonly IChatClient? _chatClient;
    private readonly IOptionsMonitor<ChatProcessorOptions> _options;
    private readonly AiToolRegistry _toolRegistry;
    private readonly ToolInvoker _toolInvoker;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ChatProcessor> _logger;

    // Per-chat state
    private readonly ConcurrentDictionary<ChatId, ChatProcessingState> _stateByChatId = new();
    // Per-chat tool context
    private readonly ConcurrentDictionary<ChatId, IToolContext> _contextByChatId = new();

    // Per-session system prompt overrides (set via SetSessionPrompt before sending messages)
    private readonly ConcurrentDictionary<ChatId, string> _sessionPrompts = new();

    // Background queue processing
    private readonly Channel<ChatWorkItem> _workQueue;
    private Task? _processingTask;
    private CancellationTokenSource? _shutdownCts;

    /// <summary>
    /// Builds the channel with a single reader because ProcessQueueAsync is the only consumer. That
    /// one reader is what keeps messages from every chat in strict FIFO order, one at a time.
    /// </summary>
    public ChatProcessor(
        IPlumberInstance plumber,
        IGitRepositoryReadModel repositoryReadModel,
        IChatReadModel chatReadModel,
        IChatClient chatClient,
        IOptionsMonitor<ChatProcessorOptions> options,
        AiToolRegistry toolRegistry,
        ToolInvoker toolInvoker,
        IServiceProvider serviceProvider,
        ILogger<ChatProcessor> logger)
    {
        _plumber = plumber;
        _repositoryReadModel = repositoryReadModel;
        _chatReadModel = chatReadModel;
        _chatClient = chatClient;
        _options = options;
        _toolRegistry = toolRegistry;
        _toolInvoker = toolInvoker;
        _serviceProvider = serviceProvider;
        _logger = logger;

        // Initialize the work queue
        _workQueue = Channel.CreateUnbounded<ChatWorkItem>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });
    }

    /// <summary>
    /// Sets a per-session system prompt override. Used by agent sessions to use their own prompt.
    /// Call before sending messages for the session.
    /// </summary>
    public void SetSessionPrompt(ChatId chatId, string systemPrompt)
    {
        // A null or empty prompt removes the override, so the chat falls back to the configured
        // default SystemPrompt.
        if (string.IsNullOrEmpty(systemPrompt))
            _sessionPrompts.TryRemove(chatId, out _);
        else
            _sessionPrompts[chatId] = systemPrompt;
    }

    /// <summary>
    /// Starts the background processing queue.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The linked source is what StopAsync cancels, so a host shutdown token and StopAsync both
        // end the queue loop. The loop is started without awaiting, and StartAsync returns at
        // once.
        _shutdownCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _processingTask = ProcessQueueAsync(_shutdownCts.Token);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the background processing queue gracefully.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Signal shutdown
        _workQueue.Writer.TryComplete();

        // Atomically capture and clear the CTS to prevent double-disposal from concurrent calls
        var shutdownCts = Interlocked.Exchange(ref _shutdownCts, null);
        // The writer is completed before cancelling, so no new items are accepted while the loop
        // is torn down. Cancelling the token makes ReadAllAsync throw rather than drain whatever
        // is still queued.
        shutdownCts?.Cancel();

        if (_processingTask != null)
        {
            try
            {
                // WaitAsync bounds only this wait by the caller's token; it does not cancel the
                // loop itself.
                await _processingTask.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected during shutdown
            }
        }

        // The processing task uses the captured shutdownToken parameter rather than the field,
        // so it is safe to dispose here after awaiting.
        shutdownCts?.Dispose();
    }

    /// <summary>
    /// Cancels in-flight and pending prompt interactions for a chat session.
    /// Returns the count of drained pending items and the id of the canceled active item, if any.
    /// </summary>
    public (int drainedPending, Guid? canceledMessageId) CancelInteractions(ChatId chatId)
    {
        // With no state, nothing was ever enqueued for this chat, so there is nothing to drain or
        // cancel.
        if (!_stateByChatId.TryGetValue(chatId, out var state))
            return (0, null);

        return state.CancelAndReset();
    }

    private Task Given(Metadata m, ChatSessionStarted ev)
    {
        var chatId = m.StreamId<ChatId>();

        // Create tool context for this chat
        var context = new ToolContext();
        context.SetContext(ToolContextKeys.ChatId, chatId);
        context.SetContext(ToolContextKeys.RepositoryId, ev.RepositoryId);

        // Lazy providers for tool context (resolved at tool invocation time)
        context.SetContext<string>(ToolContextKeys.RepositoryRoot, () =>
        {
            // Resolved on each tool call, so a change to the repository's local path takes effect
            // later. A missing repository or path yields an empty string, not null.
            var localPath = _repositoryReadModel.GetById(ev.RepositoryId)?.LocalPath;
            return localPath ?? string.Empty;
        });
        context.SetContext<IGitFileSystem?>(ToolContextKeys.GitFileSystem, () =>
            _serviceProvider.GetService(typeof(IGitFileSystem)) as IGitFileSystem);
        context.SetContext<SymbolHelpService?>("SymbolHelpService", () =>
            _serviceProvider.GetService(typeof(SymbolHelpService)) as SymbolHelpService);
        context.SetContext<ICSharpLanguageService?>("CSharpLanguageService", () =>
            _serviceProvider.GetService(typeof(ICSharpLanguageService)) as ICSharpLanguageService);
        // Unlike the other entries, the event aggregator pool is resolved now rather than lazily.
        // When it is not registered, the key is left out entirely instead of being stored as null.
        var eventAggregatorPool = _serviceProvider.GetService(typeof(IEventAggregatorPool)) as IEventAggregatorPool;
        if (eventAggregatorPool != null)
            context.SetContext(ToolContextKeys.EventAggregatorPool, eventAggregatorPool);
        context.SetContext<ICommandBus?>(ToolContextKeys.CommandBus, () =>
            _serviceProvider.GetService(typeof(ICommandBus)) as ICommandBus);
        // Register global git services so AI tools can resolve git-specific dependencies
        context.SetContext<IGitOperations?>(ToolContextKeys.GitOperations, () =>
            _serviceProvider.GetService(typeof(IGitOperations)) as IGitOperations);
        context.SetContext<IGitRepositoryReadModel?>(ToolContextKeys.GitRepositoryReadModel, () =>
            _serviceProvider.GetService(typeof(IGitRepositoryReadModel)) as IGitRepositoryReadModel);
        context.SetContext<ICredentialEncryption?>(ToolContextKeys.CredentialEncryption, () =>
            _serviceProvider.GetService(typeof(ICredentialEncryption)) as ICredentialEncryption);

        // Register options accessor so AI tools can resolve configuration via context
        context.SetContext<ChatProcessorOptions>(ToolContextKeys.ChatProcessorOptions, () => _options.CurrentValue);

        // Overwrites any context that GetOrCreateToolContext built earlier for this chat.
        _contextByChatId[chatId] = context;

        _logger.LogDebug("Initialized tool context for chat {ChatId}", chatId);
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, ChatMessageSent ev)
    {
        var chatId = m.StreamId<ChatId>();
        return EnqueueMessage(chatId, ev);
    }

    /// <summary>
    /// Enqueues a user message for processing by the background queue.
    /// </summary>
    internal Task EnqueueMessage(ChatId chatId, ChatMessageSent ev)
    {
        if (_chatClient == null)
        {
            _logger.LogWarning("Chat client not configured, skipping message processing");
            return Task.CompletedTask;
        }

        // Increment pending count for this chat
        var state = _stateByChatId.GetOrAdd(chatId, _ => new ChatProcessingState());
        // The count is raised before the write so that a cancel issued right after sending already
        // sees this item as pending.
        state.IncrementPending();

        var workItem = new ChatWorkItem(chatId, ev.MessageId, ev.Content, ev.AttachedFilePaths);

        // Enqueue the work item - will be processed FIFO
        if (!_workQueue.Writer.TryWrite(workItem))
        {
            // On an unbounded channel, TryWrite fails only after the writer has been completed by
            // StopAsync.
            _logger.LogError("Failed to enqueue chat message {MessageId}", ev.MessageId);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Processes work items from the queue sequentially (FIFO).
    /// </summary>
    private async Task ProcessQueueAsync(CancellationToken shutdownToken)
    {
        _logger.LogInformation("Chat processor queue started");

        try
        {
            await foreach (var workItem in _workQueue.Reader.ReadAllAsync(shutdownToken))
            {
                // Decrement pending count now that we're processing this item
                var state = _stateByChatId.GetOrAdd(workItem.ChatId, _ => new ChatProcessingState());
                // The count is lowered before the cancel check, so skipped items are also removed
                // from the pending count.
                state.DecrementPending();

                // Skip if this chat was canceled
                if (state.IsCanceled)
                {
                    _logger.LogDebug("Skipping canceled work item for chat {ChatId}", workItem.ChatId);
                    // Skipped items produce no response events at all, not even a failure event.
                    continue;
                }

                // Process sequentially. An item that throws is logged and the queue goes on to the
                // next one.
                try
                {
                    await ProcessWorkItemAsync(workItem, shutdownToken);
                }
                catch (Exception ex) when (!shutdownToken.IsCancellationRequested)
                {
                    _logger.LogError(ex, "Error processing chat work item {MessageId}", workItem.MessageId);
                }
            }
        }
        catch (OperationCanceledException) when (shutdownToken.IsCancellationRequested)
        {
            // Only cancellation from the shutdown token counts as a normal stop. Any other
            // exception from reading the queue ends the loop and is logged.
            _logger.LogInformation("Chat processor queue shutting down");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Chat processor queue error");
        }
    }

    /// <summary>
    /// Processes a single work item: streams AI response and persists chunks.
    /// </summary>
    private async Task ProcessWorkItemAsync(ChatWorkItem workItem, CancellationToken shutdownToken)
    {
        // A new response id is made per work item and keys all chunk, tool and completion events
        // for this reply.
        var responseId = Guid.NewGuid();
        CancellationTokenSource? cts = null;

        ChatSession? session = _chatReadModel.GetSession(workItem.ChatId);
        if (session == null)
        {
            _logger.LogWarning("Chat session {ChatId} not found, skipping message",
                workItem.ChatId);
            // This return happens before ChatResponseStarted is appended, so a missing session
            // leaves no trace in the stream.
            return;
        }

        try
        {
            // Create cancellation token for this response
            cts = CancellationTokenSource.CreateLinkedTokenSource(shutdownToken);

            // Track active response for cancellation
            var state = _stateByChatId.GetOrAdd(workItem.ChatId, _ => new ChatProcessingState());
            // Registering the source lets CancelInteractions stop this reply. Because it is
            // linked, shutdown stops it as well.
            state.SetActiveResponse(responseId, cts);

            // Notify response started
            await _plumber.AppendEvent(new ChatResponseStarted
            {
                ResponseId = responseId,
                InReplyToMessageId = workItem.MessageId,
                StartedAt = DateTime.UtcNow
            }, workItem.ChatId);

            // Build repository context
            var repoContext = await BuildRepositoryContextAsync(
                session.RepositoryId, workItem.AttachedFilePaths);

            // Build conversation messages (with attached files in current message)
            var messages = BuildChatMessages(workItem.ChatId, workItem.MessageId, workItem.Content, repoContext);

            // Get tools for this chat
            var context = GetOrCreateToolContext(workItem.ChatId, session.RepositoryId);
            // The tool functions are built per reply from the chat's context, so lazy entries are
            // resolved against current services.
            var tools = _toolRegistry.CreateFunctions(context);

            // Stream AI response using Microsoft.Extensions.AI
            await StreamResponseAsync(_chatClient!, workItem.ChatId, responseId, messages, tools, cts.Token);

            // Auto-rename chat after 5 user messages
            await TryAutoRenameChatAsync(workItem.ChatId, cts.Token);
        }
        catch (OperationCanceledException) when (cts?.IsCancellationRequested == true)
        {
            // Cancellation, whether from the user or from shutdown, ends the reply with no
            // completed or failed event after ChatResponseStarted. A cancellation that neither
            // caused, such as a request timeout, is recorded as a failure below.
            _logger.LogInformation("Response {ResponseId} for chat {ChatId} was cancelled",
                responseId, workItem.ChatId);
            // Don't emit failed event for cancellation
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing chat message {MessageId}",
                workItem.MessageId);

            // The failure is recorded in the chat stream so readers of the stream see the reply
            // end. Only the exception message is stored.
            await _plumber.AppendEvent(new ChatResponseFailed
            {
                ResponseId = responseId,
                ErrorMessage = ex.Message,
                FailedAt = DateTime.UtcNow
            }, workItem.ChatId);
        }
        finally
        {
            // Clear active response tracking
            if (_stateByChatId.TryGetValue(workItem.ChatId, out var state))
            {
                // Runs on every path that got past the session check, so a later cancel cannot
                // target a finished reply.
                state.ClearActiveResponse();
            }
            cts?.Dispose();
        }
    }

    private async Task<string> BuildRepositoryContextAsync(
        GitRepositoryId repositoryId, IReadOnlyList<string> attachedFiles)
    {
        var sb = new StringBuilder();

        var repo = _repositoryReadModel.GetById(repositoryId);
        if (repo == null)
            return string.Empty;

        // Lines go into the system prompt in this order: repository name, branch, then attached
        // files.
        sb.AppendLine($"Repository: {repo.Name}");
        sb.AppendLine($"Branch: {repo.CurrentBranch}");
        sb.AppendLine();

        if (attachedFiles.Count > 0)
        {
            sb.AppendLine("## Attached Files");

            var gitFs = _serviceProvider.GetService(typeof(IGitFileSystem)) as IGitFileSystem;

            foreach (var relativePath in attachedFiles)
            {
                try
                {
                    // Each file is read on its own. A missing file or a read error is logged and
                    // skipped, so the other attachments are still included.
                    var gitPath = new GitPath(repositoryId, relativePath);
                    if (gitFs != null && gitFs.FileExists(gitPath))
                    {
                        var content = await gitFs.ReadAllTextAsync(gitPath);
                        // The extension becomes the code fence language; for example, "src/App.cs"
                        // gives a fence opened with "```cs". A file without an extension gets a
                        // bare fence.
                        var extension = Path.GetExtension(relativePath).TrimStart('.');
                        sb.AppendLine($"### {relativePath}");
                        sb.AppendLine($"```{extension}");
                        sb.AppendLine(content);
                        sb.AppendLine("```");
                        sb.AppendLine();
                    }
                    else
                    {
                        _logger.LogWarning("Attached file not found: {RelativePath}", relativePath);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not read attached file {RelativePath}", relativePath);
                }
            }
        }

        return sb.ToString();
    }

    private IList<Microsoft.Extensions.AI.ChatMessage> BuildChatMessages(
        ChatId chatId, Guid currentMessageId, string currentMessage, string repositoryContext)
    {
        var messages = new List<Microsoft.Extensions.AI.ChatMessage>();
        // A per-session override wins over the configured default prompt.
        var systemPrompt = _sessionPrompts.TryGetValue(chatId, out var sessionPrompt)
            ? sessionPrompt
            : _options.CurrentValue.SystemPrompt;
        // With repository context present, a prompt "P" becomes "P\n\n## Repository Context\n"
        // followed by the context. With empty context, the prompt is sent unchanged.
        var fullSystemPrompt = string.IsNullOrEmpty(repositoryContext)
            ? systemPrompt
            : systemPrompt + "\n\n## Repository Context\n" + repositoryContext;
        messages.Add(new Microsoft.Extensions.AI.ChatMessage(ChatRole.System, fullSystemPrompt));

        var session = _chatReadModel.GetSession(chatId);
        if (session != null)
        {
            // Only completed messages stored before the current one form the history. Every role
            // other than User is sent as Assistant.
            foreach (var msg in session.Messages.TakeWhile(m => m.MessageId != currentMessageId)
                         .Where(m => m.Status == ChatMessageStatus.Completed))
            {
                var role = msg.Role == ChatMessageRole.User
                    ? ChatRole.User
                    : ChatRole.Assistant;
                messages.Add(new Microsoft.Extensions.AI.ChatMessage(role, msg.Content));
            }
        }

        // The current message always goes last, after the stored history.
        messages.Add(new Microsoft.Extensions.AI.ChatMessage(ChatRole.User, currentMessage));
        return messages;
    }

    private IToolContext GetOrCreateToolContext(ChatId chatId, GitRepositoryId repositoryId)
    {
        // This covers chats whose ChatSessionStarted was not handled by this instance. It
        // registers the same keys as Given so that tools see the same context either way.
        return _contextByChatId.GetOrAdd(chatId, _ =>
        {
            var context = new ToolContext();
            context.SetContext(ToolContextKeys.ChatId, chatId);
            context.SetContext(ToolContextKeys.RepositoryId, repositoryId);

            context.SetContext<string>(ToolContextKeys.RepositoryRoot, () =>
            {
                var localPath = _repositoryReadModel.GetById(repositoryId)?.LocalPath;
                return localPath ?? string.Empty;
            });
            context.SetContext<IGitFileSystem?>(ToolContextKeys.GitFileSystem, () =>
                _serviceProvider.GetService(typeof(IGitFileSystem)) as IGitFileSystem);
            context.SetContext<SymbolHelpService?>("SymbolHelpService", () =>
                _serviceProvider.GetService(typeof(SymbolHelpService)) as SymbolHelpService);
            context.SetContext<ICSharpLanguageService?>("CSharpLanguageService", () =>
                _serviceProvider.GetService(typeof(ICSharpLanguageService)) as ICSharpLanguageService);
            var eventAggregatorPool = _serviceProvider.GetService(typeof(IEventAggregatorPool)) as IEventAggregatorPool;
            if (eventAggregatorPool != null)
                context.SetContext(ToolContextKeys.EventAggregatorPool, eventAggregatorPool);
            context.SetContext<ICommandBus?>(ToolContextKeys.CommandBus, () =>
                _serviceProvider.GetService(typeof(ICommandBus)) as ICommandBus);
            // Register global git services so AI tools can resolve git-specific dependencies
            context.SetContext<IGitOperations?>(ToolContextKeys.GitOperations, () =>
                _serviceProvider.GetService(typeof(IGitOperations)) as IGitOperations);
            context.SetContext<IGitRepositoryReadModel?>(ToolContextKeys.GitRepositoryReadModel, () =>
                _serviceProvider.GetService(typeof(IGitRepositoryReadModel)) as IGitRepositoryReadModel);
            context.SetContext<ICredentialEncryption?>(ToolContextKeys.CredentialEncryption, () =>
                _serviceProvider.GetService(typeof(ICredentialEncryption)) as ICredentialEncryption);

            // Register options accessor so AI tools can resolve configuration via context
            context.SetContext<ChatProcessorOptions>(ToolContextKeys.ChatProcessorOptions, () => _options.CurrentValue);

            return context;
        });
    }

    private async Task StreamResponseAsync(
        IChatClient chatClient,
        ChatId chatId,
        Guid responseId,
        IList<Microsoft.Extensions.AI.ChatMessage> messages,
        IList<AIFunction> tools,
        CancellationToken cancellationToken)
    {
        var responseBuilder = new StringBuilder();
        var chunkIndex = 0;
        var inputTokens = 0;
        var outputTokens = 0;

        // Create chat options with tools - pass AITool collection
        var options = new ChatOptions
        {
            MaxOutputTokens = _options.CurrentValue.MaxOutputTokens,
            Tools = tools.Cast<AITool>().ToList()
        };

        // Build pipeline with function invocation middleware
        // Tool invocations are delegated to ToolInvoker which emits typed AI tool events
        var pipeline = new ChatClientBuilder(chatClient)
            .UseFunctionInvocation(configure: (c) =>
            {
                // Every tool call the model makes goes through ToolInvoker with this chat and
                // response id, so tool events line up with this reply.
                c.FunctionInvoker = (ctx, ct) =>
                    _toolInvoker.InvokeAsync(ctx, chatId, responseId, ct);
            })
            .Build();

        // Stream the response through the pipeline
        await foreach (var update in pipeline.GetStreamingResponseAsync(messages, options, cancellationToken))
        {
            // Checked between updates so a cancel stops before the next chunk is appended.
            cancellationToken.ThrowIfCancellationRequested();

            // Process text content
            if (!string.IsNullOrEmpty(update.Text))
            {
                // Only non-empty text produces a chunk. ChunkIndex counts emitted chunks from 0,
                // with no gaps, and skipped updates do not consume an index.
                responseBuilder.Append(update.Text);

                // Emit chunk
                await _plumber.AppendEvent(new ChatResponseChunk
                {
                    ResponseId = responseId,
                    ContentDelta = update.Text,
                    ChunkIndex = chunkIndex++,
                    ReceivedAt = DateTime.UtcNow
                }, chatId);
            }

            // Track usage
            var usage = update.Contents?.OfType<UsageContent>().FirstOrDefault();
            if (usage?.Details != null)
            {
                // A count that is absent in an update keeps the last value seen, so the final
                // numbers are the latest reported, not a sum. The long values are cast to int.
                inputTokens = (int)(usage.Details.InputTokenCount ?? inputTokens);
                outputTokens = (int)(usage.Details.OutputTokenCount ?? outputTokens);
            }
        }

        // Response completed - emit event
        await _plumber.AppendEvent(new ChatResponseCompleted
        {
            ResponseId = responseId,
            FullContent = responseBuilder.ToString(),
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
            CompletedAt = DateTime.UtcNow
        }, chatId);
    }

    /// <summary>
    /// Attempts to auto-rename the chat based on conversation history.
    /// Only renames once the conversation reaches the threshold and the chat has no name yet.
    /// </summary>
    private async Task TryAutoRenameChatAsync(ChatId chatId, CancellationToken cancellationToken)
    {
        // Requires a configured chat client
        if (_chatClient == null)
            return;

        // Get the session to check message count
        var session = _chatReadModel.GetSession(chatId);
        // The threshold uses the read model's count, which is read after the reply completes. For
        // example, once five user messages are recorded and no name exists, the rename runs.
        if (session == null)
            return;

        // Only rename after 5 user messages and only once (check if name is not yet set)
        if (session.UserMessageCount < 5 || session.Name != null)
            return;

        try
        {
            // Build a summary prompt for the first few messages
            var messagesForSummary = new StringBuilder();
            // Takes the first 10 messages of any role and status. Each message is cut to 200
            // characters plus "...", so a 250-character message becomes 203 characters.
            foreach (var msg in session.Messages.Take(10)) // First 10 messages max
            {
                var role = msg.Role == ChatMessageRole.User ? "User" : "Assistant";
                var truncatedContent = msg.Content.Length > 200
                    ? msg.Content.Substring(0, 200) + "..."
                    : msg.Content;
                messagesForSummary.AppendLine($"{role}: {truncatedContent}");
            }

            var summaryMessages = new List<Microsoft.Extensions.AI.ChatMessage>
            {
                new(ChatRole.System, "Generate a short, descriptive name (3-6 words) for this conversation. Reply with ONLY the name, nothing else."),
                new(ChatRole.User, $"Conversation:\n{messagesForSummary}")
            };

            // Calls the raw client without the tool pipeline, so the naming request cannot trigger
            // tool calls.
            var response = await _chatClient.GetResponseAsync(summaryMessages, cancellationToken: cancellationToken);
            var name = response.Text?.Trim();

            // Blank replies and names longer than 100 characters are dropped without retry. A
            // later reply past the threshold will try again while the name is still unset.
            if (!string.IsNullOrWhiteSpace(name) && name.Length <= 100)
            {
                await _plumber.AppendEvent(new ChatRenamed
                {
                    Name = name,
                    RenamedAt = DateTime.UtcNow
                }, chatId);

                _logger.LogInformation("Auto-renamed chat {ChatId} to '{Name}'", chatId, name);
            }
        }
        catch (Exception ex)
        {
            // A rename failure is logged only. The reply was already completed, so the main
            // processing is unaffected.
            _logger.LogWarning(ex, "Failed to auto-rename chat {ChatId}", chatId);
            // Don't fail the main processing - renaming is optional
        }
    }

    Task IEventHandler.Handle(Metadata m, object ev) => Given(m, ev);
    public async Task Given(Metadata m, object ev)
    {
        switch (ev)
        {
            case ChatSessionStarted e: await Given(m, e); break;
            case ChatMessageSent e: await Given(m, e); break;
            // Only the two types listed in Types are routed here; any other type is rejected.
            default: throw new ArgumentException("Unknown event type", ev.GetType().Name);
        }
    }
    static IEnumerable<Type> ITypeRegister.Types => [typeof(ChatSessionStarted), typeof(ChatMessageSent)];
}
