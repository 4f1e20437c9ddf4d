/*
 * Read-side lookup of a repository entity by its id.
 */
using EvraNix.Ide.Git;

namespace EvraNix.Ide.Repositories;

public interface IGitRepositoryReadModel
{
    GitRepositoryEntity GetById(GitRepositoryId id);
}
