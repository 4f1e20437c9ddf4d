/*
 * Git operations on a working tree identified by a local path string. Each one is asynchronous and
 * cancellable and returns a result object instead of a bare value. Calls that reach a remote
 * (clone, pull, fetch, push and connection test) take optional credentials, and GitAuthType names
 * the authentication modes.
 */
namespace EvraNix.Ide.Git;

public enum GitAuthType { None, Https, Ssh, System }

public interface IGitOperations
{
    Task<GitOperationResult> CloneAsync(string repositoryUrl, string localPath, GitAuthCredentials? credentials = null, string? branchOrTag = null, CancellationToken ct = default);
    Task<GitOperationResult> PullAsync(string localPath, GitAuthCredentials? credentials = null, CancellationToken ct = default);
    Task<GitOperationResult> FetchAsync(string localPath, GitAuthCredentials? credentials = null, CancellationToken ct = default);
    Task<GitOperationResult> CheckoutAsync(string localPath, string branchOrTag, CancellationToken ct = default);
    Task<GitOperationResult> PushAsync(string localPath, GitAuthCredentials? credentials = null, CancellationToken ct = default);
    Task<GitRefListResult> ListRefsAsync(string localPath, CancellationToken ct = default);
    /// <summary>
    /// GitStatusTool reads branch, short commit and unpushed commit count from this result.
    /// </summary>
    Task<GitStatusResult> GetStatusAsync(string localPath, CancellationToken ct = default);
    Task<GitTestResult> TestConnectionAsync(string repositoryUrl, GitAuthCredentials? credentials = null, CancellationToken ct = default);
    Task<GitFileListResult> ListFilesAsync(string localPath, CancellationToken ct = default);
    /// <summary>
    /// Stage, unstage and discard each take a batch of file paths in one call.
    /// </summary>
    Task<GitOperationResult> StageAsync(string localPath, IEnumerable<string> filePaths, CancellationToken ct = default);
    Task<GitOperationResult> UnstageAsync(string localPath, IEnumerable<string> filePaths, CancellationToken ct = default);
    /// <summary>
    /// Author name and email are passed with every commit.
    /// </summary>
    Task<GitOperationResult> CommitAsync(string localPath, string message, string authorName, string authorEmail, CancellationToken ct = default);
    /// <summary>
    /// GitStatusTool checks this result's Success flag before it lists the staged and unstaged
    /// files.
    /// </summary>
    Task<GitChangesResult> GetChangesAsync(string localPath, CancellationToken ct = default);
    /// <summary>
    /// When not given, at most 50 commits are requested.
    /// </summary>
    Task<GitCommitListResult> ListCommitsAsync(string localPath, int maxCount = 50, CancellationToken ct = default);
    Task<GitOperationResult> InitAsync(string localPath, CancellationToken ct = default);
    Task<GitOperationResult> RevertCommitAsync(string localPath, string commitHash, CancellationToken ct = default);
    Task<GitOperationResult> DiscardChangesAsync(string localPath, IEnumerable<string> filePaths, CancellationToken ct = default);
}
