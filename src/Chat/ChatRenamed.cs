/*
 * Event carrying a conversation's new name and rename time, tagged for the Conversation output
 * stream.
 */
using System;
using MicroPlumberd;
namespace EvraNix.Ide.Chat;

[OutputStream("Conversation")]
public record ChatRenamed
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    public DateTime RenamedAt { get; init; }
}
