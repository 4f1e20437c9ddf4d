using EvraNix.FileSystem;

namespace EvraNix.Ide;

/// <summary>
/// Storage roots read from the semicolon-separated RepositoryStoragePaths setting; the first one is
/// the default root.
/// </summary>
public class RepositoryStorageSettings : IRepositoryStorageSettings
{
    public RepositoryStorageSettings(string semicolonSeparatedPaths)
    {
        BaseDirectories = semicolonSeparatedPaths
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => (AbsolutePath)p)
            .ToArray();
        BaseDirectory = BaseDirectories[0];
    }

    public AbsolutePath BaseDirectory { get; }

    public IReadOnlyList<AbsolutePath> BaseDirectories { get; }

    public AbsolutePath GetRepositoryPath(string repositoryName) => BaseDirectory + (RelativePath)repositoryName;

    public AbsolutePath FindRepositoryPath(RelativePath relativePath) => BaseDirectories
        .Select(root => root + relativePath)
        .FirstOrDefault(path => Directory.Exists(path), GetRepositoryPath(relativePath));
}
