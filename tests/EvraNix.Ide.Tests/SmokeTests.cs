using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;

namespace EvraNix.Ide.Tests;

public class SmokeTests
{
    [Fact]
    public async Task CreateRepository_ShowsLocalRepositoryInReadModel()
    {
        await using var host = await IdeTestHost.StartAsync();
        var id = await host.CreateRepositoryAsync("alpha");

        var entity = host.Get<GitRepositoryReadModel>().GetById(id);
        Assert.NotNull(entity);
        Assert.Equal(GitRepoStatus.Local, entity.Status);
        Assert.Equal(Path.Combine(host.Root, "alpha"), (string?)entity.LocalPath);
        Assert.True(Directory.Exists(Path.Combine(host.Root, "alpha", ".git")));
    }
}
