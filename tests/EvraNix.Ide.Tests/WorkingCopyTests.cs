/*
 * These tests drive repository commands through IdeTestHost.Send against real repositories on
 * disk, then check the outcome with LibGit2Sharp, IGitOperations, the read model or event
 * subscriptions. CommittedRepoAsync builds a repository entirely through commands, while
 * ClonedRepoAsync clones a bare origin made by TestGit and registers it. Each test takes ownership
 * of the returned host with await using, so its state is disposed when the test ends.
 */
using EvraNix.EventAggregator;
using EvraNix.FileSystem;
using EvraNix.Ide.Chat;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;
using LibGit2Sharp;

namespace EvraNix.Ide.Tests;

public class WorkingCopyTests
{
    /// <summary>
    /// Shared commit template; tests vary it with a record "with" expression rather than mutating
    /// it.
    /// </summary>
    private static readonly CommitChanges Commit = new() { Message = "change", AuthorName = "Tester", AuthorEmail = "tester@example.com" };

    /// <summary>A created repository "work" whose first commit holds a.txt "one" and b.txt "b".</summary>
    private static async Task<(IdeTestHost Host, GitRepositoryId Id, string Path)> CommittedRepoAsync()
    {
        var host = await IdeTestHost.StartAsync();
        var id = await host.CreateRepositoryAsync("work");
        // The repository created under the name "work" is expected directly under host.Root.
        var path = Path.Combine(host.Root, "work");
        File.WriteAllText(Path.Combine(path, "a.txt"), "one");
        File.WriteAllText(Path.Combine(path, "b.txt"), "b");
        // The first commit is made through commands, so the history starts at one commit; later
        // tests count from there.
        await host.Send(id, new StageFiles { FilePaths = ["a.txt", "b.txt"] });
        await host.Send(id, Commit with { Message = "first" });
        return (host, id, path);
    }

    /// <summary>A clone of a bare origin (see <see cref="TestGit.MakeBare"/>) registered as "work".</summary>
    private static async Task<(IdeTestHost Host, GitRepositoryId Id, string Path, string Bare)> ClonedRepoAsync()
    {
        var host = await IdeTestHost.StartAsync();
        var bare = TestGit.MakeBare(host.Root);
        // The clone target "work" is relative to host.Root, matching the RelativePath registered
        // below.
        TestGit.Run(host.Root, "clone", "-q", bare, "work");
        var id = GitRepositoryId.New();
        await host.Send(id, new RegisterLocalRepository { Name = "work", RelativePath = "work" });
        return (host, id, Path.Combine(host.Root, "work"), bare);
    }

    private static string HeadOf(string path)
    {
        // Repository is disposable; "using" releases it once the head sha is read.
        using var repo = new Repository(path);
        return repo.Head.Tip.Sha;
    }

    [Fact]
    public async Task StageFiles_And_UnstageFiles_MoveAFileInAndOutOfTheIndex()
    {
        var (host, id, path) = await CommittedRepoAsync();
        await using var _ = host;
        File.WriteAllText(Path.Combine(path, "c.txt"), "new");
        var git = host.Get<IGitOperations>();

        await host.Send(id, new StageFiles { FilePaths = ["c.txt"] });
        // A newly staged file shows as Added.
        Assert.Equal(GitFileStatus.Added, Assert.Single((await git.GetChangesAsync(path)).StagedChanges).Status);

        await host.Send(id, new UnstageFiles { FilePaths = ["c.txt"] });
        var changes = await git.GetChangesAsync(path);
        Assert.Empty(changes.StagedChanges);
        // Unstaging a new file returns it to Untracked and leaves it on disk.
        Assert.Equal(GitFileStatus.Untracked, Assert.Single(changes.UnstagedChanges).Status);
    }

    [Fact]
    public async Task CommitChanges_CommitsTheIndexWithTheAuthor()
    {
        var (host, id, path) = await CommittedRepoAsync();
        await using var _ = host;
        File.WriteAllText(Path.Combine(path, "a.txt"), "two");
        await host.Send(id, new StageFiles { FilePaths = ["a.txt"] });

        await host.Send(id, Commit);

        using var repo = new Repository(path);
        // Worked count: the "first" commit plus this one gives 2.
        Assert.Equal(("change", "Tester", 2), (repo.Head.Tip.MessageShort, repo.Head.Tip.Author.Name, repo.Commits.Count()));
        // The commit consumed the whole index and left no other edits, so the working copy is
        // clean.
        Assert.False(repo.RetrieveStatus().IsDirty);
    }

    [Fact]
    public async Task RevertCommit_UndoesTheCommitInANewCommit()
    {
        var (host, id, path) = await CommittedRepoAsync();
        await using var _ = host;
        File.WriteAllText(Path.Combine(path, "a.txt"), "two");
        await host.Send(id, new StageFiles { FilePaths = ["a.txt"] });
        await host.Send(id, Commit);
        // The head is read before the revert, because the revert itself moves the head.
        var reverted = HeadOf(path);

        await host.Send(id, new RevertCommit { CommitHash = reverted });

        Assert.Equal("one", File.ReadAllText(Path.Combine(path, "a.txt")));
        using var repo = new Repository(path);
        // A revert adds a third commit instead of rewriting history.
        Assert.Equal(3, repo.Commits.Count());
        // A well-formed hash that names no commit makes Send throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Send(id, new RevertCommit { CommitHash = "0123456789abcdef0123456789abcdef01234567" }));
    }

