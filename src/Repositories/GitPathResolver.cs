/*
 * Resolves a repository-relative path to an absolute one by looking up the repository's local path
 * in the read model. A missing repository or missing local path raises InvalidOperationException.
 */
using EvraNix.FileSystem;
using EvraNix.Ide.Git;

namespace EvraNix.Ide.Repositories;

public class GitPathResolver(IGitRepositoryReadModel repositoryReadModel) : IGitPath
{
    public AbsolutePath Resolve(GitRepositoryId repositoryId, RelativePath relativePath)
    {
        var repo = repositoryReadModel.GetById(repositoryId)
            ?? throw new InvalidOperationException($"Repository not found: {repositoryId}");

        // The repository may exist without a local path; that case throws rather than resolving
        // against no root.
        if (!repo.LocalPath.HasValue)
            throw new InvalidOperationException($"Repository {repositoryId} has no local path");

        return repo.LocalPath.Value + relativePath;
    }

    public AbsolutePath Resolve(GitPath path) => Resolve(path.RepositoryId, path.Path);
}
