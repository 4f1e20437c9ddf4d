/*
 * Names a directory to add by relative path, with its own Id.
 */
using EvraNix.FileSystem;

namespace EvraNix.Ide.Repositories;

public record AddDirectory
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public RelativePath RelativePath { get; init; }
}
