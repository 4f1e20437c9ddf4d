using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EvraNix.CSharp.Services;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using ExtractResult = EvraNix.CSharp.Services.SymbolExtractor.ExtractResult;

namespace EvraNix.Ide.Indexing;

/// <summary>
/// Runs one external extractor process per project and parses its stdout as JSON; a shared
/// semaphore caps how many extractors run at once across all callers.
/// </summary>
public class ExtractorRunner:IExtractorRunner
{
    private ILogger<ExtractorRunner> _log;
    private readonly ExtractorOptions _opts;
    private readonly SemaphoreSlim _gate;           // bounds concurrency

    public ExtractorRunner(IOptions<ExtractorOptions> options, ILogger<ExtractorRunner> log)
    {
        _log = log;
        _opts = options.Value;
        // A MaxConcurrency of zero or less still yields one slot, so extraction can never deadlock
        // on a zero-count gate.
        _gate = new SemaphoreSlim(Math.Max(1, options.Value.MaxConcurrency));
    }

    /// <summary>Run the toolchain-matched extractor for one project; return its JSON symbol payload.</summary>
    public async Task<ExtractResult> ExtractAsync(IndexProject cmd, CancellationToken ct = default)
    {
        // Resolved before taking a slot, so an unknown or misconfigured toolchain throws without
        // occupying the gate.
        var (exe, prefix) = ResolveLauncher(cmd.Toolchain);

        // Cancellation while waiting throws before the try, so Release is never called for a slot
        // that was not acquired.
        await _gate.WaitAsync(ct);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout token is linked to the caller's, so either the caller cancelling or
            // TimeoutSeconds elapsing ends the wait.
            timeout.CancelAfter(TimeSpan.FromSeconds(_opts.TimeoutSeconds));

            var psi = new ProcessStartInfo
            {
                FileName = exe,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The prefix must come first: for WSL it is "-e <linux path>", and the flags below
            // become the Linux extractor's own arguments.
            foreach (var a in prefix) psi.ArgumentList.Add(a);          // e.g. wsl.exe ... <linux path>
            psi.ArgumentList.Add("--project");  psi.ArgumentList.Add(cmd.ProjectPath);
            psi.ArgumentList.Add("--assembly"); psi.ArgumentList.Add(cmd.AssemblyPath);
            psi.ArgumentList.Add("--tfm");      psi.ArgumentList.Add(cmd.Tfm);
            psi.ArgumentList.Add("--config");   psi.ArgumentList.Add(cmd.Configuration);
            psi.ArgumentList.Add("--toolchain"); psi.ArgumentList.Add(cmd.Toolchain);

            using var proc = new Process { StartInfo = psi };
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            // Lines are appended without separators, so the JSON payload arrives rejoined across
            // line breaks; stderr keeps its line breaks for the error message.
            proc.OutputDataReceived += (_, e) => { if (e.Data != null) stdout.Append(e.Data); };
            proc.ErrorDataReceived  += (_, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };

            if (!proc.Start())
                throw new InvalidOperationException($"Failed to start extractor '{exe}'");
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // A cancelled wait kills the extractor before OperationCanceledException leaves, so
            // no process outlives its slot in the gate.
            try
            {
                await proc.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                proc.Kill(entireProcessTree: true);
                throw;
            }

            // Any non-zero exit is a failure, and the collected stderr is carried in the exception
            // message.
            if (proc.ExitCode != 0)
                throw new InvalidOperationException(
                    $"Extractor exited {proc.ExitCode} for {cmd.ProjectPath}: {stderr}");

            // A literal JSON null deserializes to null and is turned into an exception, so callers
            // never receive a null result.
            var result = JsonSerializer.Deserialize(
                             stdout.ToString(),
                             ExtractResultJsonContext.Default.ExtractResult)
                         ?? throw new InvalidOperationException(
                             $"Extractor returned empty/invalid JSON for {cmd.ProjectPath}");
            this._log.LogInformation("Extracted {Source} source + {Pkg} package groups for {Project}",result.SourceTypes.Count,result.PackageTypes.Count, cmd.ProjectPath);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Map a build toolchain to the extractor launch command. Platform-aware + pure (deterministic for
    /// tests): on a Windows daemon the `win` extractor is the native binary; the `linux` extractor runs
    /// in WSL — the ONE shell-out, invoked `wsl.exe -e <linux-path>` with the path passed as an argv
    /// element (no string-built command). It deliberately does NOT shell out to `dotnet.exe` for a
    /// linux build (a .exe can't originate on an Ubuntu daemon); on Ubuntu the "win" extractor is the
    /// dotnet.exe binary to be run elsewhere (a runtime concern, refused at run time).
    /// </summary>
    private (string FileName, IReadOnlyList<string> Prefix) ResolveLauncher(string toolchain)
        => ResolveLauncher(toolchain, _opts.WinExtractorPath, _opts.LinuxExtractorPath, OperatingSystem.IsWindows());

    /// <summary>
    /// Public and static so the platform decision can be exercised with an explicit onWindows flag
    /// instead of the host OS.
    /// </summary>
    public static (string FileName, IReadOnlyList<string> Prefix) ResolveLauncher(
        string toolchain, string winExtractorPath, string linuxExtractorPath, bool onWindows)
    {
        // Toolchain matching ignores case, so "WIN" and "Linux" are accepted.
        if (string.Equals(toolchain, "win", StringComparison.OrdinalIgnoreCase))
        {
            if (!onWindows)
                throw new InvalidOperationException(
                    "win-toolchain extraction requested on a non-Windows daemon — unsupported (a dotnet.exe build cannot originate on Ubuntu).");
            if (string.IsNullOrWhiteSpace(winExtractorPath))
                throw new InvalidOperationException("Indexing:WinExtractorPath is not configured (required for win-toolchain builds).");
            return (winExtractorPath, Array.Empty<string>());
        }

        if (string.Equals(toolchain, "linux", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(linuxExtractorPath))
                throw new InvalidOperationException("Indexing:LinuxExtractorPath is not configured (required for linux-toolchain builds).");
            if (onWindows)
                return ("wsl.exe", new[] { "-e", linuxExtractorPath });   // the linux ELF, run in WSL
            return (linuxExtractorPath, Array.Empty<string>());           // already on the Linux host
        }

        // Any other value, including empty, is rejected.
        throw new ArgumentException($"Unknown toolchain '{toolchain}' (expected 'win' or 'linux').");
    }
}
