/*
 * Declares immutable chat records for a repository-bound session start, a sent message, and a
 * response's start, chunks and completion, all tagged with the OutputStream attribute
 * "Conversation". ChatResponseStarted generates its own ResponseId, but the chunk and completion
 * records have none by default, so they must be given that value.
 */
using System.Collections.Immutable;
using MicroPlumberd;
using EvraNix.Ide.Git;

namespace EvraNix.Ide.Chat;

#region Commands

[OutputStream("Conversation")]
public record ChatSessionStarted
{
    /// <summary>
    /// Each new record gets a fresh Guid unless one is set; a `with` copy keeps the source's Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public GitRepositoryId RepositoryId { get; init; }
    public string RepositoryName { get; init; } = string.Empty;
    public string Branch { get; init; } = string.Empty;
    public string CommitHash { get; init; } = string.Empty;
    public DateTime StartedAt { get; init; }
}

[OutputStream("Conversation")]
public record ChatMessageSent
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid MessageId { get; init; } = Guid.NewGuid();
    public string Content { get; init; } = string.Empty;
    /// <summary>
    /// Starts as an empty array because a default ImmutableArray throws when enumerated.
    /// </summary>
    public ImmutableArray<string> AttachedFilePaths { get; init; } = ImmutableArray<string>.Empty;
    public DateTime SentAt { get; init; }
}

[OutputStream("Conversation")]
public record ChatResponseStarted
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid ResponseId { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Stays Guid.Empty unless set.
    /// </summary>
    public Guid InReplyToMessageId { get; init; }
    public DateTime StartedAt { get; init; }
}

[OutputStream("Conversation")]
public record ChatResponseChunk
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid ResponseId { get; init; }
    public string ContentDelta { get; init; } = string.Empty;
    public int ChunkIndex { get; init; }
    public DateTime ReceivedAt { get; init; }
}

[OutputStream("Conversation")]
public record ChatResponseCompleted
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid ResponseId { get; init; }
    public string FullContent { get; init; } = string.Empty;
    public int InputTokens { get; init; }
    public int OutputTokens { get; init; }
    public DateTime CompletedAt { get; init; }
}

/// <summary>
/// Unlike the others, this record has no OutputStream attribute.
/// </summary>
public record CancelChatInteractions
{
    public Guid Id { get; init; } = Guid.NewGuid();
}

#endregion
