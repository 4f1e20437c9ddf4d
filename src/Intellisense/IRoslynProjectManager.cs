/*
 * Keeps a Roslyn workspace for a repository: loads a solution or project, reports whether one is
 * loaded, and takes file save, create and delete notifications as well as per-project reloads.
 */
using EvraNix.FileSystem;

namespace EvraNix.Ide.Intellisense;

public interface IRoslynProjectManager
{
    bool IsLoaded { get; }
    Task LoadSolutionOrProjectAsync(AbsolutePath repoPath, CancellationToken ct = default);
    void NotifyFileSaved(AbsolutePath filePath);
    void NotifyFileCreated(AbsolutePath filePath, string? projectHint = null);
    void NotifyFileDeleted(AbsolutePath filePath);
    Task ReloadProjectAsync(AbsolutePath csprojPath, CancellationToken ct = default);
}
