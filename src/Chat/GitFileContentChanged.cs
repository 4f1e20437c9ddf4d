using EvraNix.Ide.Repositories;

namespace EvraNix.Ide.Chat;

public class GitFileContentChanged
{
    /// <summary>
    /// Defaults to null despite the non-nullable type, so creators must set Path.
    /// </summary>
    public GitPath Path { get; init; } = null!;
}
