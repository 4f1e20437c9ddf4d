using EvraNix.Ide.Git;
using EvraNix.FileSystem;

namespace EvraNix.Ide.Repositories;

/// <summary>
/// Factory that resolves <see cref="RelativePath"/> values into fully resolved
/// <see cref="AbsolutePath"/> values, scoped to a repository's root.
/// </summary>
public interface IGitPath
{
    /// <summary>
    /// Resolves a relative path within the specified repository root to an absolute path.
    /// </summary>
    AbsolutePath Resolve(GitRepositoryId repositoryId, RelativePath relativePath);

    /// <summary>
    /// Resolves a <see cref="GitPath"/> to an absolute path using its cached value.
    /// </summary>
    AbsolutePath Resolve(GitPath path);
}
