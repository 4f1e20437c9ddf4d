/*
 * Names a file to add by relative path, with optional initial content.
 */
using EvraNix.FileSystem;

namespace EvraNix.Ide.Repositories;

public record AddFile
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public RelativePath RelativePath { get; init; }
    public string? InitialContent { get; init; }
}
