/*
 * Builds an in-memory view of git repositories from repository lifecycle events. Each event
 * reaches the public Given dispatcher, directly or through IEventHandler.Handle, which routes it
 * by type to a typed handler. That handler finds or creates the entity for the event's stream id,
 * overwrites some of its fields, then raises the change event. Entities are held both in a
 * dictionary keyed by id and in an observable list for view binding, and GetOrCreate keeps the two
 * in step. Deletion only sets a flag, so GetById hides such entities while Items still lists them.
 */
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using MicroPlumberd;
using EvraNix.FileSystem;
using EvraNix.Ide.Git;
using EvraNix.JsonParsableConverter;
using EvraNix.Observable;

namespace EvraNix.Ide.Repositories;

/// <summary>
/// Read model for GitRepository - supports indexed lookup by RepositoryId.
/// 
/// Design Rationale:
/// - _index (ConcurrentDictionary): O(1) lookup by RepositoryId
/// - _items (ObservableCollection): For UI binding, synced on mutations
/// - OnRepositoriesChanged: Fires after every handled event
/// </summary>
[EventHandler]
[OutputStream(StreamName)]
public class GitRepositoryReadModel : IGitRepositoryReadModel, IEventHandler, ITypeRegister
{
    public const string StreamName = "GitRepositoryReadModel_v1";

    /// <summary>
    /// Holds the same entity instances as _items, so a field changed through a lookup here is
    /// visible to anything bound to Items.
    /// </summary>
    private readonly ConcurrentDictionary<GitRepositoryId, GitRepositoryEntity> _index;
    private readonly ObservableCollection<GitRepositoryEntity> _items;

    private IRepositoryStorageSettings _storageSettings;
        
    public GitRepositoryReadModel(IRepositoryStorageSettings storageSettings)
    {
        _storageSettings = storageSettings;
        _index = new();
        _items = new();
    }

    /// <summary>
    /// Collection of entities - bind in Razor/MAUI views.
    /// </summary>
    public ObservableCollection<GitRepositoryEntity> Items => _items;

    /// <summary>
    /// Gets a repository entity by id (O(1)).
    /// </summary>
    public GitRepositoryEntity? GetById(GitRepositoryId id)
    {
        // Returns null both for an unknown id and for an id whose entity is flagged deleted.
        return _index.TryGetValue(id, out var entity) && !entity.IsDeleted ? entity : null;
    }

    public event Action? OnRepositoriesChanged;

    /// <summary>
    /// Gets or creates a repository entity by id.
    /// </summary>
    private GitRepositoryEntity GetOrCreate(GitRepositoryId id)
    {
        // If two callers race, TryAdd lets only one insert; the loser's new entity is dropped and
        // the stored one is returned through the indexer, so Items gets at most one entry per id.
        if (_index.TryGetValue(id, out var existing))
            return existing;

        var entity = new GitRepositoryEntity { Id = id };
        if (_index.TryAdd(id, entity))
        {
            _items.Add(entity);
        }

        return _index[id];
    }

    /// <summary>
    /// Removes entity from the ObservableCollection.
    /// </summary>
    private void RemoveFromItems(GitRepositoryEntity entity)
    {
        _items.Remove(entity);
    }

    /// <summary>
    /// Raised by each typed handler after its mutations; nothing happens when there are no
    /// subscribers.
    /// </summary>
    private void NotifyChanged() => OnRepositoriesChanged?.Invoke();

