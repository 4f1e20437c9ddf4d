using System.Diagnostics;

namespace EvraNix.Ide.Tests;

/// <summary>Git command line for test set-up.</summary>
internal static class TestGit
{
    public static string Run(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in (string[])["-c", "user.name=Tester", "-c", "user.email=tester@example.com", .. args])
            psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"git {string.Join(' ', args)}: {error.Result}");
        return output.Trim();
    }

    /// <summary>
    /// Makes in <paramref name="root"/> a working copy "seed" (main: a.txt "one", tag v1; feature:
    /// a.txt "two"), its bare copy <paramref name="bareName"/>, and returns the bare path.
    /// </summary>
    public static string MakeBare(string root, string bareName = "origin.git")
    {
        var seed = Path.Combine(root, "seed");
        Directory.CreateDirectory(seed);
        Run(seed, "init", "-q", "-b", "main");
        Commit(seed, "first", "a.txt", "one");
        Run(seed, "tag", "v1");
        Run(seed, "checkout", "-q", "-b", "feature");
        Commit(seed, "second", "a.txt", "two");
        Run(seed, "checkout", "-q", "main");
        var bare = Path.Combine(root, bareName);
        Run(root, "clone", "-q", "--bare", seed, bare);
        return bare;
    }

    /// <summary>Writes the file, commits it and returns the new commit's hash.</summary>
    public static string Commit(string dir, string message, string file, string text)
    {
        File.WriteAllText(Path.Combine(dir, file), text);
        Run(dir, "add", file);
        Run(dir, "commit", "-q", "-m", message);
        return Run(dir, "rev-parse", "HEAD");
    }
}
