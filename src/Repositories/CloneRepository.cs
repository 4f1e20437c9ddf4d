/*
 * Carries the name, URL and Git authentication for a repository to clone, checked through data
 * annotations.
 */
using System.ComponentModel.DataAnnotations;
using EvraNix.Ide.Git;

namespace EvraNix.Ide.Repositories;

public record CloneRepository
{
    public Guid Id { get; init; } = Guid.NewGuid();

    [Required(ErrorMessage = "Repository name is required")]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Must be non-empty and also pass the Url attribute's format check.
    /// </summary>
    [Required(ErrorMessage = "Repository URL is required")]
    [Url(ErrorMessage = "Invalid repository URL format")]
    public string RepositoryUrl { get; init; } = string.Empty;

    /// <summary>
    /// Unset, this means no authentication.
    /// </summary>
    public GitAuthType AuthType { get; init; } = GitAuthType.None;

    public string? EncryptedCredentials { get; init; }
}
