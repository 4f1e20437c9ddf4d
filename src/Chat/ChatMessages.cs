/*
 * Two immutable records, both marked for the "Conversation" output stream, describe a tool call
 * with its arguments, outcome and timing, and a cancellation with the count of pending messages it
 * dropped.
 */
using System.Collections.Immutable;
using MicroPlumberd;

namespace EvraNix.Ide.Chat;

[OutputStream("Conversation")]
public record ChatToolUsed
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid ResponseId { get; init; }
    public string ToolName { get; init; } = string.Empty;
    public ImmutableDictionary<string, string> Arguments { get; init; } = ImmutableDictionary<string, string>.Empty;
    public string? Result { get; init; }
    public string? Error { get; init; }
    public TimeSpan Duration { get; init; }
    public DateTime InvokedAt { get; init; }
    /// <summary>
    /// Defaults to "llm" unless the creator sets another source.
    /// </summary>
    public string Source { get; init; } = "llm";
}

[OutputStream("Conversation")]
public record ChatInteractionsCanceled
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public int PendingMessagesCanceled { get; init; }
    public Guid? ActiveResponseId { get; init; }
    public DateTime CanceledAt { get; init; }
}
