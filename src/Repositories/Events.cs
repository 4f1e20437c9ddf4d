/*
 * Five immutable event records cover unstaged files, a commit, a push, a revert and discarded
 * changes. All five share the same OutputStream attribute value, and each gets a fresh Guid Id
 * unless one is set at initialization.
 */
using System;
using System.Collections.Immutable;
using MicroPlumberd;
using EvraNix.FileSystem;

namespace EvraNix.Ide.Repositories;

[OutputStream("Io")]
public record FilesUnstaged
{
    /// <summary>
    /// The initializer runs only on construction, so a copy made with a `with` expression keeps the
    /// original Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Defaults to Empty rather than a default ImmutableArray, which would throw when enumerated if
    /// never assigned.
    /// </summary>
    public ImmutableArray<RelativePath> FilePaths { get; init; } = ImmutableArray<RelativePath>.Empty;
    /// <summary>
    /// Has no initializer, so it stays DateTime.MinValue unless the creator sets it.
    /// </summary>
    public DateTime UnstagedAt { get; init; }
}

[OutputStream("Io")]
public record ChangesCommitted
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Message { get; init; } = string.Empty;
    public string CommitHash { get; init; } = string.Empty;
    public string AuthorName { get; init; } = string.Empty;
    public string AuthorEmail { get; init; } = string.Empty;
    public DateTime CommittedAt { get; init; }
}

[OutputStream("Io")]
public record CommitsPushed
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTime PushedAt { get; init; }
}

[OutputStream("Io")]
public record CommitReverted
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string RevertedCommitHash { get; init; } = string.Empty;
    public string NewCommitHash { get; init; } = string.Empty;
    public DateTime RevertedAt { get; init; }
}

[OutputStream("Io")]
public record ChangesDiscarded
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public ImmutableArray<RelativePath> FilePaths { get; init; } = ImmutableArray<RelativePath>.Empty;
    public DateTime DiscardedAt { get; init; }
}
