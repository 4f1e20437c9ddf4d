/*
 * Record carrying a fresh Id and the Guid of another response.
 */
namespace EvraNix.Ide.Chat;

public record StopChatResponse
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Unlike Id, this stays Guid.Empty unless set.
    /// </summary>
    public Guid ResponseId { get; init; }
}
