/*
 * Runs repository commands by doing the Git or file-system work first and then recording the
 * outcome through the plumber's event store. Clone, create and register save a new
 * GitRepositoryAggregate; fetch, checkout, credential, rename and delete load the existing one and
 * save its changes; stage, unstage, commit, push, revert and discard append one event to the
 * repository's stream. Handlers acting on an existing checkout first read its path, URL and
 * credentials from the read model. Clone, fetch, checkout and create record Git failures on the
 * aggregate, while the other six throw and append nothing. The second part dispatches commands by
 * type and registers the handler for dependency injection.
 */
using MicroPlumberd;
using MicroPlumberd.Services;
using EvraNix.FileSystem;
using EvraNix.Ide.Git;
using EvraNix.Ide.Security;
using System;
using System.Threading.Tasks;
using EvraNix.EventAggregator;
using EvraNix.Ide.Chat;
using Microsoft.Extensions.DependencyInjection;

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
    /// <summary>
    /// Primary constructor parameters are copied into readonly fields, and the methods below use
    /// only these fields.
    /// </summary>
    private readonly IPlumberInstance _plumber = plumber;
    private readonly IGitOperations _gitOperations = gitOperations;
    private readonly ICredentialEncryption _credentialEncryption = credentialEncryption;
    private readonly IRepositoryStorageSettings _storageSettings = storageSettings;
    private readonly GitRepositoryReadModel _readModel = readModel;
    private readonly IEventAggregatorPool _eventAggregatorPool = eventAggregatorPool;

    /// <summary>
    /// Clones into the storage folder derived from the command's name and saves a new aggregate
    /// whether or not the clone worked.
    /// </summary>
    public async Task Handle(GitRepositoryId id, CloneRepository cmd)
    {
        var targetPath = _storageSettings.GetRepositoryPath(cmd.Name);

        // Delete existing directory if present (e.g., from a previous failed clone)
        if (Directory.Exists(targetPath))
        {
            // recursive: true also removes the folder's contents; without it a non-empty leftover
            // folder would make the delete throw and stop the clone.
            Directory.Delete(targetPath, recursive: true);
        }

        // The aggregate is created before the Git call so that a failed clone is still persisted,
        // carrying the error via RecordError instead of surfacing as an exception.
        var aggregate = GitRepositoryAggregate.New(id);
        // Credentials are decrypted only for this call; a decryption failure silently becomes
        // anonymous access (see GetCredentials).
        var credentials = GetCredentials(cmd.AuthType, cmd.EncryptedCredentials);

        var result = await _gitOperations.CloneAsync(
            cmd.RepositoryUrl,
            targetPath,
            credentials);

        if (result.Success)
        {
            // The still-encrypted credential string is stored, not the decrypted form. A result
            // without a branch falls back to "main" and one without a hash to an empty string.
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

        // SaveNew is used because the aggregate was created here rather than loaded.
        await _plumber.SaveNew(aggregate);
    }

    /// <summary>
    /// Turns the stored auth type and encrypted string into Git credentials by decrypting and
    /// splitting on '|'. It never throws: every unusable input yields GitAuthCredentials.None.
    /// </summary>
    private GitAuthCredentials GetCredentials(GitAuthType authType, string encryptedCredentials)
    {
        // No auth type, or a null or empty string, means anonymous access without touching the
        // decryptor.
        if (authType == GitAuthType.None || string.IsNullOrEmpty(encryptedCredentials))
            return GitAuthCredentials.None;

        try
        {
            // Any exception from here on, including a decryption failure, is caught below and
            // yields anonymous credentials.
            var decrypted = _credentialEncryption.Decrypt(encryptedCredentials);
            // Example: "a|b|c" splits into ["a", "b", "c"]; the HTTPS arm uses "a" and "b" and
            // ignores "c".
            var parts = decrypted.Split('|');

            // HTTPS needs at least two fields, otherwise None. Split always returns at least one
            // element, so the SSH arm matches whenever SSH is chosen; its second field is optional
            // and becomes null when absent.
            return authType switch
            {
                GitAuthType.Https when parts.Length >= 2 => GitAuthCredentials.ForHttps(parts[0], parts[1]),
                GitAuthType.Ssh when parts.Length >= 1 => GitAuthCredentials.ForSsh(parts[0], parts.Length > 1 ? parts[1] : null),
                _ => GitAuthCredentials.None
            };
        }
        catch
        {
            // A bare catch covers every exception type, so callers cannot tell a bad secret from
            // no secret.
            return GitAuthCredentials.None;
        }
    }

    /// <summary>
    /// Brings the local copy up to date with its remote, then records the new branch and commit or
    /// the error on the existing aggregate.
    /// </summary>
    public async Task Handle(GitRepositoryId id, FetchRepository cmd)
    {
        // An unknown id throws before any Git work or event is written.
        var entity = _readModel.GetById(id) ?? throw new InvalidOperationException($"Repository {id} not found");
        var credentials = GetCredentials(entity.AuthType, entity.EncryptedCredentials);

        GitOperationResult result;
        // A missing folder is cloned again from the stored URL into the stored path instead of
        // being pulled.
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
            // Pull and clone both yield a GitOperationResult, so the recording below is shared by
            // the two paths.
            result = await _gitOperations.PullAsync(entity.LocalPath, credentials);
        }

        // The aggregate is loaded after the Git work, so its state reflects events saved up to
        // this point.
        var aggregate = await _plumber.Get<GitRepositoryAggregate>(id);

        if (result.Success)
        {
            // Branch falls back first to the read model's current branch, then to "main"; a
            // missing hash becomes an empty string.
            aggregate.MarkFetched(
                result.Branch ?? entity.CurrentBranch ?? "main",
                result.CommitHash ?? "");
        }
        else
        {
            aggregate.RecordError(result.ErrorMessage ?? "Fetch failed");
        }

        // SaveChanges persists the single event added above to the existing stream.
        await _plumber.SaveChanges(aggregate);
    }

    /// <summary>
    /// Switches the working copy to a branch or tag. No credentials are passed, so only what is
    /// already present locally can be checked out.
    /// </summary>
    public async Task Handle(GitRepositoryId id, CheckoutRepository cmd)
    {
        var entity = _readModel.GetById(id) ?? throw new InvalidOperationException($"Repository {id} not found");

        // The read model supplies only the local path here.
        var result = await _gitOperations.CheckoutAsync(entity.LocalPath, cmd.BranchOrTag);

        var aggregate = await _plumber.Get<GitRepositoryAggregate>(id);

        if (result.Success)
        {
            // When Git reports no branch, the requested name is recorded instead, as when a tag is
            // checked out. A missing hash becomes an empty string.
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

    /// <summary>
    /// Replaces the stored auth type and encrypted secret on the aggregate only; nothing is
    /// decrypted or checked against the remote here.
    /// </summary>
    public async Task Handle(GitRepositoryId id, UpdateRepositoryCredentials cmd)
    {
        var aggregate = await _plumber.Get<GitRepositoryAggregate>(id);
        aggregate.UpdateCredentials(cmd.AuthType, cmd.EncryptedCredentials);
        await _plumber.SaveChanges(aggregate);
    }

    /// <summary>
    /// Changes the recorded name only; the handler itself does not move the folder that
    /// GetRepositoryPath derived from the old name.
    /// </summary>
    public async Task Handle(GitRepositoryId id, RenameRepository cmd)
    {
        var aggregate = await _plumber.Get<GitRepositoryAggregate>(id);
        aggregate.Rename(cmd.NewName);
        await _plumber.SaveChanges(aggregate);
    }

    /// <summary>
    /// Marks the aggregate deleted; this handler touches no files on disk.
    /// </summary>
    public async Task Handle(GitRepositoryId id, DeleteRepository cmd)
    {
        var aggregate = await _plumber.Get<GitRepositoryAggregate>(id);
        aggregate.Delete();
        await _plumber.SaveChanges(aggregate);
    }

    /// <summary>
    /// Initialises an empty Git repository in the storage folder for the command's name and saves a
    /// new aggregate with the result.
    /// </summary>
    public async Task Handle(GitRepositoryId id, CreateRepository cmd)
    {
        var targetPath = _storageSettings.GetRepositoryPath(cmd.Name);

        // Unlike a clone, an existing folder and its contents are kept and initialised in place.
        if (!Directory.Exists(targetPath))
        {
            Directory.CreateDirectory(targetPath);
        }

        var aggregate = GitRepositoryAggregate.New(id);
        var result = await _gitOperations.InitAsync(targetPath);

        if (result.Success)
        {
            // Only the name is recorded; a created repository has no remote URL or credentials.
            aggregate.MarkCreated(cmd.Name);
        }
        else
        {
            aggregate.RecordError(result.ErrorMessage ?? "Repository creation failed");
        }

        // As with clone, the new stream is saved even when init failed, carrying the error.
        await _plumber.SaveNew(aggregate);
    }

    /// <summary>
    /// Adopts an existing folder as a repository without running any Git command.
    /// </summary>
    public async Task Handle(GitRepositoryId id, RegisterLocalRepository cmd)
    {
        // Only the directory's existence is checked; it does not have to be a Git repository. The
        // first root holding it wins; with none, the default root's path is refused below.
        var fullPath = _storageSettings.FindRepositoryPath(cmd.RelativePath);

        if (!Directory.Exists(fullPath))
        {
            // Throws before anything is saved, so a refused registration leaves no stream behind.
            throw new InvalidOperationException($"Directory does not exist: {fullPath}");
        }

        var aggregate = GitRepositoryAggregate.New(id);
        // The relative path from the command is stored, not the resolved full path.
        aggregate.RegisterLocal(cmd.Name, cmd.RelativePath);
        await _plumber.SaveNew(aggregate);
    }

    /// <summary>
    /// Stages the given files in Git and, only if that succeeds, appends a FilesStaged event to the
    /// repository's stream.
    /// </summary>
    public async Task Handle(GitRepositoryId id, StageFiles cmd)
    {
        var entity = _readModel.GetById(id)
            ?? throw new InvalidOperationException($"Repository {id} not found");

        // Each command path is converted explicitly to string for the Git layer.
        var result = await _gitOperations.StageAsync(entity.LocalPath, cmd.FilePaths.Select(p => (string)p));
        // On failure the exception propagates and no event is appended, so the stream only records
        // work Git accepted.
        if (!result.Success)
            throw new InvalidOperationException(result.ErrorMessage ?? "Stage failed");

        // The event carries the command's paths unchanged and a UTC timestamp taken at append
        // time.
        await _plumber.AppendEvent(
            new FilesStaged { FilePaths = cmd.FilePaths, StagedAt = DateTime.UtcNow },
            id);
    }

    /// <summary>
    /// Mirrors staging: unstages in Git first and appends FilesUnstaged only on success.
    /// </summary>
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

    /// <summary>
    /// Commits with the author given in the command and records the resulting hash.
    /// </summary>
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

        // CommitHash comes straight from the Git result and is stored without a fallback.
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

    /// <summary>
    /// Pushes using the credentials stored for the repository, decrypted through GetCredentials.
    /// </summary>
    public async Task Handle(GitRepositoryId id, PushCommits cmd)
    {
        var entity = _readModel.GetById(id)
            ?? throw new InvalidOperationException($"Repository {id} not found");

        var credentials = GetCredentials(entity.AuthType, entity.EncryptedCredentials);
        // If decryption failed, the push is attempted anonymously and any rejection surfaces as
        // the failure below.
        var result = await _gitOperations.PushAsync(entity.LocalPath, credentials);

        if (!result.Success)
            throw new InvalidOperationException(result.ErrorMessage ?? "Push failed");

        // Only the time is recorded; the event names no branch or commit.
        await _plumber.AppendEvent(
            new CommitsPushed { PushedAt = DateTime.UtcNow },
            id);
    }

    /// <summary>
    /// Reverts a commit, records both hashes, and broadcasts content-changed notices for files that
    /// had changes before or after.
    /// </summary>
    public async Task Handle(GitRepositoryId id, RevertCommit cmd)
    {
        var entity = _readModel.GetById(id)
            ?? throw new InvalidOperationException($"Repository {id} not found");

        // Capture changes before to detect which files will be affected
        var changesBefore = await _gitOperations.GetChangesAsync(entity.LocalPath);

        // The before-snapshot must be taken ahead of the revert so files it touches are still
        // known.
        var result = await _gitOperations.RevertCommitAsync(entity.LocalPath, cmd.CommitHash);

        // A failed revert throws before any event or notification.
        if (!result.Success)
            throw new InvalidOperationException(result.ErrorMessage ?? "Revert failed");

        // The event is appended before the after-snapshot and notifications; if appending throws,
        // nothing is broadcast.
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

    /// <summary>
    /// Discards the listed files' changes, or all changes when the list is empty, then broadcasts a
    /// notice per affected path.
    /// </summary>
    public async Task Handle(GitRepositoryId id, DiscardChanges cmd)
    {
        var entity = _readModel.GetById(id)
            ?? throw new InvalidOperationException($"Repository {id} not found");

        // Get list of files that will be affected before discarding
        IEnumerable<string> affectedPaths;
        // An empty list means discard everything, so the affected files must be read from Git
        // status.
        if (cmd.FilePaths.Length > 0)
        {
            affectedPaths = cmd.FilePaths.Select(p => (string)p);
        }
        else
        {
            // Discarding all changes - need to know what files are modified
            var changesBefore = await _gitOperations.GetChangesAsync(entity.LocalPath);
            // The query is lazy, but it reads the snapshot taken here, so it still names files
            // after the discard reverts them. If status fails, nothing is broadcast.
            affectedPaths = changesBefore.Success
                ? changesBefore.StagedChanges.Concat(changesBefore.UnstagedChanges).Select(c => c.FilePath)
                : Array.Empty<string>();
        }

        // The empty list is passed on as is; the discard-all meaning rests on this call.
        var result = await _gitOperations.DiscardChangesAsync(
            entity.LocalPath,
            cmd.FilePaths.Select(p => (string)p));

        if (!result.Success)
            throw new InvalidOperationException(result.ErrorMessage ?? "Discard failed");

        // The event stores the command's list, which is empty for a discard-all.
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
    /// Broadcasts one GitFileContentChanged per path, in order and without removing duplicates,
    /// each scoped to the repository through GitPath.
    /// </summary>
    private void NotifyFileChanges(GitRepositoryId id, IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            var gitPath = new GitPath(id, path);
            _eventAggregatorPool.Broadcast(new GitFileContentChanged { Path = gitPath });
        }
    }

    /// <summary>
    /// Merges staged and unstaged paths from both snapshots into one set so each file is broadcast
    /// once. Example: before lists a.txt, after lists a.txt and b.txt; a.txt and b.txt are each
    /// broadcast once.
    /// </summary>
    private void NotifyFileChanges(GitRepositoryId id, GitChangesResult before, GitChangesResult after)
    {
        // The default string comparer is case-sensitive, so paths differing only in case count as
        // two files.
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

        // A failed snapshot simply adds no paths; if both failed, nothing is broadcast.
        NotifyFileChanges(id, affectedPaths);
    }
}

public partial class RepositoryCommandHandler : IServiceTypeRegister, ICommandHandler,
    ICommandHandler<GitRepositoryId, CloneRepository>,
    ICommandHandler<GitRepositoryId, FetchRepository>,
    ICommandHandler<GitRepositoryId, CheckoutRepository>,
    ICommandHandler<GitRepositoryId, UpdateRepositoryCredentials>,
    ICommandHandler<GitRepositoryId, RenameRepository>,
    ICommandHandler<GitRepositoryId, DeleteRepository>,
    ICommandHandler<GitRepositoryId, CreateRepository>,
    ICommandHandler<GitRepositoryId, RegisterLocalRepository>,
    ICommandHandler<GitRepositoryId, StageFiles>,
    ICommandHandler<GitRepositoryId, UnstageFiles>,
    ICommandHandler<GitRepositoryId, CommitChanges>,
    ICommandHandler<GitRepositoryId, PushCommits>,
    ICommandHandler<GitRepositoryId, RevertCommit>,
    ICommandHandler<GitRepositoryId, DiscardChanges>
{
    /// <summary>
    /// Each explicit implementation forwards to its Handle overload and returns null, since no
    /// command here produces a result.
    /// </summary>
    async Task<object?> ICommandHandler<GitRepositoryId, CloneRepository>.Execute(GitRepositoryId id, CloneRepository cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<GitRepositoryId, FetchRepository>.Execute(GitRepositoryId id, FetchRepository cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<GitRepositoryId, CheckoutRepository>.Execute(GitRepositoryId id, CheckoutRepository cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<GitRepositoryId, UpdateRepositoryCredentials>.Execute(GitRepositoryId id, UpdateRepositoryCredentials cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<GitRepositoryId, RenameRepository>.Execute(GitRepositoryId id, RenameRepository cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<GitRepositoryId, DeleteRepository>.Execute(GitRepositoryId id, DeleteRepository cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<GitRepositoryId, CreateRepository>.Execute(GitRepositoryId id, CreateRepository cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<GitRepositoryId, RegisterLocalRepository>.Execute(GitRepositoryId id, RegisterLocalRepository cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<GitRepositoryId, StageFiles>.Execute(GitRepositoryId id, StageFiles cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<GitRepositoryId, UnstageFiles>.Execute(GitRepositoryId id, UnstageFiles cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<GitRepositoryId, CommitChanges>.Execute(GitRepositoryId id, CommitChanges cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<GitRepositoryId, PushCommits>.Execute(GitRepositoryId id, PushCommits cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<GitRepositoryId, RevertCommit>.Execute(GitRepositoryId id, RevertCommit cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<GitRepositoryId, DiscardChanges>.Execute(GitRepositoryId id, DiscardChanges cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    /// <summary>
    /// Untyped entry point: picks the handler by the command's runtime type and returns null for
    /// any other type instead of throwing.
    /// </summary>
    public async Task<object?> Execute(string id, object command)
    {
        return command switch
        {
            CloneRepository c => await ((ICommandHandler<CloneRepository>)this).Execute(id, c),
            FetchRepository c => await ((ICommandHandler<FetchRepository>)this).Execute(id, c),
            CheckoutRepository c => await ((ICommandHandler<CheckoutRepository>)this).Execute(id, c),
            UpdateRepositoryCredentials c => await ((ICommandHandler<UpdateRepositoryCredentials>)this).Execute(id, c),
            RenameRepository c => await ((ICommandHandler<RenameRepository>)this).Execute(id, c),
            DeleteRepository c => await ((ICommandHandler<DeleteRepository>)this).Execute(id, c),
            CreateRepository c => await ((ICommandHandler<CreateRepository>)this).Execute(id, c),
            RegisterLocalRepository c => await ((ICommandHandler<RegisterLocalRepository>)this).Execute(id, c),
            StageFiles c => await ((ICommandHandler<StageFiles>)this).Execute(id, c),
            UnstageFiles c => await ((ICommandHandler<UnstageFiles>)this).Execute(id, c),
            CommitChanges c => await ((ICommandHandler<CommitChanges>)this).Execute(id, c),
            PushCommits c => await ((ICommandHandler<PushCommits>)this).Execute(id, c),
            RevertCommit c => await ((ICommandHandler<RevertCommit>)this).Execute(id, c),
            DiscardChanges c => await ((ICommandHandler<DiscardChanges>)this).Execute(id, c),
            _ => null
        };
    }

    /// <summary>
    /// The fourteen command types this handler serves, exposed through CommandTypes; the list must
    /// match the interfaces and switch arms above.
    /// </summary>
    private static readonly Type[] _commandTypes =
    [
        typeof(CloneRepository),
        typeof(FetchRepository),
        typeof(CheckoutRepository),
        typeof(UpdateRepositoryCredentials),
        typeof(RenameRepository),
        typeof(DeleteRepository),
        typeof(CreateRepository),
        typeof(RegisterLocalRepository),
        typeof(StageFiles),
        typeof(UnstageFiles),
        typeof(CommitChanges),
        typeof(PushCommits),
        typeof(RevertCommit),
        typeof(DiscardChanges)
    ];
    /// <summary>
    /// No command returns a value or declares a fault type, so both lists are empty.
    /// </summary>
    private static readonly Type[] _returnTypes = [];
    private static readonly Type[] _faultTypes = [];

    static IServiceCollection IServiceTypeRegister.RegisterHandlers(IServiceCollection services, bool scoped)
    {
        // As in the other handlers: singleton mode shares one instance across every command
        // interface, and each interface is wrapped by the attribute validator.
        if (!scoped)
            services.AddSingleton<RepositoryCommandHandler>();
        // Each command interface is registered separately so it can be decorated on its own.
        Register<CloneRepository>(services, scoped);
        Register<FetchRepository>(services, scoped);
        Register<CheckoutRepository>(services, scoped);
        Register<UpdateRepositoryCredentials>(services, scoped);
        Register<RenameRepository>(services, scoped);
        Register<DeleteRepository>(services, scoped);
        Register<CreateRepository>(services, scoped);
        Register<RegisterLocalRepository>(services, scoped);
        Register<StageFiles>(services, scoped);
        Register<UnstageFiles>(services, scoped);
        Register<CommitChanges>(services, scoped);
        Register<PushCommits>(services, scoped);
        Register<RevertCommit>(services, scoped);
        Register<DiscardChanges>(services, scoped);
        return services;
    }

    /// <summary>
    /// Registers the handler under one command interface and wraps that registration in the
    /// attribute validator.
    /// </summary>
    private static void Register<TCommand>(IServiceCollection services, bool scoped) where TCommand : notnull
    {
        // Scoped mode builds a new handler through ActivatorUtilities for every resolution,
        // resolving constructor arguments from the provider; singleton mode returns the shared
        // instance registered in RegisterHandlers.
        if (scoped)
            services.AddScoped<ICommandHandler<TCommand>>(sp => (ICommandHandler<TCommand>)ActivatorUtilities.CreateInstance<RepositoryCommandHandler>(sp));
        else
            services.AddSingleton<ICommandHandler<TCommand>>(sp => (ICommandHandler<TCommand>)sp.GetRequiredService<RepositoryCommandHandler>());
        // Decorate wraps the registration just added, so it has to follow the Add call.
        services.Decorate<ICommandHandler<TCommand>, CommandHandlerAttributeValidator<TCommand>>();
    }

    /// <summary>
    /// Static interface members expose the type lists to the registration machinery without an
    /// instance.
    /// </summary>
    static IEnumerable<Type> IServiceTypeRegister.CommandTypes => _commandTypes;
    static IEnumerable<Type> IServiceTypeRegister.ReturnTypes => _returnTypes;
    static IEnumerable<Type> IServiceTypeRegister.FaultTypes => _faultTypes;
}
