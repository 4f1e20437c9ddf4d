/*
 * Holds only an Id, a fresh Guid unless the creator sets one.
 */
namespace EvraNix.Ide.Repositories;

public record FetchRepository
{
    public Guid Id { get; init; } = Guid.NewGuid();
}
