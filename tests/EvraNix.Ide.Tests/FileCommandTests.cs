/*
 * These tests run the file commands through the test host's command bus and check two things: the
 * working folder on disk and the live tree held by an IoReadModel subscription. Most tests start
 * from SubscribedRepoAsync, so the tree has already loaded src/old.txt before any command is sent.
 * Disk checks run right after the awaited Send. Tree checks usually wait with Poll.Until, because
 * the tree can update after Send returns. Other tests wrap the git operations in RepeatingListing
 * to inject a listing that names a path twice. Others race subscribe against dispose, or a disk
 * refresh against AddNode.
 */
using System.Reflection;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;

namespace EvraNix.Ide.Tests;

public class FileCommandTests
{
    /// <summary>
    /// The caller owns both the host and the subscription and must dispose them. The subscription
    /// is taken last, so its first load already sees src/old.txt.
    /// </summary>
    private static async Task<(IdeTestHost Host, GitRepositoryId Id, string Path, RepositoryIoSubscription Tree)> SubscribedRepoAsync()
    {
        var host = await IdeTestHost.StartAsync();
        var id = await host.CreateRepositoryAsync("files");
        var path = Path.Combine(host.Root, "files");
        // src must exist before old.txt can be written into it.
        Directory.CreateDirectory(Path.Combine(path, "src"));
        File.WriteAllText(Path.Combine(path, "src", "old.txt"), "old");
        var tree = await host.Get<IoReadModel>().SubscribeAsync(id, path);
        return (host, id, path, tree);
    }

    [Fact]
    public async Task AddFile_And_AddDirectory_ChangeDiskAndTree()
    {
        var (host, id, path, tree) = await SubscribedRepoAsync();
        await using var _ = host;
        using var __ = tree;
        // Single throws unless src is the only root node. ChildrenLoaded shows that the first load
        // also read src's children.
        Assert.True(tree.Io.RootNodes.Single().ChildrenLoaded);

        await host.Send(id, new AddFile { RelativePath = "src/deep/new.txt", InitialContent = "hello" });
        await host.Send(id, new AddFile { RelativePath = "src/empty.txt" });
        await host.Send(id, new AddDirectory { RelativePath = "docs" });

        Assert.Equal("hello", File.ReadAllText(Path.Combine(path, "src", "deep", "new.txt")));
        Assert.Equal("", File.ReadAllText(Path.Combine(path, "src", "empty.txt")));
        Assert.True(Directory.Exists(Path.Combine(path, "docs")));
        // The tree may receive these nodes after Send returns, so this polls until all three
        // appear with the right kind.
        await Poll.Until(() => tree.Io.FindByPath("src/deep/new.txt") != null
            && tree.Io.FindByPath("src/empty.txt") is { IsDirectory: false }
            && tree.Io.FindByPath("docs") is { IsDirectory: true });
        // Root nodes come out in name order, so docs comes before src.
        Assert.Equal(["docs", "src"], tree.Io.RootNodes.Select(n => n.Name));
        // Assert.Same checks that the new file hangs under the existing src node object, not under
        // a second src node.
        Assert.Same(tree.Io.FindByPath("src"), tree.Io.FindByPath("src/empty.txt")!.Parent);
    }

