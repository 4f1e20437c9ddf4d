/*
 * Immutable records that carry Git credentials into an operation and report its outcome back.
 * Static factories set the success flag or auth kind together with only the fields that belong to
 * it, so callers should check Success or AuthType before reading the other fields.
 */
namespace EvraNix.Ide.Git;

public record GitAuthCredentials
{
    public GitAuthType AuthType { get; init; } = GitAuthType.None;
    public string? Username { get; init; }
    public string? Password { get; init; }
    public string? SshPrivateKey { get; init; }
    public string? SshPassphrase { get; init; }

    /// <summary>
    /// Expression-bodied, so each read builds a new instance rather than returning a shared one.
    /// </summary>
    public static GitAuthCredentials None => new() { AuthType = GitAuthType.None };
    public static GitAuthCredentials ForHttps(string username, string password) => new()
        { AuthType = GitAuthType.Https, Username = username, Password = password };
    /// <summary>
    /// The passphrase defaults to null when not given; the username and password stay null for SSH.
    /// </summary>
    public static GitAuthCredentials ForSsh(string privateKey, string? passphrase = null) => new()
        { AuthType = GitAuthType.Ssh, SshPrivateKey = privateKey, SshPassphrase = passphrase };
}

public record GitOperationResult
{
    public bool Success { get; init; }
    public string LocalPath { get; init; } = string.Empty;
    public string Branch { get; init; } = string.Empty;
    public string CommitHash { get; init; } = string.Empty;
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// A failure leaves LocalPath, Branch and CommitHash as empty strings, not null.
    /// </summary>
    public static GitOperationResult Failed(string error) => new() { Success = false, ErrorMessage = error };
    public static GitOperationResult Ok(string localPath, string branch, string commit) => new()
    {
        Success = true,
        LocalPath = localPath,
        Branch = branch,
        CommitHash = commit
    };
}

public record GitRefListResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a failed result exposes empty lists instead of null.
    /// </summary>
    public IReadOnlyList<string> Branches { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
    public string? ErrorMessage { get; init; }

    public static GitRefListResult Failed(string error) => new() { Success = false, ErrorMessage = error };
    public static GitRefListResult Ok(IReadOnlyList<string> branches, IReadOnlyList<string> tags) => new()
    {
        Success = true,
        Branches = branches,
        Tags = tags
    };
}

public record GitStatusResult
{
    public string Branch { get; init; } = string.Empty;
    public string CommitHash { get; init; } = string.Empty;
    public string CommitMessage { get; init; } = string.Empty;
    public bool IsDetached { get; init; }
    /// <summary>
    /// This is a separate flag set by whoever builds the record; it is not derived from the counts
    /// below.
    /// </summary>
    public bool HasUncommittedChanges { get; init; }
    public int ModifiedCount { get; init; }
    public int AddedCount { get; init; }
    public int DeletedCount { get; init; }
    public int UntrackedCount { get; init; }
    public bool HasUnpushedCommits { get; init; }
    public int UnpushedCommitCount { get; init; }
    /// <summary>
    /// Sums the four file counts; for example, 2 modified, 1 added, 0 deleted and 3 untracked gives
    /// 6. Unpushed commits are not counted.
    /// </summary>
    public int TotalPendingChanges => ModifiedCount + AddedCount + DeletedCount + UntrackedCount;
    /// <summary>
    /// Takes the first 8 characters when the hash has at least 8; a shorter or empty hash is
    /// returned whole.
    /// </summary>
    public string ShortCommit => CommitHash.Length >= 8 ? CommitHash[..8] : CommitHash;
}

public record GitTestResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    
    public static GitTestResult Ok() => new() { Success = true };
    public static GitTestResult Failed(string error) => new() { Success = false, ErrorMessage = error };
}
