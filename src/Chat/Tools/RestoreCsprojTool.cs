/*
 * Chat tool that runs dotnet restore on a project file in the repository and returns the formatted
 * output. The path must end in .csproj and must exist according to the git file system. Only then
 * is it turned into a full OS path and handed to DotNetCli.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using EvraNix.Build.DotNet;

namespace EvraNix.Ide.Chat.Tools;

public class RestoreCsprojTool : AiToolBase
{
    public RestoreCsprojTool(IToolContext context) : base(context)
    {
    }

    [Description("Runs 'dotnet restore' on a .csproj file. Returns stdout/stderr and exit code.")]
    public async Task<string> restore_csproj(
        [Description("Path to a .csproj file relative to the repository root")]
        string path,
        CancellationToken cancellationToken = default)
    {
        if (!path.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
        {
            return "Error: path must point to a .csproj file";
        }

        var fs = GetGitFileSystem();
        var gitPath = ResolveGitPath(path);
        if (!fs.FileExists(gitPath))
        {
            return $"Error: File not found: {path}";
        }

        var (_, fullPath, _) = ResolvePath(path);

        var result = await new DotNetCli().RestoreAsync(fullPath, cancellationToken);

        return FormatResult("dotnet restore", result);
    }

    /// <summary>
    /// Builds the reply text, turning empty Output into '(no output)' and adding stderr under
    /// 'STDERR:' only on failure with non-empty Error. Example: exit 1, empty output and stderr 'x'
    /// give 'dotnet restore failed (exit 1):\n(no output)\nSTDERR:\nx'.
    /// </summary>
    internal static string FormatResult(string command, DotNetCliResult result)
    {
        var output = result.Output.Length > 0 ? result.Output : "(no output)";
        if (result.Success)
        {
            return $"{command} succeeded (exit 0):\n{output}";
        }

        var details = result.Error.Length > 0 ? $"{output}\nSTDERR:\n{result.Error}" : output;
        return $"{command} failed (exit {result.ExitCode}):\n{details}";
    }

    public override AIFunction GetFunction()
    {
        return AIFunctionFactory.Create(restore_csproj);
    }
}
