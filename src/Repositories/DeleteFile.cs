/*
 * Names a file to delete by relative path, with its own Id.
 */
using EvraNix.FileSystem;

namespace EvraNix.Ide.Repositories;

public record DeleteFile
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public RelativePath RelativePath { get; init; }
}
