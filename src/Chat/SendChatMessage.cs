/*
 * Record carrying message text, an optional list of file paths, a repository id and its own fresh
 * Guid Id.
 */
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using EvraNix.Ide.Git;

namespace EvraNix.Ide.Chat;

public record SendChatMessage
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Has no initializer, so it wraps Guid.Empty unless set.
    /// </summary>
    public GitRepositoryId RepositoryId { get; init; }
    [Required(ErrorMessage = "Message content is required")]
    public string Content { get; init; } = string.Empty;
    /// <summary>
    /// Starts as an initialized empty array, because a default ImmutableArray throws when
    /// enumerated.
    /// </summary>
    public ImmutableArray<string> AttachedFilePaths { get; init; } = ImmutableArray<string>.Empty;
}
