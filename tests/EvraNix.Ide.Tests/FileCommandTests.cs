using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;

namespace EvraNix.Ide.Tests;

public class FileCommandTests
{
    private static async Task<(IdeTestHost Host, GitRepositoryId Id, string Path, RepositoryIoSubscription Tree)> SubscribedRepoAsync()
    {
        var host = await IdeTestHost.StartAsync();
        var id = await host.CreateRepositoryAsync("files");
        var path = Path.Combine(host.Root, "files");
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
        Assert.True(tree.Io.RootNodes.Single().ChildrenLoaded);

        await host.Send(id, new AddFile { RelativePath = "src/deep/new.txt", InitialContent = "hello" });
        await host.Send(id, new AddFile { RelativePath = "src/empty.txt" });
        await host.Send(id, new AddDirectory { RelativePath = "docs" });

        Assert.Equal("hello", File.ReadAllText(Path.Combine(path, "src", "deep", "new.txt")));
        Assert.Equal("", File.ReadAllText(Path.Combine(path, "src", "empty.txt")));
        Assert.True(Directory.Exists(Path.Combine(path, "docs")));
        await Poll.Until(() => tree.Io.FindByPath("src/deep/new.txt") != null
            && tree.Io.FindByPath("src/empty.txt") is { IsDirectory: false }
            && tree.Io.FindByPath("docs") is { IsDirectory: true });
        Assert.Equal(["docs", "src"], tree.Io.RootNodes.Select(n => n.Name));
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
        await Poll.Until(() => tree.Io.FindByPath("src/old.txt") == null && tree.Io.FindByPath("src/renamed.txt") != null);

        await host.Send(id, new DeleteFile { RelativePath = "src/renamed.txt" });
        Assert.False(File.Exists(Path.Combine(path, "src", "renamed.txt")));
        await Poll.Until(() => tree.Io.FindByPath("src/renamed.txt") == null);

        File.WriteAllText(Path.Combine(path, "src", "left.txt"), "x");
        await host.Send(id, new DeleteDirectory { RelativePath = "src" });
        Assert.False(Directory.Exists(Path.Combine(path, "src")));
        await Poll.Until(() => tree.Io.RootNodes.Count == 0);
    }

    [Fact]
    public async Task AddFile_OfAnExistingFile_IsRefusedAndKeepsIt()
    {
        var (host, id, path, tree) = await SubscribedRepoAsync();
        await using var _ = host;
        using var __ = tree;

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            host.Send(id, new AddFile { RelativePath = "src/old.txt", InitialContent = "new" }));

        Assert.Equal("old", File.ReadAllText(Path.Combine(path, "src", "old.txt")));
    }
}
