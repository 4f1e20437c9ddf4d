using System.Collections.Concurrent;
using MicroPlumberd;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using EvraNix.Ide.Git;

namespace EvraNix.Ide.Repositories;

/// <summary>
/// Disposable subscription that auto-disposes when repository has no subscribers.
/// </summary>
public sealed class RepositoryIoSubscription : IDisposable
{
    private readonly Action _onDispose;
    private bool _disposed;

    internal RepositoryIoSubscription(RepositoryIo io, Action onDispose)
    {
        Io = io;
        _onDispose = onDispose;
    }

    /// <summary>
    /// The repository IO instance with file system access and events.
    /// </summary>
    public RepositoryIo Io { get; }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _onDispose();
    }
}

/// <summary>
/// Read model that manages RepositoryIo instances for file I/O.
/// Each repository gets one RepositoryIo that is shared across all subscribers.
/// </summary>
[OutputStream(StreamName)]
[EventHandler]
public class IoReadModel : IDisposable, IEventHandler, ITypeRegister
{
    public const string StreamName = "Io";

    /// <summary>
    /// This holds one shared RepositoryIo per repository, kept only while it has at least one
    /// subscriber.
    /// </summary>
    private readonly ConcurrentDictionary<GitRepositoryId, RepositoryIo> _repositories = new();
    /// <summary>
    /// Taking an instance and counting it, or uncounting and removing it, happen as one step, so
    /// a subscriber never gets an instance that the last one's release is about to dispose.
    /// </summary>
    private readonly object _gate = new();
    private readonly IGitOperations _gitOperations;
    private readonly ILoggerFactory _loggerFactory;

    public IoReadModel(IGitOperations gitOperations, ILoggerFactory? loggerFactory = null)
    {
        _gitOperations = gitOperations;
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
    }

    /// <summary>
    /// Subscribe to a repository's IO. First subscriber creates and loads the IO instance.
    /// Returns a disposable subscription that auto-releases when the last subscriber disposes.
    /// </summary>
    public async Task<RepositoryIoSubscription> SubscribeAsync(GitRepositoryId id, string localPath)
    {
        var logger = _loggerFactory.CreateLogger<RepositoryIo>();

        // The localPath and logger of the first caller win for later subscribers.
        RepositoryIo io;
        int refCount;
        lock (_gate)
        {
            io = _repositories.GetOrAdd(id,
                _ => new RepositoryIo(_gitOperations, localPath, 2, logger: logger));
            refCount = io.IncrementRefCount();
        }

        // Only the subscriber that takes the count from 0 to 1 loads from disk. Later subscribers
        // can receive the instance before that load finishes.
        if (refCount == 1)
        {
            // First subscriber - load from disk. A load that throws gives its count back, so the
            // next subscriber builds and loads a fresh instance.
            try
            {
                await io.LoadAsync();
            }
            catch
            {
                Release(id, io);
                throw;
            }
        }

        // The subscription captures this exact instance, so Release decrements the object it
        // incremented.
        return new RepositoryIoSubscription(io, () => Release(id, io));
    }

    private void Release(GitRepositoryId id, RepositoryIo io)
    {
        // When the count reaches zero, the instance leaves the map and is disposed. A later
        // subscribe then builds a fresh one and loads it again.
        lock (_gate)
        {
            if (io.DecrementRefCount() == 0)
            {
                // Last subscriber - remove and dispose
                if (_repositories.TryRemove(id, out var removed))
                {
                    removed.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Gets a RepositoryIo by ID. Used internally by event handlers.
    /// </summary>
    internal RepositoryIo? GetById(GitRepositoryId id)
    {
        return _repositories.TryGetValue(id, out var io) ? io : null;
    }

    public void Dispose()
    {
        foreach (var io in _repositories.Values)
        {
            io.Dispose();
        }
        _repositories.Clear();
    }

    // --- Event handlers (update active RepositoryIo if any) ---

    private Task Given(Metadata m, FileAdded ev)
    {
        // Events for repositories with no subscribers are dropped; the next subscribe rebuilds the
        // tree from disk.
        var io = GetById(ev.RepositoryId);
        io?.AddNode(ev.RelativePath, isDirectory: false, GitFileStatus.Added);
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, FileDeleted ev)
    {
        var io = GetById(ev.RepositoryId);
        io?.RemoveNode(ev.RelativePath);
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, DirectoryAdded ev)
    {
        var io = GetById(ev.RepositoryId);
        // New folders are marked Unmodified, while new files are marked Added.
        io?.AddNode(ev.RelativePath, isDirectory: true, GitFileStatus.Unmodified);
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, DirectoryDeleted ev)
    {
        var io = GetById(ev.RepositoryId);
        io?.RemoveNode(ev.RelativePath);
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, FileOrDirectoryRenamed ev)
    {
        var io = GetById(ev.RepositoryId);
        if (io != null)
        {
            io.RemoveNode(ev.OldRelativePath);
            // The event does not say what was renamed, so the disk tells. A folder is added with
            // Renamed status and collapsed; its children load when it is expanded.
            io.AddNode(ev.NewRelativePath, isDirectory: Directory.Exists(Path.Combine(io.LocalPath, ev.NewRelativePath)), GitFileStatus.Renamed);
        }
        return Task.CompletedTask;
    }

    Task IEventHandler.Handle(Metadata m, object ev) => Given(m, ev);

    public async Task Given(Metadata m, object ev)
    {
        // Any event type not listed here throws an ArgumentException.
        await (ev switch
        {
            FileAdded e => Given(m, e),
            FileDeleted e => Given(m, e),
            DirectoryAdded e => Given(m, e),
            DirectoryDeleted e => Given(m, e),
            FileOrDirectoryRenamed e => Given(m, e),
            _ => throw new ArgumentException("Unknown event type", ev.GetType().Name)
        });
    }

    /// <summary>
    /// These must match the Given overloads above so that every event handled here is registered.
    /// </summary>
    static IEnumerable<Type> ITypeRegister.Types =>
        [typeof(FileAdded), typeof(FileDeleted), typeof(DirectoryAdded), typeof(DirectoryDeleted), typeof(FileOrDirectoryRenamed)];
}
