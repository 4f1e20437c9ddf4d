/*
 * Event recording that a chat response failed, with its error text and time, tagged for the
 * Conversation output stream.
 */
using System;
using MicroPlumberd;
namespace EvraNix.Ide.Chat;

[OutputStream("Conversation")]
public record ChatResponseFailed
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Points to the failed response, while Id identifies this event itself.
    /// </summary>
    public Guid ResponseId { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public DateTime FailedAt { get; init; }
}
