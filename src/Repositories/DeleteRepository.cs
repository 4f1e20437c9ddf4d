/*
 * Holds only an Id, which defaults to a new Guid per instance.
 */
namespace EvraNix.Ide.Repositories;

public record DeleteRepository
{
    public Guid Id { get; init; } = Guid.NewGuid();
}
