using System;
using MicroPlumberd;
namespace EvraNix.Ide.Chat;

/// <summary>
/// Event raised when a chat session is cleared, starting a new conversation timeline.
/// </summary>
[OutputStream("Conversation")]
public record ChatSessionCleared
{
    /// <summary>
    /// Defaults to a new Guid when no id is given.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Not set by default; left unassigned it stays DateTime.MinValue.
    /// </summary>
    public DateTime ClearedAt { get; init; }
}
