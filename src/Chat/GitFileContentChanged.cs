using EvraNix.Ide.Repositories;

namespace EvraNix.Ide.Chat;

public class GitFileContentChanged
{
    /// <summary>
    /// Left unset, this is the default GitPath, so creators must set Path.
    /// </summary>
    public GitPath Path { get; init; }
}