    // Event handlers
    private Task Given(Metadata m, RepositoryCloned ev)
    {
        // The id comes from the event's stream metadata, not from the event body, so every event
        // on one stream updates the same entity.
        var id = m.StreamId<GitRepositoryId>();

        var entity = GetOrCreate(id);
        entity.Name = ev.Name;
        entity.RepositoryUrl = ev.RepositoryUrl;
        // LocalPath is derived from the name through the storage settings rather than taken from
        // the event.
        entity.LocalPath = _storageSettings.GetRepositoryPath(ev.Name);
        entity.AuthType = ev.AuthType;
        entity.EncryptedCredentials = ev.EncryptedCredentials;
        entity.Status = GitRepoStatus.Synced;
        entity.CurrentBranch = ev.Branch;
        entity.CurrentCommit = ev.CommitHash;
        entity.LastPulledAt = ev.ClonedAt;
        entity.ErrorMessage = null;
        NotifyChanged();
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, RepositoryFetched ev)
    {
        var id = m.StreamId<GitRepositoryId>();

        var entity = GetOrCreate(id);
        // A fetch resets Status to Synced, which replaces an earlier Error or Local status.
        entity.Status = GitRepoStatus.Synced;
        entity.CurrentBranch = ev.Branch;
        entity.CurrentCommit = ev.CommitHash;
        entity.LastPulledAt = ev.FetchedAt;
        entity.ErrorMessage = null;
        NotifyChanged();
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, RepositoryCheckedOut ev)
    {
        var id = m.StreamId<GitRepositoryId>();

        var entity = GetOrCreate(id);
        entity.CurrentBranch = ev.Branch;
        entity.CurrentCommit = ev.CommitHash;
        // Status is left untouched here, so an entity in Error keeps that status after a checkout
        // even though its message is cleared.
        entity.ErrorMessage = null;
        NotifyChanged();
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, RepositoryErrorOccurred ev)
    {
        var id = m.StreamId<GitRepositoryId>();

        var entity = GetOrCreate(id);
        // Branch, commit and pull time keep their last values when an error is recorded.
        entity.Status = GitRepoStatus.Error;
        entity.ErrorMessage = ev.ErrorMessage;
        NotifyChanged();
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, RepositoryCredentialsUpdated ev)
    {
        var id = m.StreamId<GitRepositoryId>();

        var entity = GetOrCreate(id);
        // Status and ErrorMessage are not touched when credentials change.
        entity.AuthType = ev.AuthType;
        entity.EncryptedCredentials = ev.EncryptedCredentials;
        NotifyChanged();
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, RepositoryRenamed ev)
    {
        var id = m.StreamId<GitRepositoryId>();

        var entity = GetOrCreate(id);
        entity.Name = ev.NewName;
        // The path is recomputed from the new name, so the entity follows wherever the storage
        // settings map that name.
        entity.LocalPath = _storageSettings.GetRepositoryPath(ev.NewName);
        NotifyChanged();
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, RepositoryDeleted ev)
    {
        var id = m.StreamId<GitRepositoryId>();

        // Because this goes through GetOrCreate, a delete for an id never seen before still adds a
        // flagged entity to both the index and Items.
        GetOrCreate(id).IsDeleted = true;
        NotifyChanged();
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, RepositoryCreated ev)
    {
        var id = m.StreamId<GitRepositoryId>();

        // Branch, commit, credentials and pull time are not set for a created repository and keep
        // any earlier values.
        var entity = GetOrCreate(id);
        entity.Name = ev.Name;
        entity.LocalPath = _storageSettings.GetRepositoryPath(ev.Name);
        entity.Status = GitRepoStatus.Local;  // Mark as local repo (no remote)
        entity.RepositoryUrl = string.Empty;  // No remote URL for local repos
        entity.ErrorMessage = null;
        NotifyChanged();
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, LocalRepositoryRegistered ev)
    {
        var id = m.StreamId<GitRepositoryId>();

        var entity = GetOrCreate(id);
        entity.Name = ev.Name;
        // Unlike the other handlers, the path is built from RelativePath rather than from the
        // name, in the first root that holds that folder, else in the default root.
        entity.LocalPath = _storageSettings.FindRepositoryPath(ev.RelativePath);
        entity.Status = GitRepoStatus.Local;  // Mark as local repo (no remote)
        entity.RepositoryUrl = string.Empty;  // No remote URL for local repos
        entity.ErrorMessage = null;
        NotifyChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Forwards to the public dispatcher so both entry points share one routing switch.
    /// </summary>
    Task IEventHandler.Handle(Metadata m, object ev) => Given(m, ev);

    public async Task Given(Metadata m, object ev)
    {
        switch (ev)
        {
            case RepositoryCloned e: await Given(m, e); break;
            case RepositoryFetched e: await Given(m, e); break;
            case RepositoryCheckedOut e: await Given(m, e); break;
            case RepositoryErrorOccurred e: await Given(m, e); break;
            case RepositoryCredentialsUpdated e: await Given(m, e); break;
            case RepositoryRenamed e: await Given(m, e); break;
            case RepositoryDeleted e: await Given(m, e); break;
            case RepositoryCreated e: await Given(m, e); break;
            case LocalRepositoryRegistered e: await Given(m, e); break;
            // The event's type name is passed as the parameter-name argument of the exception.
            default: throw new ArgumentException("Unknown event type", ev.GetType().Name);
        }
    }

    /// <summary>
    /// Lists the event types this handler covers; each one matches a case in the Given switch, so a
    /// new event type needs an entry in both places.
    /// </summary>
    static IEnumerable<Type> ITypeRegister.Types => [
        typeof(RepositoryCloned),
        typeof(RepositoryFetched),
        typeof(RepositoryCheckedOut),
        typeof(RepositoryErrorOccurred),
        typeof(RepositoryCredentialsUpdated),
        typeof(RepositoryRenamed),
        typeof(RepositoryDeleted),
        typeof(RepositoryCreated),
        typeof(LocalRepositoryRegistered),
    ];
}
