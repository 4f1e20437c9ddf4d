/*
 * Builds an in-memory view of chats by replaying chat events. The IEventHandler entry point
 * dispatches each event by type to a private Given overload, which looks up the chat's ChatSession
 * by the metadata stream id and updates it. Sessions are created on first lookup and shared
 * between a per-chat dictionary and per-repository observable lists. The response id doubles as
 * the assistant message's MessageId, so the started, chunk, completed, failed and canceled events
 * all reach the same message.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MicroPlumberd;
using EvraNix.Ide.Git;
using EvraNix.Observable;

namespace EvraNix.Ide.Chat;

/// <summary>
/// In-memory read model that projects chat events into ObservableCollections.
/// </summary>
[EventHandler]
public partial class ChatReadModel : INotifyPropertyChanged, IChatReadModel
{
    /// <summary>
    /// Holds one ChatSession per chat id; every handler here goes through GetSession, so an entry
    /// exists from the first event seen for a chat.
    /// </summary>
    private readonly ConcurrentDictionary<ChatId, ChatSession> _sessions = new();
    /// <summary>
    /// Per-repository lists that reference the same ChatSession instances as _sessions; a session
    /// joins its list only when ChatSessionStarted is applied.
    /// </summary>
    private readonly ConcurrentDictionary<GitRepositoryId, ObservableCollection<ChatSession>> _sessionsByRepository = new();

    public int Count => _sessions.Count;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public ChatSession? GetSession(ChatId chatId)
    {
        // Never yields null: an unknown id gets a fresh, empty ChatSession stored under it, so
        // events arriving before ChatSessionStarted still land on a session that the start event
        // later fills in.
        return _sessions.GetOrAdd(chatId, x => new ChatSession());
    }

    public ObservableCollection<ChatSession> GetSessionsForRepository(GitRepositoryId repositoryId)
    {
        // An unknown repository gets an empty list that is stored and returned on later calls, so
        // callers holding it see sessions added afterwards.
        return _sessionsByRepository.GetOrAdd(repositoryId, _ => new ObservableCollection<ChatSession>());
    }

    /// <summary>
    /// Gets all tool invocations across all sessions, optionally filtered by tool name.
    /// </summary>
    public IReadOnlyList<ToolInvocationInfo> GetToolInvocations(string? toolName = null)
    {
        // Flattens every session's messages and keeps only tool-invocation messages, each of which
        // may group several calls.
        var invocations = _sessions.Values
            .SelectMany(s => s.Messages)
            .Where(m => m.Kind == ChatMessageKind.ToolInvocation)
            .SelectMany(m => m.ToolInvocations);

        // Null means no filter; otherwise the name must match exactly, with case counted.
        if (toolName is not null)
            invocations = invocations.Where(t => t.ToolName == toolName);

        // Newest first; ToList returns a snapshot that later events do not change.
        return invocations.OrderByDescending(t => t.Timestamp).ToList();
    }

    private async Task Given(Metadata m, ChatSessionStarted ev)
    {
        var chatId = m.StreamId<ChatId>();
        var session = GetSession(chatId);
        session.ChatId = chatId;
        session.RepositoryId = ev.RepositoryId;
        session.RepositoryName = ev.RepositoryName;
        session.Branch = ev.Branch;
        session.CommitHash = ev.CommitHash;
        session.StartedAt = ev.StartedAt;
        // A chat started again after ChatSessionCleared keeps its one place in the list.
        var sessions = GetSessionsForRepository(ev.RepositoryId);
        if (!sessions.Contains(session)) sessions.Add(session);
        // Count grows whenever GetSession adds an entry, but this is the only place the class
        // announces it.
        OnPropertyChanged(nameof(Count));
    }

    private async Task Given(Metadata m, ChatMessageSent ev)
    {
        var chatId = m.StreamId<ChatId>();
        var session = GetSession(chatId);
        if (session is null) return;
        session.Messages.Add(new ChatMessage
        {
            MessageId = ev.MessageId,
            Role = ChatMessageRole.User,
            Content = ev.Content,
            Status = ChatMessageStatus.Completed,
            Timestamp = ev.SentAt
        });
    }

    private async Task Given(Metadata m, ChatResponseStarted ev)
    {
        var chatId = m.StreamId<ChatId>();
        var session = GetSession(chatId);
        if (session is null) return;
        session.IsProcessing = true;
        // The response id becomes the assistant message's MessageId, which is how
        // GetMessageByResponseId finds it for later chunk, completion, failure and cancel events.
        session.CurrentResponseId = ev.ResponseId;
        session.Messages.Add(new ChatMessage
        {
            MessageId = ev.ResponseId,
            Role = ChatMessageRole.Assistant,
            Content = string.Empty,
            Status = ChatMessageStatus.Streaming,
            Timestamp = ev.StartedAt
        });
    }

    private async Task Given(Metadata m, ChatResponseChunk ev)
    {
        var chatId = m.StreamId<ChatId>();
        var session = GetSession(chatId);
        var message = session?.GetMessageByResponseId(ev.ResponseId);
        // A chunk with no matching message is dropped.
        if (message is null) return;
        message.AppendContent(ev.ContentDelta);
    }

    private async Task Given(Metadata m, ChatResponseCompleted ev)
    {
        var chatId = m.StreamId<ChatId>();
        var session = GetSession(chatId);
        var message = session?.GetMessageByResponseId(ev.ResponseId);
        if (message is not null)
        {
            // FullContent overwrites the text built from chunks, so the final message matches the
            // completed response even if some chunks never arrived.
            message.Content = ev.FullContent;
            message.Status = ChatMessageStatus.Completed;
            message.InputTokens = ev.InputTokens;
            message.OutputTokens = ev.OutputTokens;
        }
        if (session is not null)
        {
            session.IsProcessing = false;
            session.CurrentResponseId = null;
            // Totals add up per response: responses of 100/50 and 200/80 tokens leave 300 input
            // and 130 output.
            session.TotalInputTokens += ev.InputTokens;
            session.TotalOutputTokens += ev.OutputTokens;
        }
    }

    private async Task Given(Metadata m, ChatResponseFailed ev)
    {
        var chatId = m.StreamId<ChatId>();
        var session = GetSession(chatId);
        var message = session?.GetMessageByResponseId(ev.ResponseId);
        if (message is not null)
        {
            // Content keeps whatever chunks arrived before the failure, and token totals are left
            // unchanged.
            message.Status = ChatMessageStatus.Failed;
            message.ErrorMessage = ev.ErrorMessage;
        }
        if (session is not null)
        {
            session.IsProcessing = false;
            session.CurrentResponseId = null;
        }
    }

    private async Task Given(Metadata m, ChatSessionCleared ev)
    {
        var chatId = m.StreamId<ChatId>();
        var session = GetSession(chatId);
        if (session is not null)
        {
            // Clearing keeps the session, its name and its place in the repository list; only
            // messages, processing state and token totals are reset.
            session.Messages.Clear();
            session.IsProcessing = false;
            session.CurrentResponseId = null;
            session.TotalInputTokens = 0;
            session.TotalOutputTokens = 0;
        }
    }

    private async Task Given(Metadata m, ChatRenamed ev)
    {
        var chatId = m.StreamId<ChatId>();
        var session = GetSession(chatId);
        if (session is not null)
            session.Name = ev.Name;
    }

    private async Task Given(Metadata m, ChatToolUsed ev)
    {
        var chatId = m.StreamId<ChatId>();
        var session = GetSession(chatId);

        var invocation = new ToolInvocationInfo(ev.ToolName, ev.Arguments, ev.Result, ev.Error, ev.Duration, ev.InvokedAt);

        // Reuse the last ToolInvocation message if it exists, otherwise create a new one
        var lastMessage = session.Messages.LastOrDefault();
        // Two tool calls in a row end up in one message with two invocations; a message of any
        // other kind in between makes the next call start a new tool message.
        if (lastMessage?.Kind == ChatMessageKind.ToolInvocation)
        {
            lastMessage.ToolInvocations.Add(invocation);
            lastMessage.OnPropertyChanged(nameof(ChatMessage.ToolCount));
        }
        else
        {
            var message = new ChatMessage
            {
                MessageId = ev.Id,
                Role = ChatMessageRole.Assistant,
                Kind = ChatMessageKind.ToolInvocation,
                Status = ChatMessageStatus.Completed,
                Timestamp = ev.InvokedAt
            };
            message.ToolInvocations.Add(invocation);
            session.Messages.Add(message);
        }
    }

    private async Task Given(Metadata m, ChatInteractionsCanceled ev)
    {
        var chatId = m.StreamId<ChatId>();
        var session = GetSession(chatId);
        if (session is null) return;

        // Mark the streaming message as failed/canceled
        if (ev.ActiveResponseId is { } responseId)
        {
            var message = session.GetMessageByResponseId(responseId);
            if (message is not null)
            {
                message.Status = ChatMessageStatus.Failed;
                message.ErrorMessage = "Canceled by user";
            }
        }

        session.IsProcessing = false;
        session.CurrentResponseId = null;
    }
}

public partial class ChatReadModel : IEventHandler, ITypeRegister
{
    /// <summary>
    /// Explicit interface entry point that forwards to the public dispatcher, so both paths behave
    /// the same.
    /// </summary>
    Task IEventHandler.Handle(Metadata m, object ev) => Given(m, ev);

    public async Task Given(Metadata m, object ev)
    {
        switch (ev)
        {
            case ChatSessionStarted e: await Given(m, e); break;
            case ChatMessageSent e: await Given(m, e); break;
            case ChatResponseStarted e: await Given(m, e); break;
            case ChatResponseChunk e: await Given(m, e); break;
            case ChatResponseCompleted e: await Given(m, e); break;
            case ChatResponseFailed e: await Given(m, e); break;
            case ChatSessionCleared e: await Given(m, e); break;
            case ChatRenamed e: await Given(m, e); break;
            case ChatToolUsed e: await Given(m, e); break;
            case ChatInteractionsCanceled e: await Given(m, e); break;
            // Unlisted event types throw; the type name is passed as the exception's parameter
            // name, not its message.
            default: throw new ArgumentException("Unknown event type", ev.GetType().Name);
        }
    }

    /// <summary>
    /// Lists the same ten event types the switch handles; a new event type needs both an entry here
    /// and a case above.
    /// </summary>
    static IEnumerable<Type> ITypeRegister.Types => [
        typeof(ChatSessionStarted),
        typeof(ChatMessageSent),
        typeof(ChatResponseStarted),
        typeof(ChatResponseChunk),
        typeof(ChatResponseCompleted),
        typeof(ChatResponseFailed),
        typeof(ChatSessionCleared),
        typeof(ChatRenamed),
        typeof(ChatToolUsed),
        typeof(ChatInteractionsCanceled),
    ];
}
