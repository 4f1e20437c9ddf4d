using System.ComponentModel;
using System.Runtime.CompilerServices;
using EvraNix.Ide.Git;
using EvraNix.Observable;

namespace EvraNix.Ide.Chat;

/// <summary>
/// Live read model for a chat session.
/// </summary>
public class ChatSession : INotifyPropertyChanged
{
    private GitRepositoryId _repositoryId;
    private ChatId _chatId;
    /// <summary>
    /// Starts null despite the non-nullable type. DisplayName relies on that null to fall back to
    /// the start time, then "New Chat". An empty name shows as empty.
    /// </summary>
    private string _name = null!;
    private bool _isProcessing;
    private DateTime? _startedAt;
    private Guid? _currentResponseId;
    private int _totalInputTokens;
    private int _totalOutputTokens;
    private string _repositoryName = string.Empty;
    private string _branch = string.Empty;
    private string _commitHash = string.Empty;

    public GitRepositoryId RepositoryId
    {
        get => _repositoryId;
        set => SetField(ref _repositoryId, value);
    }
    public ChatId ChatId
    {
        get => _chatId;
        set => SetField(ref _chatId, value);
    }

    public string Name
    {
        get => _name!;
        set
        {
            // DisplayName is raised only when the name actually changed.
            if (SetField(ref _name, value))
                OnPropertyChanged(nameof(DisplayName));
        }
    }

    public ObservableCollection<ChatMessage> Messages { get; } = new();

    /// <summary>
    /// Display name for the chat session. Falls back to creation time if no name set.
    /// </summary>
    public string DisplayName => _name ?? _startedAt?.ToString("yyyy-MM-dd HH:mm") ?? "New Chat";

    /// <summary>
    /// Number of user messages in this chat.
    /// </summary>
    public int UserMessageCount => Messages.Count(m => m.Role == ChatMessageRole.User);


    /// <summary>
    /// Repository name for this chat session.
    /// </summary>
    public string RepositoryName
    {
        get => _repositoryName;
        set => SetField(ref _repositoryName, value);
    }

    /// <summary>
    /// Branch name when this chat was started.
    /// </summary>
    public string Branch
    {
        get => _branch;
        set => SetField(ref _branch, value);
    }

    /// <summary>
    /// Commit hash of the repository when this chat was started.
    /// </summary>
    public string CommitHash
    {
        get => _commitHash;
        set => SetField(ref _commitHash, value);
    }

    public bool IsProcessing
    {
        get => _isProcessing;
        set => SetField(ref _isProcessing, value);
    }

    public DateTime? StartedAt
    {
        get => _startedAt;
        set
        {
            // DisplayName falls back to the start time while no name is set.
            if (SetField(ref _startedAt, value) && _name == null)
                OnPropertyChanged(nameof(DisplayName));
        }
    }

    public Guid? CurrentResponseId
    {
        get => _currentResponseId;
        set => SetField(ref _currentResponseId, value);
    }

    /// <summary>
    /// Plain int: in the default unchecked context, a total past int.MaxValue wraps to a negative
    /// value.
    /// </summary>
    public int TotalInputTokens
    {
        get => _totalInputTokens;
        set => SetField(ref _totalInputTokens, value);
    }

    public int TotalOutputTokens
    {
        get => _totalOutputTokens;
        set => SetField(ref _totalOutputTokens, value);
    }

    /// <summary>
    /// Returns only the first message still streaming.
    /// </summary>
    public ChatMessage? GetStreamingMessage() =>
        Messages.FirstOrDefault(m => m.Status == ChatMessageStatus.Streaming);

    public ChatMessage? GetMessageById(Guid messageId) =>
        Messages.FirstOrDefault(m => m.MessageId == messageId);

    /// <summary>
    /// Matches on MessageId because an assistant placeholder uses its response id as its message
    /// id.
    /// </summary>
    public ChatMessage? GetMessageByResponseId(Guid responseId) =>
        Messages.FirstOrDefault(m => m.MessageId == responseId);

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Default equality decides. An equal value raises nothing and returns false, so callers
        // can raise dependent properties only on real changes.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
