/*
 * Wraps LibGit2Sharp so callers can clone, fetch, pull, push, check out, stage, commit, revert and
 * inspect local repositories without blocking their own thread. Each public method checks its
 * string arguments first, then does the Git work inside Task.Run, opening the repository afresh
 * and disposing it before the task ends, so no repository handle is kept between calls. Failures
 * inside the task are logged and returned as a Failed result, or as null for status, instead of
 * being thrown, while argument errors throw before any task starts. Remote operations share one
 * credentials callback from CreateCredentialsHandler, which can ask the git command line for
 * stored credentials.
 */
using LibGit2Sharp;
using LibGit2Sharp.Handlers;
using Microsoft.Extensions.Logging;

namespace EvraNix.Ide.Git;

/// <summary>
/// Holds no state besides the logger; every method opens its own Repository for the path it is
/// given and disposes it before returning.
/// </summary>
public class GitOperations : IGitOperations
{
    /// <summary>
    /// The only instance state, used for progress and failure messages.
    /// </summary>
    private readonly ILogger<GitOperations> _logger;

    public GitOperations(ILogger<GitOperations> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The token passed to Task.Run only stops the work if it is already cancelled when the task
    /// would start; none of the LibGit2Sharp calls inside receive it, so a clone that has started
    /// is not interrupted by it.
    /// </summary>
    public Task<GitOperationResult> CloneAsync(string repositoryUrl, string localPath,
        GitAuthCredentials? credentials = null, string? branchOrTag = null, CancellationToken ct = default)
    {
        // These checks sit outside Task.Run, so a blank URL or path throws to the caller at once
        // instead of becoming a Failed result.
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);

        return Task.Run(() =>
        {
            try
            {
                _logger.LogInformation("Cloning {Url} to {Path}", repositoryUrl, localPath);

                // A null BranchName leaves the choice of branch to the remote's default HEAD.
                var cloneOptions = new CloneOptions
                {
                    BranchName = branchOrTag
                };
                // Clone takes credentials only through its fetch options, so the handler is
                // attached there.
                cloneOptions.FetchOptions.CredentialsProvider = CreateCredentialsHandler(credentials);

                // The returned path is opened next only to read what was checked out; the result
                // reports the caller's localPath rather than this returned path.
                var resultPath = Repository.Clone(repositoryUrl, localPath, cloneOptions);

                using var repo = new Repository(resultPath);
                var headBranch = repo.Head.FriendlyName;
                // An empty remote leaves no tip commit, so the SHA falls back to an empty string.
                var headSha = repo.Head.Tip?.Sha ?? string.Empty;

                _logger.LogInformation("Clone completed: branch={Branch}, commit={Commit}", headBranch, headSha);
                return GitOperationResult.Ok(localPath, headBranch, headSha);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Clone failed for {Url}", repositoryUrl);
                // Only the exception message reaches the caller; the full exception goes to the
                // log.
                return GitOperationResult.Failed(ex.Message);
            }
        }, ct);
    }

    public Task<GitOperationResult> PullAsync(string localPath,
        GitAuthCredentials? credentials = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);

