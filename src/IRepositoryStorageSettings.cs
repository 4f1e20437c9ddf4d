using EvraNix.FileSystem;
using EvraNix.Ide.Git;

namespace EvraNix.Ide;

/// <summary>
/// Local storage roots for cloned repositories.
/// </summary>
public interface IRepositoryStorageSettings
{
    /// <summary>Default directory used for newly-added repositories.</summary>
    AbsolutePath BaseDirectory { get; }

    /// <summary>All configured roots (first equals <see cref="BaseDirectory"/>).</summary>
    IReadOnlyList<AbsolutePath> BaseDirectories { get; }

    /// <summary>Full local path for the given repository name, **in the default root**.
    /// Existing repos in other roots are resolved via the read model — this method
    /// is only the right answer for a yet-to-be-listed repo.</summary>
    AbsolutePath GetRepositoryPath(string repositoryName);

    /// <summary>Full local path of a folder given relative to the roots: in the first root that
    /// holds it, else in the default root.</summary>
    AbsolutePath FindRepositoryPath(RelativePath relativePath);
}
