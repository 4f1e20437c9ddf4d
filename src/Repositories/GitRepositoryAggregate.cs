/*
 * Event-sourced repository aggregate: command methods record events with AppendPendingChange, and
 * Apply folds each event into an immutable RepositoryState through a matching Given method. The
 * state keeps only a status and a deletion flag. Names, URLs, branches, commits, credentials and
 * paths travel only inside the events. The Aggregate attribute asks for a snapshot every 50
 * events.
 */
using MicroPlumberd;
using EvraNix.FileSystem;
using EvraNix.Ide.Git;

namespace EvraNix.Ide.Repositories;

[Aggregate(SnapshotEvery = 50)]
public partial class GitRepositoryAggregate : AggregateBase<GitRepositoryId, GitRepositoryAggregate.RepositoryState>
{
    public GitRepositoryAggregate(GitRepositoryId id) : base(id) { }
    public static GitRepositoryAggregate New(GitRepositoryId id) => new(id);
    /// <summary>
    /// Re-exposes the base state as a public RepositoryState property, which Delete reads to decide
    /// whether to append.
    /// </summary>
    public RepositoryState State => base.State;

    #region State Records

    /// <summary>
    /// This state holds only what the aggregate needs for decisions. Any other event data is not
    /// kept here and cannot be checked by commands.
    /// </summary>
    public record RepositoryState
    {
        public bool IsDeleted { get; init; }
        /// <summary>
        /// Stays NotCloned until a cloned, fetched, error, local-register or created event sets
        /// another status.
        /// </summary>
        public GitRepoStatus Status { get; init; } = GitRepoStatus.NotCloned;
    }

    #endregion

    #region Given Methods (State Transitions)

    private static RepositoryState Given(RepositoryState state, RepositoryCloned ev)
        => state with { Status = GitRepoStatus.Synced };

    /// <summary>
    /// A successful fetch returns the status to Synced, which also clears an earlier Error status.
    /// </summary>
    private static RepositoryState Given(RepositoryState state, RepositoryFetched ev)
        => state with { Status = GitRepoStatus.Synced };

    /// <summary>
    /// Checkout, credential and rename events leave the state as it was, because this state tracks
    /// none of their fields.
    /// </summary>
    private static RepositoryState Given(RepositoryState state, RepositoryCheckedOut ev)
        => state;

    /// <summary>
    /// Only the status changes; the error text stays in the event.
    /// </summary>
    private static RepositoryState Given(RepositoryState state, RepositoryErrorOccurred ev)
        => state with { Status = GitRepoStatus.Error };

    private static RepositoryState Given(RepositoryState state, RepositoryCredentialsUpdated ev)
        => state;

    private static RepositoryState Given(RepositoryState state, RepositoryRenamed ev)
        => state;

    /// <summary>
    /// Deletion sets only the flag and leaves Status as it was, so a deleted repository can still
    /// read Synced or Local.
    /// </summary>
    private static RepositoryState Given(RepositoryState state, RepositoryDeleted ev)
        => state with { IsDeleted = true };

    private static RepositoryState Given(RepositoryState state, LocalRepositoryRegistered ev)
        => state with {Status = GitRepoStatus.Local};

    /// <summary>
    /// Creating a repository and registering an existing local one both produce the Local status.
    /// </summary>
    private static RepositoryState Given(RepositoryState state, RepositoryCreated ev)
        => state with { Status = GitRepoStatus.Local };

    #endregion

    #region Command Methods

    /// <summary>
    /// Commands other than Delete append without checking the current state, so a deleted or
    /// errored repository can still be marked cloned. Each timestamp is taken from DateTime.UtcNow
    /// when the command runs.
    /// </summary>
    public void MarkCloned(string name, string repositoryUrl, GitAuthType authType, string? encryptedCredentials, string? branch, string? commitHash)
    {
        AppendPendingChange(new RepositoryCloned
        {
            Name = name,
            RepositoryUrl = repositoryUrl,
            AuthType = authType,
            EncryptedCredentials = encryptedCredentials,
            Branch = branch,
            CommitHash = commitHash,
            ClonedAt = DateTime.UtcNow
        });
    }

    public void MarkFetched(string? branch, string? commitHash)
    {
        AppendPendingChange(new RepositoryFetched
        {
            Branch = branch,
            CommitHash = commitHash,
            FetchedAt = DateTime.UtcNow
        });
    }

    public void MarkCheckedOut(string? branch, string? commitHash)
    {
        AppendPendingChange(new RepositoryCheckedOut
        {
            Branch = branch,
            CommitHash = commitHash,
            CheckedOutAt = DateTime.UtcNow
        });
    }

    public void RecordError(string errorMessage)
    {
        AppendPendingChange(new RepositoryErrorOccurred
        {
            ErrorMessage = errorMessage,
            OccurredAt = DateTime.UtcNow
        });
    }

    public void UpdateCredentials(GitAuthType authType, string? encryptedCredentials)
    {
        AppendPendingChange(new RepositoryCredentialsUpdated
        {
            AuthType = authType,
            EncryptedCredentials = encryptedCredentials
        });
    }

    public void Rename(string newName)
    {
        AppendPendingChange(new RepositoryRenamed { NewName = newName });
    }

    public void Delete()
    {
        // Delete is the only guarded command. If the state already shows IsDeleted, the call
        // appends nothing.
        if (!State.IsDeleted)
        {
            AppendPendingChange(new RepositoryDeleted { DeletedAt = DateTime.UtcNow });
        }
    }

    public void MarkCreated(string name)
    {

        AppendPendingChange(new RepositoryCreated
        {
            Name = name,
            CreatedAt = DateTime.UtcNow
        });
    }

    #endregion


    /// <summary>
    /// Records the repository's path as a RelativePath with the event; the aggregate state does not
    /// keep it.
    /// </summary>
    public void RegisterLocal(string name, RelativePath relativePath)
    {
        AppendPendingChange(new LocalRepositoryRegistered
        {
            Name = name,
            RelativePath = relativePath,
            RegisteredAt = DateTime.UtcNow
        });

    }
}

public partial class GitRepositoryAggregate
{
    /// <summary>
    /// Dispatches each stored event to its Given overload by runtime type. Any new event type needs
    /// both a case here and a Given method. Otherwise replay throws ArgumentException, with the
    /// event type name passed as the parameter name.
    /// </summary>
    protected override RepositoryState Apply(RepositoryState state, object ev) => ev switch
    {
        RepositoryCloned e => Given(state, e),
        RepositoryFetched e => Given(state, e),
        RepositoryCheckedOut e => Given(state, e),
        RepositoryErrorOccurred e => Given(state, e),
        RepositoryCredentialsUpdated e => Given(state, e),
        RepositoryRenamed e => Given(state, e),
        RepositoryDeleted e => Given(state, e),
        LocalRepositoryRegistered e => Given(state, e),
        RepositoryCreated e => Given(state, e),
        _ => throw new ArgumentException("Unknown event type", ev.GetType().Name)
    };
}
