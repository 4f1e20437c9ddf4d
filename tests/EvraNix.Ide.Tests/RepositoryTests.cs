/*
 * These tests drive the repository lifecycle commands through the test host and check the result
 * in GitRepositoryReadModel and on disk. The commands are create, rename, update credentials,
 * delete, register local and clone. The read model is read right after each awaited Send, so these
 * tests need it up to date by then. Refused commands are expected to throw and leave no entry or
 * change behind. The clone test serves a bare repository over HTTP from a local script, on a free
 * loopback port found with a short-lived TcpListener.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;

namespace EvraNix.Ide.Tests;

public class RepositoryTests
{
    [Fact]
    public async Task CreateRepository_ShowsLocalRepositoryInReadModel()
    {
        await using var host = await IdeTestHost.StartAsync();
        var id = await host.CreateRepositoryAsync("alpha");

        // No polling is used: the read model must reflect the create once Send returns.
        var entity = host.Get<GitRepositoryReadModel>().GetById(id);
        Assert.NotNull(entity);
        Assert.Equal(GitRepoStatus.Local, entity.Status);
        // A created repository's LocalPath is the storage root joined with its name, and the
        // folder holds a .git folder.
        Assert.Equal(Path.Combine(host.Root, "alpha"), (string?)entity.LocalPath);
        Assert.True(Directory.Exists(Path.Combine(host.Root, "alpha", ".git")));
    }

    [Fact]
    public async Task RenameRepository_ChangesNameAndLocalPath()
    {
        await using var host = await IdeTestHost.StartAsync();
        var id = await host.CreateRepositoryAsync("alpha");

        await host.Send(id, new RenameRepository { NewName = "beta" });

        var entity = host.Get<GitRepositoryReadModel>().GetById(id)!;
        Assert.Equal("beta", entity.Name);
        // Renaming also moves LocalPath to the new name under the root.
        Assert.Equal(Path.Combine(host.Root, "beta"), (string?)entity.LocalPath);
    }

    [Fact]
    public async Task UpdateRepositoryCredentials_ShowsNewCredentials()
    {
        await using var host = await IdeTestHost.StartAsync();
        var id = await host.CreateRepositoryAsync("alpha");

        await host.Send(id, new UpdateRepositoryCredentials { AuthType = GitAuthType.Https, EncryptedCredentials = "cipher" });

        var entity = host.Get<GitRepositoryReadModel>().GetById(id)!;
        Assert.Equal(GitAuthType.Https, entity.AuthType);
        // The encrypted credentials are stored exactly as sent.
        Assert.Equal("cipher", entity.EncryptedCredentials);
    }

    [Fact]
    public async Task DeleteRepository_HidesItFromGetById()
    {
        await using var host = await IdeTestHost.StartAsync();
        var id = await host.CreateRepositoryAsync("alpha");

        await host.Send(id, new DeleteRepository());

        // After delete, GetById returns null for that id.
        Assert.Null(host.Get<GitRepositoryReadModel>().GetById(id));
    }

    [Fact]
    public async Task RegisterLocalRepository_NeedsAnExistingFolder()
    {
        await using var host = await IdeTestHost.StartAsync();
        var missing = GitRepositoryId.New();
        // The folder does not exist yet, so registration is refused and no entry is created.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            host.Send(missing, new RegisterLocalRepository { Name = "gamma", RelativePath = "group/gamma" }));
        Assert.Null(host.Get<GitRepositoryReadModel>().GetById(missing));

        Directory.CreateDirectory(Path.Combine(host.Root, "group", "gamma"));
        var id = GitRepositoryId.New();
        await host.Send(id, new RegisterLocalRepository { Name = "gamma", RelativePath = "group/gamma" });

        var entity = host.Get<GitRepositoryReadModel>().GetById(id)!;
        Assert.Equal(GitRepoStatus.Local, entity.Status);
        Assert.Equal(Path.Combine(host.Root, "group", "gamma"), (string?)entity.LocalPath);
    }

    [Fact]
    public async Task RegisterLocalRepository_FindsFolderUnderSecondRoot()
    {
        var roots = Directory.CreateTempSubdirectory("evranix-roots-").FullName;
        Directory.CreateDirectory(Path.Combine(roots, "two", "other"));
        // The storage paths setting lists roots separated by ';'. The first root is never created,
        // so the folder can only be found under the second.
        await using var host = await IdeTestHost.StartAsync(new()
        {
            [IdeConfigurationExtensions.RepositoryStoragePathsKey] = $"{Path.Combine(roots, "one")};{Path.Combine(roots, "two")}"
        });

        var id = GitRepositoryId.New();
        await host.Send(id, new RegisterLocalRepository { Name = "other", RelativePath = "other" });

        Assert.Equal(Path.Combine(roots, "two", "other"), (string?)host.Get<GitRepositoryReadModel>().GetById(id)?.LocalPath);
        Directory.Delete(roots, recursive: true);
    }

    [Fact]
    public async Task SecondAggregateWithTheSameId_IsRefused()
    {
        await using var host = await IdeTestHost.StartAsync();
        var id = await host.CreateRepositoryAsync("alpha");

        // A second create with an existing id is refused and keeps the first name.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Send(id, new CreateRepository { Name = "other" }));

        Assert.Equal("alpha", host.Get<GitRepositoryReadModel>().GetById(id)!.Name);
    }

    [Fact]
    public async Task CommandsWithInvalidFields_AreRefusedWithTheAttributeMessage()
    {
        await using var host = await IdeTestHost.StartAsync();
        var id = await host.CreateRepositoryAsync("alpha");

        // A CommitChanges without a message fails validation with the attribute's text.
        var commit = await Assert.ThrowsAsync<ValidationException>(() =>
            host.Send(id, new CommitChanges { AuthorName = "Tester", AuthorEmail = "tester@example.com" }));
        Assert.Equal("Commit message is required", commit.Message);

        var cloneId = GitRepositoryId.New();
        // This URL does not pass the format check, so no aggregate is created for cloneId.
        var clone = await Assert.ThrowsAsync<ValidationException>(() =>
            host.Send(cloneId, new CloneRepository { Name = "beta", RepositoryUrl = "git@example.com:x.git" }));
        Assert.Equal("Invalid repository URL format", clone.Message);
        Assert.Null(host.Get<GitRepositoryReadModel>().GetById(cloneId));
    }

    [Fact]
    public async Task CloneRepository_OverHttp_IsSyncedWithBranchAndCommit()
    {
        await using var host = await IdeTestHost.StartAsync();
        var served = Path.Combine(host.Root, "served");
        Directory.CreateDirectory(served);
        // Creates the bare repository x.git inside served; the head of its main branch is read as
        // the commit the clone must report.
        TestGit.MakeBare(served, "x.git");
        var head = TestGit.Run(served, "--git-dir=x.git", "rev-parse", "main");

        // Port 0 lets the system pick a free port. The listener is stopped at once so the server
        // script can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var serve = Path.Combine(RepoRoot(), "stubs", "git-http", "serve");
        // The script serves the served folder over HTTP on the chosen port.
        using var server = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { serve, served, port.ToString() } })!;
        try
        {
            // Waits until the server accepts TCP connections before cloning.
            await Poll.Until(() =>
            {
                try { using var client = new TcpClient("127.0.0.1", port); return true; }
                catch (SocketException) { return false; }
            });
            var model = host.Get<GitRepositoryReadModel>();

            var id = GitRepositoryId.New();
            await host.Send(id, new CloneRepository { Name = "cloned", RepositoryUrl = $"http://127.0.0.1:{port}/x.git" });
            var entity = model.GetById(id)!;
            // A good clone is Synced on main at the served head commit.
            Assert.Equal((GitRepoStatus.Synced, "main", head), (entity.Status, entity.CurrentBranch, entity.CurrentCommit));
            // The checkout must contain a.txt with the text one from the served repository.
            Assert.Equal("one", File.ReadAllText(Path.Combine(host.Root, "cloned", "a.txt")));

            var failed = GitRepositoryId.New();
            // Cloning a missing repository does not throw. It records an Error status with a
            // non-empty message.
            await host.Send(failed, new CloneRepository { Name = "missing", RepositoryUrl = $"http://127.0.0.1:{port}/missing.git" });
            Assert.Equal(GitRepoStatus.Error, model.GetById(failed)!.Status);
            Assert.False(string.IsNullOrEmpty(model.GetById(failed)!.ErrorMessage));
        }
        finally
        {
            // The server is killed and awaited, so the process has exited before the host is
            // disposed.
            server.Kill();
            server.WaitForExit();
        }
    }

    /// <summary>
    /// Walks up from the test output folder until it finds the folder that holds EvraNix.Ide.slnx.
    /// </summary>
    private static string RepoRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "EvraNix.Ide.slnx")))
            dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
