/*
 * States of a repository's local copy and its sync condition.
 */
namespace EvraNix.Ide.Git;

public enum GitRepoStatus
{
    NotCloned,
    Cloning,
    Synced,
    Behind,
    Error,
    Local
}
