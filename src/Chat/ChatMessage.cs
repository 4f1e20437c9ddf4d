/*
 * A bindable chat message model in which every settable property goes through SetField, which
 * ignores a value equal to the stored one and otherwise stores it and raises PropertyChanged with
 * the calling property's name. Besides text, role, status and token counts, it carries one tool
 * call's name, arguments, result, error and duration, plus a lazily created ToolInvocations
 * collection. Streaming text arrives through AppendContent, which reuses the Content setter, so
 * bound views see each delta.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using EvraNix.Observable;

namespace EvraNix.Ide.Chat;

/// <summary>
/// Represents a single message in the chat history.
/// </summary>
public class ChatMessage : INotifyPropertyChanged
{
    private Guid _messageId;
    private ChatMessageRole _role;
    private ChatMessageKind _kind;
    private string _content = string.Empty;
    /// <summary>
    /// Status starts as Completed, so a message built without setting it reads as finished.
    /// </summary>
    private ChatMessageStatus _status = ChatMessageStatus.Completed;
    private DateTime _timestamp;
    private string? _errorMessage;
    private int _inputTokens;
    private int _outputTokens;

    // Tool-specific fields
    private string? _toolName;
    private ImmutableDictionary<string, string>? _toolArguments;
    private string? _toolResult;
    private string? _toolError;
    private TimeSpan? _toolDuration;

    /// <summary>
    /// Stays null until ToolInvocations is first read; the getter then creates one collection and
    /// keeps returning it.
    /// </summary>
    private ObservableCollection<ToolInvocationInfo>? _toolInvocations;

    public ChatMessage() { }

    public Guid MessageId
    {
        get => _messageId;
        set => SetField(ref _messageId, value);
    }

    public ChatMessageRole Role
    {
        get => _role;
        set => SetField(ref _role, value);
    }

    public ChatMessageKind Kind
    {
        get => _kind;
        set => SetField(ref _kind, value);
    }

    public string Content
    {
        get => _content;
        set => SetField(ref _content, value);
    }

    public ChatMessageStatus Status
    {
        get => _status;
        set => SetField(ref _status, value);
    }

    public DateTime Timestamp
    {
        get => _timestamp;
        set => SetField(ref _timestamp, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set => SetField(ref _errorMessage, value);
    }

    public int InputTokens
    {
        get => _inputTokens;
        set => SetField(ref _inputTokens, value);
    }

    public int OutputTokens
    {
        get => _outputTokens;
        set => SetField(ref _outputTokens, value);
    }


    // --- Tool-specific properties ---

    public string? ToolName
    {
        get => _toolName;
        set => SetField(ref _toolName, value);
    }

    public ImmutableDictionary<string, string>? ToolArguments
    {
        get => _toolArguments;
        set => SetField(ref _toolArguments, value);
    }

    public string? ToolResult
    {
        get => _toolResult;
        set => SetField(ref _toolResult, value);
    }

    public string? ToolError
    {
        get => _toolError;
        set => SetField(ref _toolError, value);
    }

    public TimeSpan? ToolDuration
    {
        get => _toolDuration;
        set => SetField(ref _toolDuration, value);
    }

    // --- Tool invocations for streaming display ---

    /// <summary>
    /// Tool invocations that occurred during this message's streaming response.
    /// </summary>
    public ObservableCollection<ToolInvocationInfo> ToolInvocations
        => _toolInvocations ??= new ObservableCollection<ToolInvocationInfo>();

    /// <summary>
    /// Reading this count creates the collection if it is absent; the value is computed on each
    /// read and no PropertyChanged is raised for ToolCount itself.
    /// </summary>
    public int ToolCount => ToolInvocations.Count;

    /// <summary>
    /// Concatenates and assigns through the Content setter, so each delta raises a Content
    /// notification; a null or empty delta leaves an equal string, and SetField then raises
    /// nothing.
    /// </summary>
    public void AppendContent(string delta) => Content += delta;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Being public and virtual, it lets outside code raise a notification for any property name
    /// and lets subclasses change how notifications are raised.
    /// </summary>
    public virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Default equality compares strings by value, so setting Content to identical text returns
        // false. ImmutableDictionary compares by reference, so a new dictionary with equal entries
        // still counts as a change.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