        return Task.Run(() =>
        {
            try
            {
                // Opening throws when localPath is not a repository, and the catch turns that into
                // a Failed result.
                using var repo = new Repository(localPath);
                _logger.LogInformation("Pulling in {Path}", localPath);

                // Fast-forward only means the pull can advance the current branch to the fetched
                // tip, but it never creates a merge commit.
                var pullOptions = new PullOptions
                {
                    FetchOptions = new FetchOptions
                    {
                        CredentialsProvider = CreateCredentialsHandler(credentials)
                    },
                    MergeOptions = new MergeOptions
                    {
                        FastForwardStrategy = FastForwardStrategy.FastForwardOnly
                    }
                };

                // Pull requires a merger identity; this fixed one is used regardless of the user's
                // config, and with fast-forward only it never becomes the author of a merge
                // commit.
                var signature = new Signature("Workspace Sync", "workspace-sync@local.example", DateTimeOffset.Now);
                var result = Commands.Pull(repo, signature, pullOptions);

                // The head is read after the pull so the result reflects the fast-forwarded
                // commit.
                var branch = repo.Head.FriendlyName;
                var sha = repo.Head.Tip?.Sha ?? string.Empty;

                _logger.LogInformation("Pull completed: status={Status}, branch={Branch}", result.Status, branch);
                // Returns Ok whatever the merge status is, including when the branch was already
                // up to date; the status only appears in the log.
                return GitOperationResult.Ok(localPath, branch, sha);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Pull failed in {Path}", localPath);
                return GitOperationResult.Failed(ex.Message);
            }
        }, ct);
    }

    public Task<GitOperationResult> FetchAsync(string localPath,
        GitAuthCredentials? credentials = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);

        return Task.Run(() =>
        {
            try
            {
                using var repo = new Repository(localPath);
                _logger.LogInformation("Fetching in {Path}", localPath);

                var fetchOptions = new FetchOptions
                {
                    CredentialsProvider = CreateCredentialsHandler(credentials)
                };

                // Every configured remote is fetched with its own configured refspecs, not just
                // origin; a repository with no remotes fetches nothing and still returns Ok.
                foreach (var remote in repo.Network.Remotes)
                {
                    var refSpecs = remote.FetchRefSpecs.Select(x => x.Specification);
                    // The null log message lets LibGit2Sharp write its default reflog message.
                    Commands.Fetch(repo, remote.Name, refSpecs, fetchOptions, null);
                }

                // Fetch updates only remote-tracking refs, so the head reported here is the same
                // as before the call.
                var branch = repo.Head.FriendlyName;
                var sha = repo.Head.Tip?.Sha ?? string.Empty;

                _logger.LogInformation("Fetch completed in {Path}", localPath);
                return GitOperationResult.Ok(localPath, branch, sha);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fetch failed in {Path}", localPath);
                return GitOperationResult.Failed(ex.Message);
            }
        }, ct);
    }

    /// <summary>
    /// The order of lookups decides which ref wins when a name matches several: a local branch
    /// beats origin's branch, which beats a tag. For example, "release" that exists only as
    /// origin/release gets a new local branch that is created and checked out, while "v2" that
    /// exists only as a tag leaves HEAD detached at the tag's commit.
    /// </summary>
    public Task<GitOperationResult> CheckoutAsync(string localPath, string branchOrTag, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(branchOrTag);

        return Task.Run(() =>
        {
            try
            {
                using var repo = new Repository(localPath);
                _logger.LogInformation("Checking out {BranchOrTag} in {Path}", branchOrTag, localPath);

                // Try as local branch first
                var localBranch = repo.Branches[branchOrTag];
                if (localBranch != null)
                {
                    Commands.Checkout(repo, localBranch);
                    // The returned name is the friendly form, such as feature/x, not
                    // refs/heads/feature/x.
                    return GitOperationResult.Ok(localPath, localBranch.FriendlyName, localBranch.Tip.Sha);
                }

                // Try as remote branch (origin/branchOrTag)
                var remoteBranch = repo.Branches["origin/" + branchOrTag];
                if (remoteBranch != null)
                {
                    // The new local branch starts at the remote branch's tip and is then set to
                    // track it, so GetStatusAsync later has an upstream to count unpushed commits
                    // against.
                    var newBranch = repo.CreateBranch(branchOrTag, remoteBranch.Tip);
                    repo.Branches.Update(newBranch, b => b.TrackedBranch = remoteBranch.CanonicalName);
                    Commands.Checkout(repo, newBranch);
                    return GitOperationResult.Ok(localPath, newBranch.FriendlyName, newBranch.Tip.Sha);
                }

                // Try as tag
                var tag = repo.Tags[branchOrTag];
                if (tag != null)
                {
                    // An annotated tag points at a tag object, so PeeledTarget follows it down to
                    // the commit; for a lightweight tag the target already is the commit. A tag
                    // that resolves to anything other than a commit falls through to the not-found
                    // result.
                    var target = tag.PeeledTarget as Commit ?? tag.Target as Commit;
                    if (target != null)
                    {
                        // Checking out a commit detaches HEAD, yet the result reports the tag name
                        // in the branch field.
                        Commands.Checkout(repo, target);
                        return GitOperationResult.Ok(localPath, branchOrTag, target.Sha);
                    }
                }

                // Reached when no branch, remote branch or commit-pointing tag matches; it is a
                // normal result rather than an exception, so nothing is logged.
                return GitOperationResult.Failed($"Branch or tag '{branchOrTag}' not found");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Checkout failed for {BranchOrTag} in {Path}", branchOrTag, localPath);
                return GitOperationResult.Failed(ex.Message);
            }
        }, ct);
    }

    /// <summary>
    /// Local branches come first, followed by origin's branches that have no local branch of the
    /// same name, so each name appears once.
    /// </summary>
    public Task<GitRefListResult> ListRefsAsync(string localPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);

        return Task.Run(() =>
        {
            try
            {
                using var repo = new Repository(localPath);

                var localBranches = repo.Branches.Where(b => !b.IsRemote).Select(b => b.FriendlyName).ToList();
                // Worked example: branches main, origin/main, origin/dev and origin/HEAD yield
                // main then dev; origin/HEAD is dropped by name and origin/main as a duplicate of
                // main. Branches of remotes other than origin are skipped entirely.
                var remoteBranches = repo.Branches
                    .Where(b => b.IsRemote && b.FriendlyName.StartsWith("origin/"))
                    .Select(b => b.FriendlyName.Substring("origin/".Length))
                    .Where(name => name != "HEAD" && !localBranches.Contains(name))
                    .ToList();

                localBranches.AddRange(remoteBranches);
                // Tags are returned as a separate list, by friendly name.
                var tags = repo.Tags.Select(t => t.FriendlyName).ToList();

                return GitRefListResult.Ok(localBranches, tags);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ListRefs failed in {Path}", localPath);
                return GitRefListResult.Failed(ex.Message);
            }
        }, ct);
    }

    /// <summary>
    /// Reports both "not a repository" and any exception as null rather than as a failed result
    /// object.
    /// </summary>
    public Task<GitStatusResult?> GetStatusAsync(string localPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);

        return Task.Run(() =>
        {
            try
            {
                // Checking validity first lets a plain folder return null without an error being
                // logged.
                if (!Repository.IsValid(localPath))
                    return (GitStatusResult?)null;

                using var repo = new Repository(localPath);

                var status = repo.RetrieveStatus();
                var hasChanges = status.IsDirty;
                // A file edited and staged, then edited again, is in both Modified and Staged and
                // counts twice; for example two unstaged edits plus one staged edit to different
                // files give 3.
                var modifiedCount = status.Modified.Count() + status.Staged.Count();
                var addedCount = status.Added.Count();
                // Removed covers deletions recorded in the index, and Missing covers files deleted
                // only from disk.
                var deletedCount = status.Removed.Count() + status.Missing.Count();
                var untrackedCount = status.Untracked.Count();

                var unpushedCount = 0;
                var hasUnpushed = false;

                // Without an upstream branch the unpushed values stay 0 and false.
                if (repo.Head.TrackedBranch != null)
                {
                    var localCommit = repo.Head.Tip;
                    var remoteCommit = repo.Head.TrackedBranch.Tip;
                    if (localCommit != null && remoteCommit != null)
                    {
                        // AheadBy counts commits reachable from the local tip but not from the
                        // upstream tip; for example three local commits made since the last push
                        // give 3, and commits that exist only on the remote are not counted. A
                        // null AheadBy is treated as 0.
                        var divergence = repo.ObjectDatabase.CalculateHistoryDivergence(localCommit, remoteCommit);
                        unpushedCount = divergence.AheadBy ?? 0;
                        hasUnpushed = unpushedCount > 0;
                    }
                }

                // IsDetached is true only when the head's friendly name equals the placeholder
                // text shown for a detached head; CommitHash and CommitMessage are empty in a
                // repository with no commits.
                return new GitStatusResult
                {
                    Branch = repo.Head.FriendlyName,
                    CommitHash = repo.Head.Tip?.Sha ?? string.Empty,
                    CommitMessage = repo.Head.Tip?.MessageShort ?? string.Empty,
                    IsDetached = repo.Head.FriendlyName == "(no branch)",
                    HasUncommittedChanges = hasChanges,
                    ModifiedCount = modifiedCount,
                    AddedCount = addedCount,
                    DeletedCount = deletedCount,
                    UntrackedCount = untrackedCount,
                    HasUnpushedCommits = hasUnpushed,
                    UnpushedCommitCount = unpushedCount
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetStatus failed in {Path}", localPath);
                return null;
            }
        }, ct);
    }

    /// <summary>
    /// Pushes only the current branch, and only to origin.
    /// </summary>
    public Task<GitOperationResult> PushAsync(string localPath,
        GitAuthCredentials? credentials = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);

        return Task.Run(() =>
        {
            try
            {
                using var repo = new Repository(localPath);
                _logger.LogInformation("Pushing in {Path}", localPath);

                var pushOptions = new PushOptions
                {
                    CredentialsProvider = CreateCredentialsHandler(credentials)
                };

                // Only the remote named origin is used, even if others are configured.
                var remote = repo.Network.Remotes["origin"];
                if (remote == null)
                    return GitOperationResult.Failed("No origin remote configured");

                // The refspec has no destination part, so the branch is pushed to the ref of the
                // same name on origin; for example main goes to refs/heads/main.
                var pushRefSpec = $"refs/heads/{repo.Head.FriendlyName}";
                repo.Network.Push(remote, pushRefSpec, pushOptions);

                var branch = repo.Head.FriendlyName;
                var sha = repo.Head.Tip?.Sha ?? string.Empty;

                _logger.LogInformation("Push completed in {Path}", localPath);
                return GitOperationResult.Ok(localPath, branch, sha);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Push failed in {Path}", localPath);
                return GitOperationResult.Failed(ex.Message);
            }
        }, ct);
    }

    public Task<GitTestResult> TestConnectionAsync(string repositoryUrl,
        GitAuthCredentials? credentials = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryUrl);

        return Task.Run(() =>
        {
            try
            {
                _logger.LogInformation("Testing connection to {Url}", repositoryUrl);

                // Lists the remote's references without cloning, which exercises the URL, network
                // access and credentials in one call; success means this call returned without
                // throwing, and the ref count is only logged.
                var refs = Repository.ListRemoteReferences(repositoryUrl, CreateCredentialsHandler(credentials));
                var count = refs.Count();

                _logger.LogInformation("Connection test succeeded, found {Count} refs", count);
                // The Ok result carries no ref information.
                return GitTestResult.Ok();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Connection test failed for {Url}", repositoryUrl);
                return GitTestResult.Failed(ex.Message);
            }
        }, ct);
    }

    public Task<GitFileListResult> ListFilesAsync(string localPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);

        return Task.Run(() =>
        {
            try
            {
                // Here an invalid path gives a Failed result, whereas GetStatusAsync returns null
                // for the same case.
                if (!Repository.IsValid(localPath))
                    return GitFileListResult.Failed("Not a valid git repository");

                using var repo = new Repository(localPath);
                var status = repo.RetrieveStatus();

                // Build a lookup of file paths to git status
                var fileStatuses = new Dictionary<string, GitFileStatus>();
                // Status entry paths are relative to the workdir root and use forward slashes;
                // WalkDirectory builds its keys in the same form so the lookups match.
                foreach (var entry in status)
                {
                    // This switch tests single flags, first match wins, because an entry can carry
                    // several: a file staged as new and then edited is Added, one modified in both
                    // the index and the workdir is Modified.
                    var fileStatus = entry.State switch
                    {
                        var s when (s & FileStatus.Conflicted) != 0 => GitFileStatus.Conflicted,
                        var s when (s & FileStatus.NewInIndex) != 0 => GitFileStatus.Added,
                        var s when (s & FileStatus.NewInWorkdir) != 0 => GitFileStatus.Untracked,
                        var s when (s & (FileStatus.ModifiedInWorkdir | FileStatus.ModifiedInIndex)) != 0 => GitFileStatus.Modified,
                        var s when (s & (FileStatus.DeletedFromWorkdir | FileStatus.DeletedFromIndex)) != 0 => GitFileStatus.Deleted,
                        var s when (s & (FileStatus.RenamedInWorkdir | FileStatus.RenamedInIndex)) != 0 => GitFileStatus.Renamed,
                        var s when (s & FileStatus.Ignored) != 0 => GitFileStatus.Ignored,
                        _ => GitFileStatus.Unmodified
                    };
                    // The indexer overwrites, so if a path appeared twice the later entry would
                    // win.
                    fileStatuses[entry.FilePath] = fileStatus;
                }

                // Walk the filesystem tree
                var files = new List<GitFileEntry>();
                // The root is passed an empty relative path so that top-level names are used as
                // they are.
                WalkDirectory(new DirectoryInfo(localPath), string.Empty, fileStatuses, files);

                // Directories sort before files, and within each group entries are ordered by
                // relative path.
                return GitFileListResult.Ok(files.OrderBy(f => f.IsDirectory ? 0 : 1).ThenBy(f => f.FilePath).ToList());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ListFiles failed in {Path}", localPath);
                return GitFileListResult.Failed(ex.Message);
            }
        }, ct);
    }

    /// <summary>
    /// Depth-first recursion that appends to the caller's list; within one directory it adds the
    /// files before the subdirectories, though the caller's sort replaces that order.
    /// </summary>
    private static void WalkDirectory(DirectoryInfo dir, string relativePath,
        Dictionary<string, GitFileStatus> fileStatuses, List<GitFileEntry> files)
    {
        foreach (var file in dir.GetFiles())
        {
            // Path.Combine uses the platform separator, so backslashes are replaced to match git's
            // form; for example relativePath "src" and file "a.cs" give "src/a.cs".
            var fullRelative = string.IsNullOrEmpty(relativePath)
                ? file.Name
                : Path.Combine(relativePath, file.Name).Replace('\\', '/');

            // A file that git reports no status for is not found in the lookup, which leaves
            // status at the enum's default value.
            fileStatuses.TryGetValue(fullRelative, out var status);
            files.Add(new GitFileEntry
            {
                FilePath = fullRelative,
                FileName = file.Name,
                Status = status,
                IsDirectory = false
            });
        }

        foreach (var subDir in dir.GetDirectories())
        {
            // The repository's internal folder is skipped at every depth, so a folder named .git
            // inside a subdirectory is skipped too.
            if (subDir.Name == ".git") continue;

            var fullRelative = string.IsNullOrEmpty(relativePath)
                ? subDir.Name
                : Path.Combine(relativePath, subDir.Name).Replace('\\', '/');

            // Directories are always reported as Unmodified; no status is gathered from their
            // contents.
            files.Add(new GitFileEntry
            {
                FilePath = fullRelative,
                FileName = subDir.Name,
                Status = GitFileStatus.Unmodified,
                IsDirectory = true
            });

            // The child's relative path becomes the prefix for every entry beneath it.
            WalkDirectory(subDir, fullRelative, fileStatuses, files);
        }
    }

    /// <summary>
    /// Paths are staged one at a time; an exception on any path stops the loop, leaving earlier
    /// paths staged and returning Failed. An empty sequence stages nothing and still returns Ok.
    /// </summary>
    public Task<GitOperationResult> StageAsync(string localPath, IEnumerable<string> filePaths, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);

        return Task.Run(() =>
        {
            try
            {
                using var repo = new Repository(localPath);
                _logger.LogInformation("Staging files in {Path}", localPath);

                foreach (var filePath in filePaths)
                {
                    Commands.Stage(repo, filePath);
                }

                var branch = repo.Head.FriendlyName;
                var sha = repo.Head.Tip?.Sha ?? string.Empty;
                _logger.LogInformation("Staged files in {Path}", localPath);
                return GitOperationResult.Ok(localPath, branch, sha);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Stage failed in {Path}", localPath);
                return GitOperationResult.Failed(ex.Message);
            }
        }, ct);
    }

    /// <summary>
    /// Same shape as StageAsync: one Unstage call per path, stopping at the first exception with
    /// the earlier paths already unstaged.
    /// </summary>
    public Task<GitOperationResult> UnstageAsync(string localPath, IEnumerable<string> filePaths, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);

        return Task.Run(() =>
        {
            try
            {
                using var repo = new Repository(localPath);
                _logger.LogInformation("Unstaging files in {Path}", localPath);

                foreach (var filePath in filePaths)
                {
                    Commands.Unstage(repo, filePath);
                }

                var branch = repo.Head.FriendlyName;
                var sha = repo.Head.Tip?.Sha ?? string.Empty;
                _logger.LogInformation("Unstaged files in {Path}", localPath);
                return GitOperationResult.Ok(localPath, branch, sha);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unstage failed in {Path}", localPath);
                return GitOperationResult.Failed(ex.Message);
            }
        }, ct);
    }

    /// <summary>
    /// Only localPath and message are checked; the author name and email go straight into the
    /// signature.
    /// </summary>
    public Task<GitOperationResult> CommitAsync(string localPath, string message, string authorName, string authorEmail, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        return Task.Run(() =>
        {
            try
            {
                using var repo = new Repository(localPath);
                _logger.LogInformation("Committing in {Path}", localPath);

                // The same signature serves as author and committer, stamped with the local clock
                // time and offset.
                var signature = new Signature(authorName, authorEmail, DateTimeOffset.Now);
                // Commits whatever the index holds at this moment, which StageAsync is the way to
                // fill.
                var commit = repo.Commit(message, signature, signature);

                var branch = repo.Head.FriendlyName;
                _logger.LogInformation("Commit created: {CommitSha} in {Path}", commit.Sha, localPath);
                // The new commit's SHA is used directly rather than being read back from the head.
                return GitOperationResult.Ok(localPath, branch, commit.Sha);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Commit failed in {Path}", localPath);
                return GitOperationResult.Failed(ex.Message);
            }
        }, ct);
    }

    /// <summary>
    /// Sorts status entries into staged and unstaged lists; an entry changed on both sides appears
    /// in both lists, with the same status value.
    /// </summary>
    public Task<GitChangesResult> GetChangesAsync(string localPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);

        return Task.Run(() =>
        {
            try
            {
                if (!Repository.IsValid(localPath))
                    return GitChangesResult.Failed("Not a valid git repository");

                using var repo = new Repository(localPath);
                var status = repo.RetrieveStatus();

                var stagedChanges = new List<GitChangeEntry>();
                var unstagedChanges = new List<GitChangeEntry>();

                foreach (var entry in status)
                {
                    // The two masks pick out index-side and workdir-side flags; for example
                    // ModifiedInIndex together with ModifiedInWorkdir sets both, so the file is
                    // listed twice as Modified, while an untracked file (NewInWorkdir) lands only
                    // in the unstaged list as Untracked.
                    var isInIndex = (entry.State & (FileStatus.NewInIndex | FileStatus.ModifiedInIndex | FileStatus.DeletedFromIndex | FileStatus.RenamedInIndex | FileStatus.TypeChangeInIndex)) != 0;
                    var isInWorkdir = (entry.State & (FileStatus.NewInWorkdir | FileStatus.ModifiedInWorkdir | FileStatus.DeletedFromWorkdir | FileStatus.RenamedInWorkdir | FileStatus.TypeChangeInWorkdir)) != 0;

                    // The first matching arm wins, and Conflicted is tested last here, unlike in
                    // ListFilesAsync, so an entry carrying a conflict flag together with
                    // ModifiedInIndex is reported as Modified. An entry whose only flag is
                    // Conflicted matches neither mask above and appears in neither list.
                    var fileStatus = entry.State switch
                    {
                        var s when (s & FileStatus.NewInIndex) != 0 => GitFileStatus.Added,
                        var s when (s & FileStatus.NewInWorkdir) != 0 => GitFileStatus.Untracked,
                        var s when (s & (FileStatus.ModifiedInIndex | FileStatus.ModifiedInWorkdir)) != 0 => GitFileStatus.Modified,
                        var s when (s & (FileStatus.DeletedFromIndex | FileStatus.DeletedFromWorkdir)) != 0 => GitFileStatus.Deleted,
                        var s when (s & (FileStatus.RenamedInIndex | FileStatus.RenamedInWorkdir)) != 0 => GitFileStatus.Renamed,
                        var s when (s & FileStatus.Conflicted) != 0 => GitFileStatus.Conflicted,
                        _ => GitFileStatus.Unmodified
                    };

                    if (isInIndex)
                    {
                        stagedChanges.Add(new GitChangeEntry
                        {
                            FilePath = entry.FilePath,
                            FileName = Path.GetFileName(entry.FilePath),
                            Status = fileStatus,
                            IsStaged = true
                        });
                    }

                    if (isInWorkdir)
                    {
                        unstagedChanges.Add(new GitChangeEntry
                        {
                            FilePath = entry.FilePath,
                            FileName = Path.GetFileName(entry.FilePath),
                            Status = fileStatus,
                            IsStaged = false
                        });
                    }
                }

                // Both lists keep the order in which status enumerated the entries.
                return GitChangesResult.Ok(stagedChanges, unstagedChanges);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetChanges failed in {Path}", localPath);
                return GitChangesResult.Failed(ex.Message);
            }
        }, ct);
    }

    public Task<GitCommitListResult> ListCommitsAsync(string localPath, int maxCount = 50, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);

        return Task.Run(() =>
        {
            try
            {
                // An invalid path is answered with Failed before any repository is opened.
                if (!Repository.IsValid(localPath))
                    return GitCommitListResult.Failed("Not a valid git repository");

                using var repo = new Repository(localPath);

                // Walks the history from HEAD, and Take stops the walk after maxCount commits, so
                // a zero or negative maxCount gives an empty list. CommittedAt comes from the
                // author's timestamp, and .DateTime keeps that timestamp's clock time while
                // dropping its offset.
                var commits = repo.Commits.Take(maxCount)
                    .Select(c => new GitCommitEntry
                    {
                        Hash = c.Sha,
                        Message = c.MessageShort,
                        Author = c.Author.Name,
                        CommittedAt = c.Author.When.DateTime
                    })
                    .ToList();

                return GitCommitListResult.Ok(commits);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ListCommits failed in {Path}", localPath);
                return GitCommitListResult.Failed(ex.Message);
            }
        }, ct);
    }

    public Task<GitOperationResult> InitAsync(string localPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);

        return Task.Run(() =>
        {
            try
            {
                _logger.LogInformation("Initializing new repository at {Path}", localPath);
                // Init creates the repository and returns its path, which is opened only to read
                // the branch that HEAD names.
                using var repo = new Repository(Repository.Init(localPath));
                _logger.LogInformation("Repository initialized at {Path}", localPath);
                // The branch is the one HEAD names after init (git's configured default). The SHA
                // is empty because no commit exists yet after init.
                return GitOperationResult.Ok(localPath, repo.Head.FriendlyName, "");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Init failed at {Path}", localPath);
                return GitOperationResult.Failed(ex.Message);
            }
        }, ct);
    }

    public Task<GitOperationResult> RevertCommitAsync(string localPath, string commitHash, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(commitHash);

        return Task.Run(() =>
        {
            try
            {
                using var repo = new Repository(localPath);
                _logger.LogInformation("Reverting commit {Hash} in {Path}", commitHash, localPath);

                // Lookup resolves the string to a commit; an unknown hash gives null and a Failed
                // result without any exception.
                var commit = repo.Lookup<Commit>(commitHash);
                if (commit == null)
                    return GitOperationResult.Failed($"Commit '{commitHash}' not found");

                // The user's name and email from git config are preferred; only when config cannot
                // build a signature does the reverted commit's own author sign the revert.
                var signature = repo.Config.BuildSignature(DateTimeOffset.Now)
                    ?? new Signature(commit.Author.Name, commit.Author.Email, DateTimeOffset.Now);

                // On success the revert is committed, so the head moves to a new commit whose SHA
                // is returned below.
                var result = repo.Revert(commit, signature);

                // Nothing here undoes a partial revert; the caller gets Failed and the repository
                // is left as Revert left it.
                if (result.Status == RevertStatus.Conflicts)
                {
                    return GitOperationResult.Failed("Revert resulted in conflicts");
                }

                var branch = repo.Head.FriendlyName;
                var sha = repo.Head.Tip?.Sha ?? string.Empty;
                _logger.LogInformation("Reverted {Hash} → {NewHash} in {Path}", commitHash, sha, localPath);
                return GitOperationResult.Ok(localPath, branch, sha);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Revert failed for {Hash} in {Path}", commitHash, localPath);
                return GitOperationResult.Failed(ex.Message);
            }
        }, ct);
    }

    public Task<GitOperationResult> DiscardChangesAsync(string localPath, IEnumerable<string> filePaths, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);

        return Task.Run(() =>
        {
            try
            {
                using var repo = new Repository(localPath);
                _logger.LogInformation("Discarding changes in {Path}", localPath);

                // A repository without commits has no HEAD tree to restore files from, so it is
                // refused up front.
                if (repo.Head.Tip == null)
                    return GitOperationResult.Failed("No commits in repository — nothing to discard");

                // Materialised once so the count check and the checkout see the same sequence.
                var paths = filePaths.ToList();
                // An empty list means everything: every changed, non-ignored path is forced back
                // to its HEAD version, and then untracked files are deleted from disk.
                if (paths.Count == 0)
                {
                    // Discard all changes
                    var checkoutOptions = new CheckoutOptions
                    {
                        CheckoutModifiers = CheckoutModifiers.Force
                    };
                    // Force overwrites local edits without any check; untracked paths in this list
                    // have no version in HEAD and are dealt with by the deletion loop below.
                    repo.CheckoutPaths(repo.Head.Tip.Sha, repo.RetrieveStatus()
                        .Where(e => e.State != FileStatus.Unaltered && e.State != FileStatus.Ignored)
                        .Select(e => e.FilePath), checkoutOptions);

                    // Status is read again after the checkout so that deletion acts on what is
                    // still untracked. Only entries that exist as files are deleted, so an
                    // untracked folder entry is left in place.
                    foreach (var entry in repo.RetrieveStatus().Untracked)
                    {
                        var fullPath = Path.Combine(localPath, entry.FilePath);
                        if (File.Exists(fullPath)) File.Delete(fullPath);
                    }
                }
                else
                {
                    var checkoutOptions = new CheckoutOptions
                    {
                        CheckoutModifiers = CheckoutModifiers.Force
                    };
                    // With explicit paths only tracked content is restored; untracked files named
                    // here are not deleted.
                    repo.CheckoutPaths(repo.Head.Tip.Sha, paths, checkoutOptions);
                }

                var branch = repo.Head.FriendlyName;
                var sha = repo.Head.Tip?.Sha ?? string.Empty;
                _logger.LogInformation("Discarded changes in {Path}", localPath);
                return GitOperationResult.Ok(localPath, branch, sha);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Discard failed in {Path}", localPath);
                return GitOperationResult.Failed(ex.Message);
            }
        }, ct);
    }

    /// <summary>
    /// Picks a callback by auth type. Null credentials, Ssh and any unlisted type all return
    /// DefaultCredentials, and Https with a missing username or password sends empty strings.
    /// LibGit2Sharp invokes the callback when the remote asks for credentials, so for System the
    /// git process starts only then, once per request.
    /// </summary>
    private static CredentialsHandler CreateCredentialsHandler(GitAuthCredentials? credentials)
    {
        return credentials?.AuthType switch
        {
            GitAuthType.Https => (_, _, _) => new UsernamePasswordCredentials
            {
                Username = credentials.Username ?? string.Empty,
                Password = credentials.Password ?? string.Empty
            },
            GitAuthType.System => (url, _, _) => GetSystemCredentials(url),
            GitAuthType.Ssh => (_, _, _) => new DefaultCredentials(),
            _ => (_, _, _) => new DefaultCredentials()
        };
    }

    /// <summary>
    /// Retrieves credentials from the system credential store (e.g., macOS Keychain)
    /// by invoking 'git credential fill' via process stdin/stdout.
    /// </summary>
    private static Credentials GetSystemCredentials(string url)
    {
        try
        {
            // A string that Uri cannot parse as absolute throws and ends in the catch with
            // DefaultCredentials. Only the scheme and host are sent and the repository path is
            // not, so stored credentials are matched per host.
            var uri = new Uri(url);
            var input = $"protocol={uri.Scheme}\nhost={uri.Host}\n";

            // The credential command reads key=value lines until its input ends; closing stdin
            // below marks that end.
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "git",
                Arguments = "credential fill",
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });

            if (process == null) return new DefaultCredentials();

            process.StandardInput.Write(input);
            process.StandardInput.Close();

            // Waits at most 5000 ms (five seconds); a process still running after that is killed
            // and default credentials are used.
            if (!process.WaitForExit(5000))
            {
                // Kill can throw if the process exits in the meantime; that exception is ignored.
                try { process.Kill(); } catch { }
                return new DefaultCredentials();
            }

            // Output is read only after the process has exited, and a non-zero exit code discards
            // it.
            var output = process.StandardOutput.ReadToEnd();
            if (process.ExitCode != 0) return new DefaultCredentials();

            string? username = null, password = null;
            foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting on the first '=' only keeps values that contain '=' intact, so
                // password=a=b yields a=b; lines without '=' are skipped and keys other than
                // username and password are ignored.
                var parts = line.Split('=', 2);
                if (parts.Length != 2) continue;
                var key = parts[0].Trim();
                var value = parts[1].Trim();
                if (key == "username") username = value;
                else if (key == "password") password = value;
            }

            // Both fields must be non-empty, otherwise DefaultCredentials is returned.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                return new UsernamePasswordCredentials { Username = username, Password = password };
            }

            return new DefaultCredentials();
        }
        catch
        {
            // Any failure, including a git executable that cannot be started, ends here with
            // DefaultCredentials, so credential lookup never throws to LibGit2Sharp.
            return new DefaultCredentials();
        }
    }
}
