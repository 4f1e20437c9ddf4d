/*
 * Immutable records carry the results of git queries: file listings, staged and unstaged changes,
 * and commit history. Each result record pairs a Success flag with either its lists or an
 * ErrorMessage, and is built through its static Failed or Ok factory. Failed leaves the lists at
 * their empty-array defaults, so callers can enumerate them without null checks. The entry records
 * hold per-item data, and GitCommitEntry derives short display strings from its hash and message.
 */
namespace EvraNix.Ide.Git;

public record GitFileEntry
{
    public string FilePath { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public GitFileStatus Status { get; init; }
    public bool IsDirectory { get; init; }
}

public record GitFileListResult
{
    public bool Success { get; init; }
    public IReadOnlyList<GitFileEntry> Files { get; init; } = Array.Empty<GitFileEntry>();
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Only Success and ErrorMessage are set, so Files stays an empty array.
    /// </summary>
    public static GitFileListResult Failed(string error) => new()
    {
        Success = false,
        ErrorMessage = error
    };

    /// <summary>
    /// ErrorMessage stays null on success.
    /// </summary>
    public static GitFileListResult Ok(IReadOnlyList<GitFileEntry> files) => new()
    {
        Success = true,
        Files = files
    };
}

public record GitChangeEntry
{
    public string FilePath { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public GitFileStatus Status { get; init; }
    public bool IsStaged { get; init; }
}

public record GitChangesResult
{
    public bool Success { get; init; }
    public IReadOnlyList<GitChangeEntry> StagedChanges { get; init; } = Array.Empty<GitChangeEntry>();
    public IReadOnlyList<GitChangeEntry> UnstagedChanges { get; init; } = Array.Empty<GitChangeEntry>();
    public string? ErrorMessage { get; init; }

    public static GitChangesResult Failed(string error) => new()
    {
        Success = false,
        ErrorMessage = error
    };

    /// <summary>
    /// Both lists are required, so an empty side must be passed explicitly.
    /// </summary>
    public static GitChangesResult Ok(IReadOnlyList<GitChangeEntry> staged, IReadOnlyList<GitChangeEntry> unstaged) => new()
    {
        Success = true,
        StagedChanges = staged,
        UnstagedChanges = unstaged
    };
}

public record GitCommitEntry
{
    public string Hash { get; init; } = string.Empty;
    /// <summary>
    /// Hashes of 8 or more characters keep their first 8; shorter ones, including empty, are
    /// returned whole.
    /// </summary>
    public string ShortHash => Hash.Length >= 8 ? Hash[..8] : Hash;
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Messages over 50 characters become 47 characters plus "...", so a 60-character message
    /// yields exactly 50 characters, while a 50-character one is kept unchanged.
    /// </summary>
    public string ShortMessage => Message.Length > 50 ? Message[..47] + "..." : Message;
    public string Author { get; init; } = string.Empty;
    public DateTime CommittedAt { get; init; }
    /// <summary>
    /// A hash starting "abcdef12" with message "Fix" gives "abcdef12 - Fix".
    /// </summary>
    public string DisplayText => $"{ShortHash} - {ShortMessage}";
}

public record GitCommitListResult
{
    public bool Success { get; init; }
    public IReadOnlyList<GitCommitEntry> Commits { get; init; } = Array.Empty<GitCommitEntry>();
    public string? ErrorMessage { get; init; }

    public static GitCommitListResult Failed(string error) => new()
    {
        Success = false,
        ErrorMessage = error
    };

    public static GitCommitListResult Ok(IReadOnlyList<GitCommitEntry> commits) => new()
    {
        Success = true,
        Commits = commits
    };
}
