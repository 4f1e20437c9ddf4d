using MicroPlumberd;
using MicroPlumberd.Api;
using MicroPlumberd.Services;
using EvraNix.FileSystem;
using EvraNix.Ide.Git;
using EvraNix.Ide.Security;
using System;
using System.Threading.Tasks;
using EvraNix.EventAggregator;
using EvraNix.Ide.Chat;

namespace EvraNix.Ide.Repositories;

[CommandHandler]
public partial class RepositoryCommandHandler(
    IPlumberInstance plumber,
    IGitOperations gitOperations,
    ICredentialEncryption credentialEncryption,
    IRepositoryStorageSettings storageSettings,
    GitRepositoryReadModel readModel,
    IEventAggregatorPool eventAggregatorPool)
{
    private readonly IPlumberInstance _plumber = plumber;
    private readonly IGitOperations _gitOperations = gitOperations;
    private readonly ICredentialEncryption _credentialEncryption = credentialEncryption;
    private readonly IRepositoryStorageSettings _storageSettings = storageSettings;
    private readonly GitRepositoryReadModel _readModel = readModel;
    private readonly IEventAggregatorPool _eventAggregatorPool = eventAggregatorPool;

    public async Task Handle(GitRepositoryId id, CloneRepository cmd)
    {
        var targetPath = _storageSettings.GetRepositoryPath(cmd.Name);

        // Delete existing directory if present (e.g., from a previous failed clone)
        if (Directory.Exists(targetPath))
        {
            Directory.Delete(targetPath, recursive: true);
        }

        var aggregate = GitRepositoryAggregate.New(id);
        var credentials = GetCredentials(cmd.AuthType, cmd.EncryptedCredentials);

        var result = await _gitOperations.CloneAsync(
            cmd.RepositoryUrl,
            targetPath,
            credentials);

        if (result.Success)
        {
            // When the clone result has no branch, "main" is recorded. When it has no commit hash,
            // an empty string is recorded.
            aggregate.MarkCloned(
                cmd.Name,
                cmd.RepositoryUrl,
                cmd.AuthType,
                cmd.EncryptedCredentials,
                result.Branch ?? "main",
                result.CommitHash ?? "");
        }
        else
        {
            aggregate.RecordError(result.ErrorMessage ?? "Clone failed");
        }

        // Failure is saved as well as success, so a failed clone still creates the aggregate
        // stream and carries the error.
        await _plumber.SaveNew(aggregate);
    }

    /// <summary>
    /// Any failure here, such as empty input, a decryption exception, too few parts or an unknown
    /// auth type, ends in GitAuthCredentials.None instead of an error. The Git operation then runs
    /// without authentication.
    /// </summary>
    private GitAuthCredentials GetCredentials(GitAuthType authType, string encryptedCredentials)
    {
        if (authType == GitAuthType.None || string.IsNullOrEmpty(encryptedCredentials))
            return GitAuthCredentials.None;

        try
        {
            var decrypted = _credentialEncryption.Decrypt(encryptedCredentials);
            // The decrypted text is split on '|'. For Https it is "user|secret" and needs two
            // parts. For Ssh the first part is required and the second is optional, so "key" gives
            // a null second value.
            var parts = decrypted.Split('|');

            return authType switch
            {
                GitAuthType.Https when parts.Length >= 2 => GitAuthCredentials.ForHttps(parts[0], parts[1]),
                GitAuthType.Ssh when parts.Length >= 1 => GitAuthCredentials.ForSsh(parts[0], parts.Length > 1 ? parts[1] : null),
                _ => GitAuthCredentials.None
            };
        }
        catch
        {
            return GitAuthCredentials.None;
        }
    }

    public async Task Handle(GitRepositoryId id, FetchRepository cmd)
    {
        var entity = _readModel.GetById(id) ?? throw new InvalidOperationException($"Repository {id} not found");
        var credentials = GetCredentials(entity.AuthType, entity.EncryptedCredentials);

        GitOperationResult result;
        // Fetching a repository whose folder has gone missing clones it again into the same
        // LocalPath instead of failing the pull. A successful re-clone is recorded as a normal
        // fetch.
        if (!Directory.Exists(entity.LocalPath))
        {
            // Local directory doesn't exist - recover by cloning from remote
            result = await _gitOperations.CloneAsync(
                entity.RepositoryUrl,
                entity.LocalPath,
                credentials);
        }
        else
        {
            result = await _gitOperations.PullAsync(entity.LocalPath, credentials);
        }

        // The aggregate is loaded after the Git work, so the result of a fetch or checkout that
        // failed is still saved as an error event.
        var aggregate = await _plumber.Get<GitRepositoryAggregate>(id);

        if (result.Success)
        {
            // The branch falls back to the branch the read model already knows, and only then to
            // "main". A missing commit hash is stored as an empty string.
            aggregate.MarkFetched(
                result.Branch ?? entity.CurrentBranch ?? "main",
                result.CommitHash ?? "");
        }
        else
        {
            aggregate.RecordError(result.ErrorMessage ?? "Fetch failed");
        }

        await _plumber.SaveChanges(aggregate);
    }

    public async Task Handle(GitRepositoryId id, CheckoutRepository cmd)
    {
        var entity = _readModel.GetById(id) ?? throw new InvalidOperationException($"Repository {id} not found");

        var result = await _gitOperations.CheckoutAsync(entity.LocalPath, cmd.BranchOrTag);

        var aggregate = await _plumber.Get<GitRepositoryAggregate>(id);

        if (result.Success)
        {
            // If Git does not report a branch name, for example after checking out a tag, the
            // requested name is stored.
            aggregate.MarkCheckedOut(
                result.Branch ?? cmd.BranchOrTag,
                result.CommitHash ?? "");
        }
        else
        {
            aggregate.RecordError(result.ErrorMessage ?? "Checkout failed");
        }

        await _plumber.SaveChanges(aggregate);
    }

    public async Task Handle(GitRepositoryId id, UpdateRepositoryCredentials cmd)
    {
        var aggregate = await _plumber.Get<GitRepositoryAggregate>(id);
        aggregate.UpdateCredentials(cmd.AuthType, cmd.EncryptedCredentials);
        await _plumber.SaveChanges(aggregate);
    }

    public async Task Handle(GitRepositoryId id, RenameRepository cmd)
    {
        var aggregate = await _plumber.Get<GitRepositoryAggregate>(id);
        aggregate.Rename(cmd.NewName);
        await _plumber.SaveChanges(aggregate);
    }

    public async Task Handle(GitRepositoryId id, DeleteRepository cmd)
    {
        var aggregate = await _plumber.Get<GitRepositoryAggregate>(id);
        aggregate.Delete();
        await _plumber.SaveChanges(aggregate);
    }

    public async Task Handle(GitRepositoryId id, CreateRepository cmd)
    {
        var targetPath = _storageSettings.GetRepositoryPath(cmd.Name);

        // InitAsync runs in the folder whether it is new or already existed.
        if (!Directory.Exists(targetPath))
        {
            Directory.CreateDirectory(targetPath);
        }

        var aggregate = GitRepositoryAggregate.New(id);
        var result = await _gitOperations.InitAsync(targetPath);

        if (result.Success)
        {
            aggregate.MarkCreated(cmd.Name);
        }
        else
        {
            aggregate.RecordError(result.ErrorMessage ?? "Repository creation failed");
        }

        await _plumber.SaveNew(aggregate);
    }

    public async Task Handle(GitRepositoryId id, RegisterLocalRepository cmd)
    {
        // Only the directory's existence is checked; it does not have to be a Git repository.
        var fullPath = _storageSettings.GetRepositoryPath((string)cmd.RelativePath);

        if (!Directory.Exists(fullPath))
        {
            throw new InvalidOperationException($"Directory does not exist: {fullPath}");
        }

        var aggregate = GitRepositoryAggregate.New(id);
        aggregate.RegisterLocal(cmd.Name, cmd.RelativePath);
        await _plumber.SaveNew(aggregate);
    }

    public async Task Handle(GitRepositoryId id, StageFiles cmd)
    {
        var entity = _readModel.GetById(id)
            ?? throw new InvalidOperationException($"Repository {id} not found");

        // Unlike clone, fetch and checkout, a failed stage or unstage throws, so no event is
        // appended.
        var result = await _gitOperations.StageAsync(entity.LocalPath, cmd.FilePaths.Select(p => (string)p));
        if (!result.Success)
            throw new InvalidOperationException(result.ErrorMessage ?? "Stage failed");

        // The event is written straight to the stream without loading the aggregate, so aggregate
        // rules are not checked for these file-level operations.
        await _plumber.AppendEvent(
            new FilesStaged { FilePaths = cmd.FilePaths, StagedAt = DateTime.UtcNow },
            id);
    }

    public async Task Handle(GitRepositoryId id, UnstageFiles cmd)
    {
        var entity = _readModel.GetById(id)
            ?? throw new InvalidOperationException($"Repository {id} not found");

        var result = await _gitOperations.UnstageAsync(entity.LocalPath, cmd.FilePaths.Select(p => (string)p));
        if (!result.Success)
            throw new InvalidOperationException(result.ErrorMessage ?? "Unstage failed");

        await _plumber.AppendEvent(
            new FilesUnstaged { FilePaths = cmd.FilePaths, UnstagedAt = DateTime.UtcNow },
            id);
    }

    public async Task Handle(GitRepositoryId id, CommitChanges cmd)
    {
        var entity = _readModel.GetById(id)
            ?? throw new InvalidOperationException($"Repository {id} not found");

        var result = await _gitOperations.CommitAsync(
            entity.LocalPath,
            cmd.Message,
            cmd.AuthorName,
            cmd.AuthorEmail);

        if (!result.Success)
            throw new InvalidOperationException(result.ErrorMessage ?? "Commit failed");

        // CommitHash comes straight from the Git result and is not given a fallback, so it may be
        // null.
        await _plumber.AppendEvent(
            new ChangesCommitted
            {
                Message = cmd.Message,
                CommitHash = result.CommitHash,
                AuthorName = cmd.AuthorName,
                AuthorEmail = cmd.AuthorEmail,
                CommittedAt = DateTime.UtcNow
            },
            id);
    }

    public async Task Handle(GitRepositoryId id, PushCommits cmd)
    {
        var entity = _readModel.GetById(id)
            ?? throw new InvalidOperationException($"Repository {id} not found");

        var credentials = GetCredentials(entity.AuthType, entity.EncryptedCredentials);
        var result = await _gitOperations.PushAsync(entity.LocalPath, credentials);

        if (!result.Success)
            throw new InvalidOperationException(result.ErrorMessage ?? "Push failed");

        await _plumber.AppendEvent(
            new CommitsPushed { PushedAt = DateTime.UtcNow },
            id);
    }

    public async Task Handle(GitRepositoryId id, RevertCommit cmd)
    {
        var entity = _readModel.GetById(id)
            ?? throw new InvalidOperationException($"Repository {id} not found");

        // Capture changes before to detect which files will be affected
        var changesBefore = await _gitOperations.GetChangesAsync(entity.LocalPath);

        var result = await _gitOperations.RevertCommitAsync(entity.LocalPath, cmd.CommitHash);

        if (!result.Success)
            throw new InvalidOperationException(result.ErrorMessage ?? "Revert failed");

        await _plumber.AppendEvent(
            new CommitReverted
            {
                RevertedCommitHash = cmd.CommitHash,
                NewCommitHash = result.CommitHash,
                RevertedAt = DateTime.UtcNow
            },
            id);

        // Get changes after to notify about new uncommitted changes
        var changesAfter = await _gitOperations.GetChangesAsync(entity.LocalPath);

        // Notify file content changes for all affected files
        NotifyFileChanges(id, changesBefore, changesAfter);
    }

    public async Task Handle(GitRepositoryId id, DiscardChanges cmd)
    {
        var entity = _readModel.GetById(id)
            ?? throw new InvalidOperationException($"Repository {id} not found");

        // Get list of files that will be affected before discarding
        IEnumerable<string> affectedPaths;
        // A non-empty FilePaths discards only those files and notifies exactly them. An empty
        // array discards everything, so the modified set has to be read before DiscardChangesAsync
        // runs, because afterwards nothing is left to list.
        if (cmd.FilePaths.Length > 0)
        {
            affectedPaths = cmd.FilePaths.Select(p => (string)p);
        }
        else
        {
            // Discarding all changes - need to know what files are modified
            var changesBefore = await _gitOperations.GetChangesAsync(entity.LocalPath);
            // When the status read fails, the discard still goes ahead, but no file notifications
            // are sent for it.
            affectedPaths = changesBefore.Success
                ? changesBefore.StagedChanges.Concat(changesBefore.UnstagedChanges).Select(c => c.FilePath)
                : Array.Empty<string>();
        }

        // The original FilePaths is passed on unchanged, so an empty array keeps its
        // discard-everything meaning here as well.
        var result = await _gitOperations.DiscardChangesAsync(
            entity.LocalPath,
            cmd.FilePaths.Select(p => (string)p));

        if (!result.Success)
            throw new InvalidOperationException(result.ErrorMessage ?? "Discard failed");

        await _plumber.AppendEvent(
            new ChangesDiscarded
            {
                FilePaths = cmd.FilePaths,
                DiscardedAt = DateTime.UtcNow
            },
            id);

        // Notify file content changes for discarded files
        NotifyFileChanges(id, affectedPaths);
    }

    /// <summary>
    /// Sends one GitFileContentChanged broadcast per path, with no removal of duplicates. Callers
    /// that need distinct paths have to pass a set.
    /// </summary>
    private void NotifyFileChanges(GitRepositoryId id, IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            var gitPath = new GitPath(id, (RelativePath)path);
            _eventAggregatorPool.Broadcast(new GitFileContentChanged { Path = gitPath });
        }
    }

    /// <summary>
    /// Treats a path as affected if it had a change before or after the revert, so files the revert
    /// cleaned up are reported as well as files it left dirty. The HashSet sends one notification
    /// per path even when it shows up as both staged and unstaged, or in both snapshots. A snapshot
    /// whose Success is false adds nothing.
    /// </summary>
    private void NotifyFileChanges(GitRepositoryId id, Git.GitChangesResult before, Git.GitChangesResult after)
    {
        var affectedPaths = new HashSet<string>();

        // Collect paths from before
        if (before.Success)
        {
            foreach (var change in before.StagedChanges)
                affectedPaths.Add(change.FilePath);
            foreach (var change in before.UnstagedChanges)
                affectedPaths.Add(change.FilePath);
        }

        // Collect paths from after
        if (after.Success)
        {
            foreach (var change in after.StagedChanges)
                affectedPaths.Add(change.FilePath);
            foreach (var change in after.UnstagedChanges)
                affectedPaths.Add(change.FilePath);
        }

        NotifyFileChanges(id, affectedPaths);
    }
}
