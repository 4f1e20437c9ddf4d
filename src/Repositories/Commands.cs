using System;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using EvraNix.FileSystem;

namespace EvraNix.Ide.Repositories;

public record RenameFileOrDirectory()
{
    /// <summary>
    /// Each new instance gets a fresh Id, so two otherwise identical commands are never equal. A
    /// copy made with "with" keeps the same Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public RelativePath OldRelativePath { get; init; }
    public RelativePath NewRelativePath { get; init; }
}

/// <summary>
/// Command to stage files for commit
/// </summary>
public record StageFiles
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Defaults to Empty rather than a default ImmutableArray, because enumerating a default array
    /// throws.
    /// </summary>
    public ImmutableArray<RelativePath> FilePaths { get; init; } = ImmutableArray<RelativePath>.Empty;
}

/// <summary>
/// Command to unstage files
/// </summary>
public record UnstageFiles
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public ImmutableArray<RelativePath> FilePaths { get; init; } = ImmutableArray<RelativePath>.Empty;
}

/// <summary>
/// Command to revert to a specific commit
/// </summary>
public record RevertCommit
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// The empty default fails Required, which rejects empty and whitespace strings. A command that
    /// is never given a hash does not validate.
    /// </summary>
    [Required(ErrorMessage = "Commit hash is required")]
    public string CommitHash { get; init; } = string.Empty;
}

/// <summary>
/// Command to discard uncommitted changes for specific files
/// </summary>
public record DiscardChanges
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public ImmutableArray<RelativePath> FilePaths { get; init; } = ImmutableArray<RelativePath>.Empty;
}

/// <summary>
/// Command to commit staged changes
/// </summary>
public record CommitChanges
{
    public Guid Id { get; init; } = Guid.NewGuid();

    [Required(ErrorMessage = "Commit message is required")]
    public string Message { get; init; } = string.Empty;

    [Required(ErrorMessage = "Author name is required")]
    public string AuthorName { get; init; } = string.Empty;

    [Required(ErrorMessage = "Author email is required")]
    [EmailAddress(ErrorMessage = "Invalid email format")]
    public string AuthorEmail { get; init; } = string.Empty;
}

/// <summary>
/// Command to push commits from local repository to remote
/// </summary>
public record PushCommits
{
    public Guid Id { get; init; } = Guid.NewGuid();
}

/// <summary>
/// Command to create repository
/// </summary>
public record CreateRepository
{
    public Guid Id { get; init; } = Guid.NewGuid();

    [Required(ErrorMessage = "Repository name is required")]
    public string Name { get; init; } = string.Empty;
}

/// <summary>
/// Command to register local repository 
/// </summary>
public record RegisterLocalRepository
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// The required modifier only forces assignment at construction. An empty or whitespace name
    /// still compiles and is caught only by validation.
    /// </summary>
    [Required(ErrorMessage = "Repository name is required")]
    public required string Name { get; init; }
    public RelativePath RelativePath { get; init; }
}
