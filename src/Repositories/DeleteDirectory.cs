/*
 * Names a directory to delete by relative path, with its own Id.
 */
using EvraNix.FileSystem;

namespace EvraNix.Ide.Repositories;

public record DeleteDirectory
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public RelativePath RelativePath { get; init; }
}