    [Fact]
    public async Task DiscardChanges_RestoresGivenPathsThenEverything_AndBroadcastsEachFile()
    {
        var (host, id, path) = await CommittedRepoAsync();
        await using var _ = host;
        var changed = new List<string>();
        // The handler checks that every event belongs to this repository; the subscription ends
        // with the test.
        using var subscription = host.Get<IEventAggregatorPool>().Subscribe<GitFileContentChanged>(m =>
        {
            Assert.Equal(id, m.Path.RepositoryId);
            changed.Add(m.Path.Path);
        });
        File.WriteAllText(Path.Combine(path, "a.txt"), "changed");
        File.WriteAllText(Path.Combine(path, "b.txt"), "changed");
        File.WriteAllText(Path.Combine(path, "c.txt"), "untracked");

        // With explicit paths, only a.txt is restored and broadcast, and b.txt keeps its edit.
        await host.Send(id, new DiscardChanges { FilePaths = ["a.txt"] });
        Assert.Equal(["a.txt"], changed);
        Assert.Equal(("one", "changed"), (File.ReadAllText(Path.Combine(path, "a.txt")), File.ReadAllText(Path.Combine(path, "b.txt"))));

        changed.Clear();
        // With no paths, everything is discarded: b.txt is restored, untracked c.txt is deleted,
        // and both are broadcast. The already clean a.txt is not broadcast again.
        await host.Send(id, new DiscardChanges());
        // Broadcast order is not fixed, so the names are sorted before comparing.
        Assert.Equal(["b.txt", "c.txt"], changed.Order());
        Assert.Equal("b", File.ReadAllText(Path.Combine(path, "b.txt")));
        Assert.False(File.Exists(Path.Combine(path, "c.txt")));
    }

    [Fact]
    public async Task PushCommits_UpdatesTheOriginBranch()
    {
        var (host, id, path, bare) = await ClonedRepoAsync();
        await using var _ = host;
        File.WriteAllText(Path.Combine(path, "c.txt"), "pushed");
        await host.Send(id, new StageFiles { FilePaths = ["c.txt"] });
        await host.Send(id, Commit);

        // With no arguments, the current branch main is pushed to origin.
        await host.Send(id, new PushCommits());

        using var origin = new Repository(bare);
        Assert.Equal(HeadOf(path), origin.Branches["main"].Tip.Sha);
    }

    [Fact]
    public async Task FetchRepository_PullsNewOriginCommits_AndMarksSynced()
    {
        var (host, id, path, bare) = await ClonedRepoAsync();
        await using var _ = host;
        // seed is a working repository under host.Root used as a second writer that pushes to the
        // shared origin.
        var seed = Path.Combine(host.Root, "seed");
        var head = TestGit.Commit(seed, "third", "a.txt", "three");
        TestGit.Run(seed, "push", "-q", bare, "main");

        // Fetching must also advance the working copy, since a.txt is then read back as "three".
        await host.Send(id, new FetchRepository());

        var entity = host.Get<GitRepositoryReadModel>().GetById(id)!;
        // The read model records the synced status, the branch and the commit pushed from seed.
        Assert.Equal((GitRepoStatus.Synced, "main", head), (entity.Status, entity.CurrentBranch, entity.CurrentCommit));
        Assert.Equal("three", File.ReadAllText(Path.Combine(path, "a.txt")));
    }

    [Fact]
    public async Task CheckoutRepository_OfRemoteBranchTagLocalBranchAndMissingName()
    {
        var (host, id, path, _) = await ClonedRepoAsync();
        await using var __ = host;
        var seed = Path.Combine(host.Root, "seed");
        var model = host.Get<GitRepositoryReadModel>();

        // A branch name not yet local is resolved against the origin; its content is checked
        // through a.txt.
        await host.Send(id, new CheckoutRepository { BranchOrTag = "feature" });
        var entity = model.GetById(id)!;
        // This entity is read once and reused after later checkouts, so those assertions rely on
        // the read model updating the same instance in place.
        Assert.Equal(("feature", TestGit.Run(seed, "rev-parse", "feature")), (entity.CurrentBranch, entity.CurrentCommit));
        Assert.Equal("two", File.ReadAllText(Path.Combine(path, "a.txt")));

        // For a tag, CurrentBranch holds the tag name.
        await host.Send(id, new CheckoutRepository { BranchOrTag = "v1" });
        Assert.Equal(("v1", TestGit.Run(seed, "rev-parse", "v1")), (entity.CurrentBranch, entity.CurrentCommit));
        Assert.Equal("one", File.ReadAllText(Path.Combine(path, "a.txt")));

        await host.Send(id, new CheckoutRepository { BranchOrTag = "main" });
        Assert.Equal(("main", TestGit.Run(seed, "rev-parse", "main")), (entity.CurrentBranch, entity.CurrentCommit));

        // Unlike RevertCommit, an unknown name does not throw; the error is recorded on the entity
        // instead.
        await host.Send(id, new CheckoutRepository { BranchOrTag = "nope" });
        Assert.Equal((GitRepoStatus.Error, "Branch or tag 'nope' not found"), (entity.Status, entity.ErrorMessage));
    }
}
