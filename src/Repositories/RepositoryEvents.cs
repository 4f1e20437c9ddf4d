using System;
using MicroPlumberd;
using EvraNix.Ide.Git;

namespace EvraNix.Ide.Repositories;

/// <summary>
/// Event emitted when a repository is successfully fetched.
/// </summary>
[OutputStream("Repository")]
public record RepositoryFetched
{
    /// <summary>
    /// Defaults to a fresh Guid on every construction, so an event built without setting Id gets an
    /// id unrelated to any repository; callers must set it to the repository's id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Branch { get; init; } = string.Empty;
    public string CommitHash { get; init; } = string.Empty;
    /// <summary>
    /// Left at default(DateTime) unless set; nothing here fills in the fetch time.
    /// </summary>
    public DateTime FetchedAt { get; init; }
}

/// <summary>
/// Event emitted when an error occurs during repository operations.
/// </summary>
[OutputStream("Repository")]
public record RepositoryErrorOccurred
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string ErrorMessage { get; init; } = string.Empty;
    public DateTime OccurredAt { get; init; }
}

/// <summary>
/// Event emitted when Git credentials are updated for a repository.
/// </summary>
[OutputStream("Repository")]
public record RepositoryCredentialsUpdated
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public GitAuthType AuthType { get; init; }
    /// <summary>
    /// Has no default, so it is null when not set, unlike the other string fields.
    /// </summary>
    public string EncryptedCredentials { get; init; }
}

/// <summary>
/// Event emitted when a repository is renamed.
/// </summary>
[OutputStream("Repository")]
public record RepositoryRenamed
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string NewName { get; init; } = string.Empty;
}

/// <summary>
/// Event emitted when a repository is deleted.
/// </summary>
[OutputStream("Repository")]
public record RepositoryDeleted
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTime DeletedAt { get; init; }
}
