/*
 * Keeps an observable tree of a repository's files and folders, each tagged with the Git status
 * that IGitOperations.ListFilesAsync reports, and keeps that tree in step with the disk. LoadAsync
 * builds the tree from the folder on disk down to a preset depth, and LoadChildrenAsync fills
 * deeper folders when asked. After the first load, a FileSystemWatcher pushes signals into a
 * one-slot channel. A background loop debounces those signals and runs RefreshAsync, which adds,
 * removes and re-tags nodes instead of rebuilding them. Loads, refreshes and single-node edits
 * each take a one-slot semaphore first, so they don't interleave. Folder statuses and
 * PendingChangesCount are recomputed from the loaded file nodes after changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using EvraNix.Ide.Git;
using EvraNix.Observable;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace EvraNix.Ide.Repositories;

public class RepositoryIo : INotifyPropertyChanged, IDisposable
{
    private readonly IGitOperations _gitOperations;
    /// <summary>
    /// This is the root folder. Every node's RelativePath is relative to it and uses '/'
    /// separators.
    /// </summary>
    private readonly string _localPath;
    /// <summary>
    /// With the default 2, three levels of entries are built up front: the root's entries, their
    /// subfolders' entries, and those subfolders' entries.
    /// </summary>
    private readonly int _maxInitialDepth;
    /// <summary>
    /// Cancelled in Dispose to end both the refresh loop's channel read and its debounce delay.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Carries only "refresh needed" signals; the bool value is never read.
    /// </summary>
    private readonly Channel<bool> _refreshChannel;
    private readonly ILogger<RepositoryIo> _logger;
    /// <summary>
    /// Created by the first successful LoadAsync; it is null before that and after Dispose.
    /// </summary>
    private FileSystemWatcher? _watcher;
    private Task? _refreshTask;
    /// <summary>
    /// Changed only through Interlocked in IncrementRefCount and DecrementRefCount.
    /// </summary>
    private int _refCount;
    /// <summary>
    /// Lets one caller at a time change the tree: the refresh loop, the event handlers and callers
    /// expanding folders run on different threads.
    /// </summary>
    private readonly SemaphoreSlim _treeGate = new(1, 1);

    /// <summary>
    /// Top-level entries of the repository folder, with folders first and then names in
    /// case-insensitive ordinal order.
    /// </summary>
    public ObservableCollection<FileNode> RootNodes { get; } = new();

    public RepositoryIo(
        IGitOperations gitOperations,
        string localPath,
        int maxInitialDepth = 2,
        ILogger<RepositoryIo>? logger = null)
    {
        _gitOperations = gitOperations;
        _localPath = localPath;
        _maxInitialDepth = maxInitialDepth;
        _logger = logger ?? NullLogger<RepositoryIo>.Instance;
        // Create shared refresh channel - keep at most one pending signal (new ones are dropped while full)
        _refreshChannel = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropWrite
        });
    }

    private int _pendingChangesCount;
    /// <summary>
    /// The number of loaded file nodes, not folders, whose status isn't Unmodified; changed files
    /// inside folders that haven't been loaded are not counted.
    /// </summary>
    public int PendingChangesCount
    {
        get => _pendingChangesCount;
        private set => SetField(ref _pendingChangesCount, value);
    }

    private bool _isLoading;
    /// <summary>
    /// True while LoadAsync holds the gate, including when it returns early after a failed listing.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set => SetField(ref _isLoading, value);
    }

    public string LocalPath => _localPath;

    // Reference counting for shared usage
    internal int IncrementRefCount() => Interlocked.Increment(ref _refCount);
    /// <summary>
    /// Both return the count after the change, e.g. 1 after the first increment from 0.
    /// </summary>
    internal int DecrementRefCount() => Interlocked.Decrement(ref _refCount);
    internal int RefCount => _refCount;

    public async Task LoadAsync()
    {
        if (_disposed) return;

        _logger.LogDebug("LoadAsync started for {LocalPath}", _localPath);
        // The gate is held until this method returns, so the refresh loop that StartWatching
        // launches below waits until the load has finished.
        using var treeGate = await EnterTreeAsync();
        IsLoading = true;
        try
        {
            // Clearing first makes a repeated LoadAsync rebuild from scratch; if the listing
            // fails, the tree stays empty.
            RootNodes.Clear();

            var result = await _gitOperations.ListFilesAsync(_localPath);
            // On failure StartWatching is skipped, but a watcher started by an earlier load keeps
            // running.
            if (!result.Success)
            {
                _logger.LogWarning("ListFilesAsync failed for {LocalPath}", _localPath);
                return; // Empty repository or error
            }

            // Only file entries become keys. ToDictionary throws if two entries share a FilePath,
            // and the exception leaves this method after IsLoading is reset.
            var statusDict = result.Files
                .Where(f => !f.IsDirectory)
                .ToDictionary(f => f.FilePath, f => f.Status);

            _logger.LogDebug("Found {FileCount} files with status", statusDict.Count);

            // Starts at depth 0 with no parent, so root entries get a null Parent.
            await LoadDirectoryAsync(string.Empty, statusDict, RootNodes, null, 0);

            UpdatePendingChangesCount();
            _logger.LogDebug("LoadAsync completed. RootNodes: {Count}, PendingChanges: {Pending}", RootNodes.Count, PendingChangesCount);

            // Start file watcher after initial load
            StartWatching();
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void StartWatching()
    {
        // Later loads reuse the single watcher and refresh loop.
        if (_watcher != null) return;

        _logger.LogInformation("Starting FileSystemWatcher for {LocalPath}", _localPath);
        // Because subdirectories are watched, changes anywhere below the root, even inside ignored
        // folders such as bin or .git, signal a refresh; the sync then filters those names out
        // again.
        _watcher = new FileSystemWatcher(_localPath)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                           NotifyFilters.Size | NotifyFilters.LastWrite
        };

        _watcher.Changed += OnFileSystemEvent;
        _watcher.Created += OnFileSystemEvent;
        _watcher.Deleted += OnFileSystemEvent;
        _watcher.Renamed += OnFileSystemEvent;

        _watcher.EnableRaisingEvents = true;
        _logger.LogDebug("FileSystemWatcher enabled for {LocalPath}", _localPath);

        // Start background refresh loop
        _refreshTask = Task.Run(RefreshLoopAsync);
    }

    private void OnFileSystemEvent(object sender, FileSystemEventArgs e)
    {
        // The handler never touches the tree, only the channel, so it needs no gate and returns at
        // once.
        _logger.LogDebug("FileSystemWatcher event: {ChangeType} - {FullPath}", e.ChangeType, e.FullPath);
        // Signal refresh needed (drop if channel is full - already has pending signal)
        _refreshChannel.Writer.TryWrite(true);
    }

    private async Task RefreshLoopAsync()
    {
        _logger.LogDebug("RefreshLoopAsync started for {LocalPath}", _localPath);
        try
        {
            // ReadAllAsync waits for each signal and ends with OperationCanceledException once
            // _cts is cancelled.
            await foreach (var _ in _refreshChannel.Reader.ReadAllAsync(_cts.Token))
            {
                _logger.LogDebug("Refresh signal received, waiting 100ms for debounce...");
                // Debounce: wait a bit for burst of changes to settle
                await Task.Delay(100, _cts.Token);

                // Drain any additional signals that came in
                var drained = 0;
                // Example: a save raises five events. The loop takes the first signal, the second
                // fills the one slot, and the other three are dropped. After 100 ms this drains 1,
                // so the five events cost one refresh.
                while (_refreshChannel.Reader.TryRead(out var _))
                    drained++;

                if (drained > 0)
                    _logger.LogDebug("Drained {Count} additional refresh signals", drained);

                _logger.LogInformation("Triggering refresh for {LocalPath}", _localPath);
                try
                {
                    // RefreshAsync waits for the tree gate, so a load or edit in progress finishes
                    // first.
                    await RefreshAsync();
                }
                catch (Exception ex)
                {
                    // A failed pass (a folder gone mid-walk, a path listed twice) leaves the tree
                    // as it is; the loop goes on, so the next change refreshes it again.
                    _logger.LogWarning(ex, "Refresh failed for {LocalPath}", _localPath);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when disposing
        }
        // Reached after cancellation, or after Dispose completes the channel writer.
        _logger.LogDebug("RefreshLoopAsync stopped for {LocalPath}", _localPath);
    }

    /// <summary>
    /// Builds fresh nodes for one folder into targetCollection and recurses into subfolders while
    /// currentDepth is below _maxInitialDepth. With 2, folders reached at depth 2 keep
    /// ChildrenLoaded false and are filled later by LoadChildrenAsync.
    /// </summary>
    private async Task LoadDirectoryAsync(
        string relativePath,
        Dictionary<string, GitFileStatus> statusDict,
        ObservableCollection<FileNode> targetCollection,
        FileNode? parentNode,
        int currentDepth)
    {
        var fullPath = string.IsNullOrEmpty(relativePath) ? _localPath : Path.Combine(_localPath, relativePath);
        if (!Directory.Exists(fullPath))
            return;

        // OrderBy on !IsDirectory sorts false (folders) before true (files); ThenBy orders each
        // group by name ignoring case, the same order that InsertSorted and AddNode keep.
        var entries = Directory.EnumerateFileSystemEntries(fullPath)
            .Select(p => new { Path = p, Name = Path.GetFileName(p), IsDirectory = Directory.Exists(p), RelativePath = GetRelativePath(p) })
            .Where(e => !ShouldIgnore(e.Name, e.IsDirectory))
            .OrderBy(e => !e.IsDirectory)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries)
        {
            // statusDict holds only file entries, so folders start Unmodified until
            // UpdateDirectoryStatus runs; files missing from the listing also count as Unmodified.
            var status = statusDict.GetValueOrDefault(entry.RelativePath, GitFileStatus.Unmodified);
            var node = new FileNode
            {
                Name = entry.Name,
                RelativePath = entry.RelativePath,
                IsDirectory = entry.IsDirectory,
                Status = status,
                Parent = parentNode,
                ChildrenLoaded = false
            };

            targetCollection.Add(node);

            // Preload children up to max depth
            if (entry.IsDirectory && currentDepth < _maxInitialDepth)
            {
                // Marking the folder loaded makes LoadChildrenAsync skip it and makes
                // SyncDirectoryAsync recurse into it.
                node.ChildrenLoaded = true;
                await LoadDirectoryAsync(entry.RelativePath, statusDict, node.Children, node, currentDepth + 1);
                // Runs after the children exist, so deeper folders already carry their rolled-up
                // status: a Modified a/b/c.txt makes b Modified, then a Modified.
                UpdateDirectoryStatus(node);
            }
        }
    }

    /// <summary>
    /// Lazy load children when user expands a directory
    /// </summary>
    public async Task LoadChildrenAsync(FileNode directory)
    {
        using var treeGate = await EnterTreeAsync();
        // Also a no-op for files and for directories already loaded, so repeated expand calls do
        // no work, even when one waited at the gate for another to finish loading.
        if (_disposed || !directory.IsDirectory || directory.ChildrenLoaded)
            return;

        // Lists the whole repository again to get current statuses; if that fails, the children
        // are still built, all Unmodified.
        var result = await _gitOperations.ListFilesAsync(_localPath);
        var statusDict = result.Success
            ? result.Files.Where(f => !f.IsDirectory).ToDictionary(f => f.FilePath, f => f.Status)
            : new Dictionary<string, GitFileStatus>();

        // Depth restarts at 0, so expanding a folder preloads up to _maxInitialDepth further
        // levels below it.
        await LoadDirectoryAsync(directory.RelativePath, statusDict, directory.Children, directory, 0);
        directory.ChildrenLoaded = true;
        UpdateDirectoryStatus(directory);
    }

    private string GetRelativePath(string fullPath)
    {
        // For example, "src\app\Main.cs" on Windows becomes "src/app/Main.cs", the form AddNode
        // splits on and statusDict is looked up with.
        return Path.GetRelativePath(_localPath, fullPath).Replace(Path.DirectorySeparatorChar, '/');
    }

    /// <summary>
    /// Any name starting with '.' is dropped, whether file or folder; bin, obj and node_modules are
    /// dropped only as folders, so a file named bin stays.
    /// </summary>
    private static bool ShouldIgnore(string name, bool isDirectory)
    {
        // Ignore hidden files/folders and common build outputs
        if (name.StartsWith('.')) return true;
        if (isDirectory && (name == "bin" || name == "obj" || name == "node_modules" ||
                            name == ".git" || name == ".vs" || name == ".idea"))
            return true;
        return false;
    }

    private void UpdateDirectoryStatus(FileNode directory)
    {
        if (!directory.IsDirectory) return;

        // Only direct children count, so child folders must be updated first, as the loaders and
        // UpdateStatus do. Any non-Unmodified child, Added for example, makes the folder Modified,
        // and a folder with no loaded children becomes Unmodified.
        var hasChanges = directory.Children.Any(c => c.Status != GitFileStatus.Unmodified);
        directory.Status = hasChanges ? GitFileStatus.Modified : GitFileStatus.Unmodified;
    }

    private void UpdatePendingChangesCount()
    {
        PendingChangesCount = CountChanges(RootNodes);
    }

    /// <summary>
    /// Walks every loaded node depth-first and counts files only. Example: a root file x (Modified)
    /// plus folder a holding y (Added) and z (Unmodified) gives 2.
    /// </summary>
    private static int CountChanges(IEnumerable<FileNode> nodes)
    {
        var count = 0;
        foreach (var node in nodes)
        {
            if (!node.IsDirectory && node.Status != GitFileStatus.Unmodified)
                count++;

            if (node.Children.Count > 0)
                count += CountChanges(node.Children);
        }
        return count;
    }

    /// <summary>
    /// Find a node by its relative path
    /// </summary>
    public FileNode? FindByPath(string relativePath)
    {
        // Returns the first match among the roots in order, or null. It takes no gate, which lets
        // AddNode, RemoveNode and UpdateStatus call it while holding the non-reentrant semaphore.
        foreach (var node in RootNodes)
        {
            var found = node.FindByPath(relativePath);
            if (found != null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Add a new node to the tree (for new files/folders)
    /// </summary>
    public void AddNode(string relativePath, bool isDirectory, GitFileStatus status = GitFileStatus.Unmodified)
    {
        // Waits synchronously, so the caller's thread blocks while a load or refresh holds the
        // gate.
        using var treeGate = EnterTree();
        // "src/app/Main.cs" gives parentPath "src/app" and name "Main.cs"; "README.md" gives an
        // empty parentPath, so the node goes to the root.
        var parts = relativePath.Split('/');
        var parentPath = string.Join("/", parts.Take(parts.Length - 1));
        var name = parts.Last();

        ObservableCollection<FileNode> targetCollection;
        FileNode? parentNode = null;

        if (string.IsNullOrEmpty(parentPath))
        {
            targetCollection = RootNodes;
        }
        else
        {
            parentNode = FindByPath(parentPath);
            if (parentNode == null || !parentNode.ChildrenLoaded)
                return; // Parent not loaded, will be picked up on next refresh

            targetCollection = parentNode.Children;
        }

        // Check if node already exists
        if (targetCollection.Any(n => n.RelativePath == relativePath))
            return;

        // A new folder starts unloaded, so its contents come from LoadChildrenAsync; files count
        // as loaded.
        var newNode = new FileNode
        {
            Name = name,
            RelativePath = relativePath,
            IsDirectory = isDirectory,
            Status = status,
            Parent = parentNode,
            ChildrenLoaded = !isDirectory
        };

        // Insert in sorted position (directories first, then alphabetical)
        var insertIndex = 0;
        // Assumes the collection is already sorted. Adding file "b.txt" to [src/, a.txt, c.txt]
        // passes src and a.txt, stops at c.txt, and inserts at index 2. A new folder stops at the
        // first file.
        foreach (var existing in targetCollection)
        {
            if (isDirectory && !existing.IsDirectory)
                break;
            if (isDirectory == existing.IsDirectory &&
                string.Compare(name, existing.Name, StringComparison.OrdinalIgnoreCase) < 0)
                break;
            insertIndex++;
        }

        targetCollection.Insert(insertIndex, newNode);
        // Folders aren't counted, so only a new file can change PendingChangesCount.
        if (!isDirectory)
            UpdatePendingChangesCount();
    }

    /// <summary>
    /// Remove a node from the tree
    /// </summary>
    public void RemoveNode(string relativePath)
    {
        using var treeGate = EnterTree();
        var node = FindByPath(relativePath);
        if (node == null)
            return;

        // Root nodes have no Parent, so they are removed from RootNodes; either way the node's
        // loaded subtree goes with it.
        if (node.Parent != null)
        {
            node.Parent.Children.Remove(node);
        }
        else
        {
            RootNodes.Remove(node);
        }

        // Recounted because the removed subtree may have held changed files.
        UpdatePendingChangesCount();
    }

    /// <summary>
    /// Update status of a single node (for status change events)
    /// </summary>
    public void UpdateStatus(string relativePath, GitFileStatus status)
    {
        using var treeGate = EnterTree();
        var node = FindByPath(relativePath);
        if (node != null)
        {
            node.Status = status;
            // The folders above take their status from their children.
            for (var parent = node.Parent; parent != null; parent = parent.Parent)
                UpdateDirectoryStatus(parent);
            // Recounted after the ancestors are updated; setting one changed file to Unmodified
            // lowers the count by one.
            UpdatePendingChangesCount();
        }
    }

    /// <summary>
    /// Refresh tree incrementally - adds/removes/updates nodes based on FileSystemWatcher events
    /// </summary>
    public async Task RefreshAsync()
    {
        // A disposed instance skips the refresh without waiting for the gate.
        if (_disposed) return;
        // Held through the sync and the recount, so other gated callers never see a half-applied
        // refresh.
        using var treeGate = await EnterTreeAsync();

        _logger.LogDebug("RefreshAsync (incremental) started for {LocalPath}", _localPath);

        // Get current git status
        var result = await _gitOperations.ListFilesAsync(_localPath);
        if (!result.Success)
        {
            _logger.LogWarning("ListFilesAsync failed during refresh for {LocalPath}", _localPath);
            // The tree is left as it was; the next watcher signal tries again.
            return;
        }

        // ToDictionary throws on a repeated FilePath; in the refresh loop that exception is caught
        // and logged.
        var statusDict = result.Files
            .Where(f => !f.IsDirectory)
            .ToDictionary(f => f.FilePath, f => f.Status);

        _logger.LogDebug("Refresh: Found {FileCount} files with status", statusDict.Count);

        // Incrementally sync tree with filesystem
        await SyncDirectoryAsync(string.Empty, statusDict, RootNodes, null, 0);

        UpdatePendingChangesCount();
        _logger.LogDebug("RefreshAsync completed. RootNodes: {Count}, PendingChanges: {Pending}", RootNodes.Count, PendingChangesCount);
    }

    /// <summary>
    /// Incrementally sync a directory's children with filesystem state
    /// </summary>
    private async Task SyncDirectoryAsync(
        string relativePath,
        Dictionary<string, GitFileStatus> statusDict,
        ObservableCollection<FileNode> targetCollection,
        FileNode? parentNode,
        int currentDepth)
    {
        // Unlike LoadDirectoryAsync, keeps existing FileNode objects and their loaded children,
        // and changes only what differs, matching entries by RelativePath.
        var fullPath = string.IsNullOrEmpty(relativePath) ? _localPath : Path.Combine(_localPath, relativePath);

        // Check if directory still exists
        if (!Directory.Exists(fullPath))
        {
            _logger.LogDebug("Directory no longer exists, clearing: {Path}", relativePath);
            // Mostly reached for the root or for a folder that disappears mid-walk, since a
            // parent's sync removes missing child folders before recursing.
            targetCollection.Clear();
            return;
        }

        // Get current filesystem entries
        var fsEntries = Directory.EnumerateFileSystemEntries(fullPath)
            .Select(p => new { Path = p, Name = Path.GetFileName(p), IsDirectory = Directory.Exists(p), RelativePath = GetRelativePath(p) })
            .Where(e => !ShouldIgnore(e.Name, e.IsDirectory))
            .ToDictionary(e => e.RelativePath);

        // Get current tree nodes as dictionary
        var existingNodes = targetCollection.ToDictionary(n => n.RelativePath);

        // Find items to remove (in tree but not in filesystem)
        var fsPathsSet = fsEntries.Keys.ToHashSet();
        // Tree {a.txt, b.txt} against disk {b.txt, c.txt} removes a.txt, adds c.txt and updates
        // b.txt; a rename shows up as one removal plus one addition.
        var existingPathsSet = existingNodes.Keys.ToHashSet();

        foreach (var removedPath in existingPathsSet.Except(fsPathsSet).ToList())
        {
            var node = existingNodes[removedPath];
            // Removing a folder node drops its loaded subtree too.
            targetCollection.Remove(node);
            _logger.LogDebug("Removed node: {Path}", removedPath);
        }

        // Find items to add (in filesystem but not in tree)
        var addedPaths = fsPathsSet.Except(existingPathsSet).ToList();
        foreach (var addedPath in addedPaths)
        {
            var entry = fsEntries[addedPath];
            var status = statusDict.GetValueOrDefault(entry.RelativePath, GitFileStatus.Unmodified);
            var node = new FileNode
            {
                Name = entry.Name,
                RelativePath = entry.RelativePath,
                IsDirectory = entry.IsDirectory,
                Status = status,
                Parent = parentNode,
                ChildrenLoaded = !entry.IsDirectory // Files don't have children, dirs will be synced below
            };
            // Keeps the folders-first, then-name order that LoadDirectoryAsync produced.
            InsertSorted(targetCollection, node);
            _logger.LogDebug("Added node: {Path}", addedPath);

            // Preload children of new directories up to max depth
            if (entry.IsDirectory && currentDepth < _maxInitialDepth)
            {
                node.ChildrenLoaded = true;
                // The new node's Children is empty, so every entry counts as an addition and the
                // folder is filled as LoadDirectoryAsync would fill it.
                await SyncDirectoryAsync(entry.RelativePath, statusDict, node.Children, node, currentDepth + 1);
                UpdateDirectoryStatus(node);
            }
        }

        // Update existing items (status changes, recurse into expanded directories)
        var commonPaths = existingPathsSet.Intersect(fsPathsSet);
        foreach (var commonPath in commonPaths)
        {
            var node = existingNodes[commonPath];
            var entry = fsEntries[commonPath];
            // Folders look up Unmodified here; if loaded, UpdateDirectoryStatus corrects them
            // after recursion.
            var newStatus = statusDict.GetValueOrDefault(entry.RelativePath, GitFileStatus.Unmodified);

            // Update status if changed
            if (node.Status != newStatus)
            {
                _logger.LogDebug("Status changed for {Path}: {Old} -> {New}", commonPath, node.Status, newStatus);
                node.Status = newStatus;
            }

            // Recurse into expanded directories
            if (node.IsDirectory && node.ChildrenLoaded)
            {
                // Loaded folders are synced at any depth; currentDepth + 1 limits only how far new
                // folders found inside are preloaded.
                await SyncDirectoryAsync(node.RelativePath, statusDict, node.Children, node, currentDepth + 1);
                UpdateDirectoryStatus(node);
            }
        }
    }

    /// <summary>
    /// Insert a node in sorted position (directories first, then alphabetical)
    /// </summary>
    private static void InsertSorted(ObservableCollection<FileNode> collection, FileNode node)
    {
        var insertIndex = 0;
        // Same scan as in AddNode: a folder stops at the first file; within the same kind, the
        // first name that sorts later under OrdinalIgnoreCase stops it; otherwise the node is
        // appended.
        foreach (var existing in collection)
        {
            if (node.IsDirectory && !existing.IsDirectory)
                break;
            if (node.IsDirectory == existing.IsDirectory &&
                string.Compare(node.Name, existing.Name, StringComparison.OrdinalIgnoreCase) < 0)
                break;
            insertIndex++;
        }
        collection.Insert(insertIndex, node);
    }

    /// <summary>
    /// The returned handle releases the gate in Dispose, so "using var" frees it on every exit,
    /// including early returns and exceptions.
    /// </summary>
    private async Task<IDisposable> EnterTreeAsync()
    {
        await _treeGate.WaitAsync();
        return new TreeGateExit(_treeGate);
    }

    private IDisposable EnterTree()
    {
        // Blocking counterpart used by the synchronous edit methods.
        _treeGate.Wait();
        return new TreeGateExit(_treeGate);
    }

    /// <summary>
    /// Each Dispose call releases the gate once; every handle here is disposed by a single using.
    /// </summary>
    private sealed class TreeGateExit(SemaphoreSlim gate) : IDisposable
    {
        public void Dispose() => gate.Release();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // When the refresh loop recounts, listeners run on its thread-pool thread.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns false and raises nothing when the value is unchanged; e.g. setting IsLoading to
    /// false while it is already false raises no event.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
    /// <summary>
    /// Set once by Dispose; LoadAsync, RefreshAsync and LoadChildrenAsync check it and return.
    /// </summary>
    private bool _disposed;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (_watcher != null)
        {
            // Events are switched off first, so no new signals reach the channel during shutdown.
            _watcher.EnableRaisingEvents = false;
            _watcher.Changed -= OnFileSystemEvent;
            _watcher.Created -= OnFileSystemEvent;
            _watcher.Deleted -= OnFileSystemEvent;
            _watcher.Renamed -= OnFileSystemEvent;
            _watcher.Dispose();
            _watcher = null;
        }

        // Cancelling ends the loop's read or its 100 ms delay; completing the writer also ends
        // ReadAllAsync once the channel is empty.
        _cts.Cancel();
        _refreshChannel.Writer.TryComplete();
        _cts.Dispose();

        // Bound listeners see the tree emptied.
        RootNodes.Clear();
    }
}
