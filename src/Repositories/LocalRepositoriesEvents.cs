/*
 * Immutable event records for registering a repository and for file or directory changes inside
 * one, each assigned by MicroPlumberd's OutputStream attribute to the "Repository" or "Io" stream.
 * Only the identifiers have defaults.
 */
using EvraNix.FileSystem;
using EvraNix.Ide.Git;
using MicroPlumberd;
using MicroPlumberd.Services;
using System.Collections.Immutable;

namespace EvraNix.Ide.Repositories;

[OutputStream("Repository")]
public record LocalRepositoryRegistered
{
    /// <summary>
    /// Each construction generates a new Guid unless the initializer sets one, but a
    /// with-expression copies the existing Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Being required, an object initializer that omits Name does not compile.
    /// </summary>
    public required string Name { get; init; }
    public RelativePath RelativePath { get; init; }
    /// <summary>
    /// Timestamps have no default, so an unset value stays DateTime.MinValue.
    /// </summary>
    public DateTime RegisteredAt { get; init; }
}

// ===== File System Domain Events =====

[OutputStream("Io")]
public record FileAdded
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public GitRepositoryId RepositoryId { get; init; }
    public RelativePath RelativePath { get; init; }
    public DateTime AddedAt { get; init; }
}

[OutputStream("Io")]
public record DirectoryAdded
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public GitRepositoryId RepositoryId { get; init; }
    public RelativePath RelativePath { get; init; }
    public DateTime AddedAt { get; init; }
}

[OutputStream("Io")]
public record FileDeleted
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public GitRepositoryId RepositoryId { get; init; }
    public RelativePath RelativePath { get; init; }
    public DateTime DeletedAt { get; init; }
}

[OutputStream("Io")]
public record DirectoryDeleted
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public GitRepositoryId RepositoryId { get; init; }
    public RelativePath RelativePath { get; init; }
    public DateTime DeletedAt { get; init; }
}

[OutputStream("Io")]
public record FileOrDirectoryRenamed
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public GitRepositoryId RepositoryId { get; init; }
    /// <summary>
    /// A rename carries both paths in one event rather than a delete plus an add.
    /// </summary>
    public RelativePath OldRelativePath { get; init; }
    public RelativePath NewRelativePath { get; init; }
    public DateTime RenamedAt { get; init; }
}

[OutputStream("Io")]
public record FilesStaged
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Defaulting to Empty avoids an uninitialized ImmutableArray, which throws when enumerated.
    /// </summary>
    public ImmutableArray<RelativePath> FilePaths { get; init; } = ImmutableArray<RelativePath>.Empty;
    public DateTime StagedAt { get; init; }
}
