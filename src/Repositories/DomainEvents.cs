/*
 * Three immutable event records report a repository being cloned, checked out or created, each
 * routed to the "Repository" output stream and given a new Guid Id unless one is set.
 */
using MicroPlumberd;
using EvraNix.Ide.Git;
using System.ComponentModel.DataAnnotations;

namespace EvraNix.Ide.Repositories;

#region Repository Events

[OutputStream("Repository")]
public record RepositoryCloned
{
    [Required]
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Defaults to string.Empty, which [Required] rejects, so validation fails unless a name is
    /// supplied.
    /// </summary>
    [Required]
    public string Name { get; init; } = string.Empty;

    [Required]
    public string RepositoryUrl { get; init; } = string.Empty;

    [Required]
    public GitAuthType AuthType { get; init; }

    /// <summary>
    /// Not [Required], so null passes validation.
    /// </summary>
    public string? EncryptedCredentials { get; init; }

    [Required]
    public string Branch { get; init; } = string.Empty;

    [Required]
    public string CommitHash { get; init; } = string.Empty;

    /// <summary>
    /// Left unset, this stays DateTime.MinValue; [Required] cannot catch that for a value type.
    /// </summary>
    [Required]
    public DateTime ClonedAt { get; init; }
}

[OutputStream("Repository")]
public record RepositoryCheckedOut
{
    [Required]
    public Guid Id { get; init; } = Guid.NewGuid();

    [Required]
    public string Branch { get; init; } = string.Empty;

    [Required]
    public string CommitHash { get; init; } = string.Empty;

    [Required]
    public DateTime CheckedOutAt { get; init; }
}

[OutputStream("Repository")]
public record RepositoryCreated
{
    [Required]
    public Guid Id { get; init; } = Guid.NewGuid();

    [Required]
    public string Name { get; init; } = string.Empty;

    [Required]
    public DateTime CreatedAt { get; init; }
}

#endregion
