/*
 * Record holding only an Id that defaults to a new Guid.
 */
namespace EvraNix.Ide.Chat;

public record ClearChatSession
{
    public Guid Id { get; init; } = Guid.NewGuid();
}
