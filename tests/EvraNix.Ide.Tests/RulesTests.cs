/*
 * These tests pin down the repository-storage and connection settings read from configuration,
 * credential encryption, id parsing and JSON, and the Git read operations. Settings tests build an
 * in-memory configuration through the Config helper, so an empty call models a missing key. The
 * Git test builds a bare origin with TestGit, clones it into a temporary root, makes a local
 * commit and edits, and then compares each IGitOperations result with that exact state. The root
 * is deleted in a finally block, so a failed assertion leaves no directories behind.
 */
using System.Security.Cryptography;
using System.Text.Json;
using EvraNix.Ide.Chat;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;
using EvraNix.Ide.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace EvraNix.Ide.Tests;

public class RulesTests
{
    /// <summary>
    /// A null value is allowed, and calling with no tuples yields an empty configuration for
    /// testing fallbacks.
    /// </summary>
    private static IConfiguration Config(params (string Key, string? Value)[] values) => new ConfigurationBuilder()
        .AddInMemoryCollection(values.Select(v => KeyValuePair.Create(v.Key, v.Value))).Build();

    [Fact]
    public void StoragePaths_AreTrimmedResolvedAndJoined()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var cwd = Directory.GetCurrentDirectory();

        // Worked input: entries are trimmed, the blank entry is dropped, "~" expands to the home
        // folder, "rel/dir" resolves against the current directory, the trailing slash of "/abs/"
        // is removed, and the results are joined with ';'.
        var paths = Config(("RepositoryStoragePaths", " ~/repos ; ;rel/dir;/abs/ ")).GetRepositoryStoragePaths();