    [Fact]
    public async Task Rename_And_Delete_ChangeDiskAndTree()
    {
        var (host, id, path, tree) = await SubscribedRepoAsync();
        await using var _ = host;
        using var __ = tree;

        await host.Send(id, new RenameFileOrDirectory { OldRelativePath = "src/old.txt", NewRelativePath = "src/renamed.txt" });
        Assert.False(File.Exists(Path.Combine(path, "src", "old.txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(path, "src", "renamed.txt")));
        // A rename must remove the old node and add the new one in the tree.
        await Poll.Until(() => tree.Io.FindByPath("src/old.txt") == null && tree.Io.FindByPath("src/renamed.txt") != null);

        await host.Send(id, new DeleteFile { RelativePath = "src/renamed.txt" });
        Assert.False(File.Exists(Path.Combine(path, "src", "renamed.txt")));
        await Poll.Until(() => tree.Io.FindByPath("src/renamed.txt") == null);

        // left.txt is written straight to disk, bypassing the commands. DeleteDirectory therefore
        // has to remove a folder that still has a file in it.
        File.WriteAllText(Path.Combine(path, "src", "left.txt"), "x");
        await host.Send(id, new DeleteDirectory { RelativePath = "src" });
        Assert.False(Directory.Exists(Path.Combine(path, "src")));
        // The seed created only src at the root, so removing it leaves no root nodes.
        await Poll.Until(() => tree.Io.RootNodes.Count == 0);
    }

    [Fact]
    public async Task NestedDelete_And_FolderRename_ChangeTreeAtOnce()
    {
        var (host, id, path, tree) = await SubscribedRepoAsync();
        await using var _ = host;
        using var __ = tree;

        // A node of the first load leaves with its event, before any refresh from disk.
        await host.Send(id, new DeleteFile { RelativePath = "src/old.txt" });
        // This assertion has no polling, so the node must already be gone when Send returns.
        Assert.Null(tree.Io.FindByPath("src/old.txt"));

        File.WriteAllText(Path.Combine(path, "src", "kept.txt"), "k");
        // kept.txt exists only on disk when src is renamed. The renamed node's children must
        // therefore be read from the new folder.
        await host.Send(id, new RenameFileOrDirectory { OldRelativePath = "src", NewRelativePath = "lib" });
        var lib = tree.Io.FindByPath("lib")!;
        Assert.True(lib.IsDirectory);
        // After the rename, children are listed with the new prefix. old.txt was deleted above, so
        // kept.txt is the only child.
        await tree.Io.LoadChildrenAsync(lib);
        Assert.Equal(["lib/kept.txt"], lib.Children.Select(c => c.RelativePath));
    }

    [Fact]
    public async Task PathListedTwice_FailsOnlyThatLoadOrRefresh()
    {
        await using var host = await IdeTestHost.StartAsync();
        var id = await host.CreateRepositoryAsync("files");
        var path = Path.Combine(host.Root, "files");
        File.WriteAllText(Path.Combine(path, "a.txt"), "a");
        // Listings 1 and 3 (counted from 1) return the first file twice.
        var git = RepeatingListing.Create(host.Get<IGitOperations>(), 1, 3);
        // The model is built directly over the wrapped git operations, not taken from the host.
        var model = new IoReadModel(git);

        // Listing 1, the first subscriber's load, fails; the next subscriber loads again.
        await Assert.ThrowsAsync<ArgumentException>(() => model.SubscribeAsync(id, path));
        using var tree = await model.SubscribeAsync(id, path);
        Assert.Equal(["a.txt"], tree.Io.RootNodes.Select(n => n.Name));

        // Listing 3, the first refresh, fails; a later change on disk still reaches the tree.
        File.WriteAllText(Path.Combine(path, "b.txt"), "b");
        // This waits until the refresh triggered by b.txt has made the third listing call, which
        // is the one that fails.
        await Poll.Until(() => ((RepeatingListing)(object)git).Calls >= 3);
        File.WriteAllText(Path.Combine(path, "c.txt"), "c");
        // If c.txt appears in the tree, refreshes still work after the failed one.
        await Poll.Until(() => tree.Io.FindByPath("c.txt") != null, 10);
    }

    [Fact]
    public async Task ReleaseAndSubscribeAtOnce_GiveALoadedTree()
    {
        await using var host = await IdeTestHost.StartAsync();
        var id = await host.CreateRepositoryAsync("files");
        var path = Path.Combine(host.Root, "files");
        File.WriteAllText(Path.Combine(path, "a.txt"), "a");
        var model = host.Get<IoReadModel>();

        // The dispose-then-subscribe race is repeated 2000 times so that many interleavings are
        // hit.
        for (var i = 0; i < 2000; i++)
        {
            var last = await model.SubscribeAsync(id, path);
            // Both tasks block on the same event, so go.Set releases them at nearly the same
            // moment.
            using var go = new ManualResetEventSlim();
            var release = Task.Run(() => { go.Wait(); last.Dispose(); });
            var next = Task.Run(() => { go.Wait(); return model.SubscribeAsync(id, path); });
            go.Set();
            await release;
            using var tree = await next;
            // Whether next joined the subscription being released or started a new one, its tree
            // must already list a.txt.
            Assert.Equal(["a.txt"], tree.Io.RootNodes.Select(n => n.Name));
        }
    }

    [Fact]
    public async Task RefreshFromDisk_WhileNodesAreAdded_KeepsEachPathOnce()
    {
        var (host, _, path, tree) = await SubscribedRepoAsync();
        await using var __ = host;
        using var ___ = tree;
        // D4 pads the index to four digits, so the names run from f0000.txt to f0999.txt.
        var names = Enumerable.Range(0, 1000).Select(i => $"f{i:D4}.txt").ToList();

        // Files appear on disk while their add events land a hundred files behind, so refreshes
        // from disk and AddNode change the same list at the same time.
        var writer = Task.Run(() => names.ForEach(n => File.WriteAllText(Path.Combine(path, n), "x")));
        for (var i = 0; i < names.Count; i++)
        {
            // Math.Min clamps the look-ahead to the last file. For example, i=950 waits for
            // f0999.txt, not index 1050.
            var ahead = Path.Combine(path, names[Math.Min(i + 100, names.Count - 1)]);
            await Poll.Until(() => File.Exists(ahead));
            // AddNode plays the part of an add event for a file that is already on disk.
            tree.Io.AddNode(names[i], isDirectory: false, GitFileStatus.Untracked);
            // The spin spaces out the adds, so refreshes from disk can run in between them.
            Thread.SpinWait(20000);
        }
        await writer;
        // The root also holds src from the seed, so the count is 1000 plus 1.
        await Poll.Until(() => tree.Io.RootNodes.Count >= names.Count + 1);
        // Every relative path must appear once, even though refreshes and AddNode both added the
        // same files.
        Assert.Equal(tree.Io.RootNodes.Count, tree.Io.RootNodes.Select(n => n.RelativePath).Distinct().Count());
    }

    /// <summary>Real git operations whose file listing repeats its first file on the calls given.</summary>
    public class RepeatingListing : DispatchProxy
    {
        /// <summary>
        /// DispatchProxy.Create builds the proxy itself, so these fields are set after
        /// construction.
        /// </summary>
        private IGitOperations _inner = null!;
        private int[] _repeatOn = [];
        /// <summary>
        /// Counts only ListFilesAsync calls. It is incremented with Interlocked because listings
        /// can run on different threads.
        /// </summary>
        private int _calls;

        public int Calls => _calls;

        /// <summary>
        /// repeatOn holds 1-based call numbers of ListFilesAsync.
        /// </summary>
        public static IGitOperations Create(IGitOperations inner, params int[] repeatOn)
        {
            // The returned object is both an IGitOperations and a RepeatingListing, which is why
            // the casts go through object.
            var proxy = Create<IGitOperations, RepeatingListing>();
            ((RepeatingListing)(object)proxy)._inner = inner;
            ((RepeatingListing)(object)proxy)._repeatOn = repeatOn;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Every call runs on the inner operations first, so the proxy only ever changes a
            // listing's result.
            var result = method!.Invoke(_inner, args);
            // Interlocked.Increment returns the new count, so the first listing is call 1. Calls
            // to other methods never change the count.
            if (method.Name != nameof(IGitOperations.ListFilesAsync) || !_repeatOn.Contains(Interlocked.Increment(ref _calls)))
                return result;
            // The result is wrapped in a new Ok result: the original files, then the first
            // non-directory entry again. First throws if the listing holds no files.
            return ((Task<GitFileListResult>)result!).ContinueWith(t =>
                GitFileListResult.Ok([.. t.Result.Files, t.Result.Files.First(f => !f.IsDirectory)]));
        }
    }

    [Fact]
    public async Task AddFile_OfAnExistingFile_IsRefusedAndKeepsIt()
    {
        var (host, id, path, tree) = await SubscribedRepoAsync();
        await using var _ = host;
        using var __ = tree;

        // AddFile on a path that already exists must fail, and the file's content must stay "old".
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            host.Send(id, new AddFile { RelativePath = "src/old.txt", InitialContent = "new" }));

        Assert.Equal("old", File.ReadAllText(Path.Combine(path, "src", "old.txt")));
    }
}