        Assert.Equal($"{home}/repos;{cwd}/rel/dir;/abs", paths);
        // A missing key gives null rather than an empty string.
        Assert.Null(Config().GetRepositoryStoragePaths());
        var settings = new RepositoryStorageSettings(paths);
        // The first of the three base directories is used, so "x" lands at home/repos/x.
        Assert.Equal(Path.Combine(home, "repos", "x"), (string)settings.GetRepositoryPath("x"));
        // The blank entry dropped earlier does not count as a base directory.
        Assert.Equal(3, settings.BaseDirectories.Count);
    }

    [Fact]
    public void SecretAndConnectionSettings_FollowTheirFallbacks()
    {
        // A missing secret throws instead of falling back to a default.
        Assert.Throws<InvalidOperationException>(() => Config().GetCredentialSecret());
        Assert.Equal("s", Config(("CredentialSecret", "s")).GetCredentialSecret());

        Assert.Throws<InvalidOperationException>(() => Config().GetEventStoreConnection());
        // EventStore counts as configured when the key is present, even with an empty value, while
        // PostgreSQL below needs a non-empty value.
        Assert.True(Config(("EventStore", "")).IsEventStoreConfigured());
        Assert.False(Config().IsEventStoreConfigured());

        Assert.Throws<InvalidOperationException>(() => Config().GetPostgreSqlConnectionString());
        Assert.False(Config(("PostgreSQL", "")).IsPostgreSqlConfigured());
        Assert.True(Config(("PostgreSQL", "Host=x")).IsPostgreSqlConfigured());
    }

    [Fact]
    public void AesCredentialEncryption_RoundTripsOnlyWithItsSecret()
    {
        var aes = new AesCredentialEncryption("secret");
        // The plaintext holds a '|' and a non-ASCII letter, so both must survive the round trip.
        var first = aes.Encrypt("user|pässword");

        Assert.Equal("user|pässword", aes.Decrypt(first));
        // A fresh instance with the same secret decrypts, so the key depends on the secret and not
        // on per-instance state.
        Assert.Equal("user|pässword", new AesCredentialEncryption("secret").Decrypt(first));
        // Encrypting the same text twice must give different ciphertext.
        Assert.NotEqual(first, aes.Encrypt("user|pässword"));
        // A wrong secret may either throw CryptographicException or yield other text; both
        // outcomes pass.
        try { Assert.NotEqual("user|pässword", new AesCredentialEncryption("other").Decrypt(first)); }
        catch (CryptographicException) { }

        Assert.Throws<ArgumentException>(() => aes.Encrypt(""));
        Assert.Throws<ArgumentException>(() => aes.Decrypt(""));
        Assert.Throws<ArgumentException>(() => new AesCredentialEncryption(""));
        // A short payload that is not valid ciphertext must surface as CryptographicException, not
        // another exception type.
        Assert.Throws<CryptographicException>(() => aes.Decrypt(Convert.ToBase64String(new byte[8])));
    }

    [Fact]
    public void Ids_ParseValidText_RefuseInvalidText_AndRoundTripThroughJson()
    {
        var guid = Guid.NewGuid();
        var repo = new GitRepositoryId(guid);
        var chat = new ChatId(guid);
        // The file path itself contains a colon, so parsing must split only at the first colon
        // (see the Parse and JSON checks).
        var path = new GitPath(repo, "src/a:b.cs");

        Assert.Equal(repo, GitRepositoryId.Parse(guid.ToString()));
        // ChatId accepts an upper-case "CH-" prefix with a digits-only guid, yet serializes as
        // lower-case "ch-" with a hyphenated guid, and both forms round-trip.
        Assert.Equal(chat, ChatId.Parse($"CH-{guid:N}"));
        Assert.Equal(path, GitPath.Parse($"{guid}:src/a:b.cs"));
        Assert.False(GitRepositoryId.TryParse("nope", null, out _));
        Assert.False(ChatId.TryParse(guid.ToString(), null, out _));
        // Rejected in turn: empty text, an empty path after the colon, an empty id before it, and
        // an id that is not a guid.
        foreach (var bad in new[] { "", $"{guid}:", $":x", "nope:x" })
            Assert.False(GitPath.TryParse(bad, null, out _), bad);
        // Parse throws FormatException exactly where TryParse returns false.
        Assert.Throws<FormatException>(() => GitPath.Parse("x"));

        // Ids serialize as plain JSON strings, not objects.
        Assert.Equal($"\"{guid}\"", JsonSerializer.Serialize(repo));
        Assert.Equal($"\"ch-{guid}\"", JsonSerializer.Serialize(chat));
        Assert.Equal($"\"{guid}:src/a:b.cs\"", JsonSerializer.Serialize(path));
        Assert.Equal(repo, JsonSerializer.Deserialize<GitRepositoryId>(JsonSerializer.Serialize(repo)));
        Assert.Equal(chat, JsonSerializer.Deserialize<ChatId>(JsonSerializer.Serialize(chat)));
        Assert.Equal(path, JsonSerializer.Deserialize<GitPath>(JsonSerializer.Serialize(path)));
    }

    [Fact]
    public async Task GitOperations_ListRefsFilesStatusAndChanges()
    {
        var root = Directory.CreateTempSubdirectory("evranix-git-").FullName;
        try
        {
            var bare = TestGit.MakeBare(root);
            // A branch whose name contains "origin/" must still be listed with its full name.
            TestGit.Run(bare, "branch", "fix/origin/x", "main");
            var work = Path.Combine(root, "work");
            TestGit.Run(root, "clone", "-q", bare, work);
            // This commit is not pushed, which gives the unpushed count of 1 asserted below.
            TestGit.Commit(work, "local", "b.txt", "b");
            Directory.CreateDirectory(Path.Combine(work, "src"));
            // An untracked file inside a new directory plus an edit to tracked a.txt give one
            // untracked and one modified entry.
            File.WriteAllText(Path.Combine(work, "src", "new.cs"), "class A;");
            File.WriteAllText(Path.Combine(work, "a.txt"), "edited");
            var git = new GitOperations(NullLogger<GitOperations>.Instance);

            var refs = await git.ListRefsAsync(work);
            Assert.Equal(["main", "feature", "fix/origin/x"], refs.Branches);
            Assert.Equal(["v1"], refs.Tags);

            // The directory "src" is listed first and reported Unmodified even though it holds an
            // untracked file.
            var files = (await git.ListFilesAsync(work)).Files.Select(f => (f.FilePath, f.IsDirectory, f.Status));
            Assert.Equal([("src", true, GitFileStatus.Unmodified), ("a.txt", false, GitFileStatus.Modified),
                ("b.txt", false, GitFileStatus.Unmodified), ("src/new.cs", false, GitFileStatus.Untracked)], files);

            var status = (await git.GetStatusAsync(work))!;
            // Worked counts: a.txt modified, src/new.cs untracked, and the one local commit
            // unpushed.
            Assert.Equal(("main", 1, 1, 1), (status.Branch, status.ModifiedCount, status.UntrackedCount, status.UnpushedCommitCount));

            TestGit.Run(work, "add", "src/new.cs");
            File.WriteAllText(Path.Combine(work, "src", "new.cs"), "class B;");
            // new.cs was staged and then edited, so it must appear both as a staged Added change
            // and as an unstaged change.
            var changes = await git.GetChangesAsync(work);
            var staged = Assert.Single(changes.StagedChanges);
            Assert.Equal(("src/new.cs", GitFileStatus.Added), (staged.FilePath, staged.Status));
            Assert.Equal(["a.txt", "src/new.cs"], changes.UnstagedChanges.Select(c => c.FilePath).Order());
            // Staged, then edited again: index and workdir flags together.
            TestGit.Run(work, "add", "a.txt");
            File.WriteAllText(Path.Combine(work, "a.txt"), "edited twice");
            // When both index and workdir flags are set, a new file reports Added and a tracked
            // file reports Modified.
            Assert.Equal([("src", GitFileStatus.Unmodified), ("a.txt", GitFileStatus.Modified), ("b.txt", GitFileStatus.Unmodified),
                ("src/new.cs", GitFileStatus.Added)], (await git.ListFilesAsync(work)).Files.Select(f => (f.FilePath, f.Status)));

            // The temporary root is not a repository: these calls report failure or return null
            // instead of throwing.
            Assert.False((await git.ListFilesAsync(root)).Success);
            Assert.Null(await git.GetStatusAsync(root));
            Assert.False((await git.GetChangesAsync(root)).Success);
            // Port 1 on loopback refuses the connection, so the test fails fast and reports
            // Success false.
            Assert.False((await git.TestConnectionAsync("http://127.0.0.1:1/x.git")).Success);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
