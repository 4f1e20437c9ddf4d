/*
 * Lets the model build a project: it checks that the path ends in .csproj and exists in the
 * repository's git file system, then runs dotnet build with --no-restore on the resolved project
 * path. Problems are returned as text rather than thrown, and output is formatted by the restore
 * tool's helper.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using EvraNix.Build.DotNet;

namespace EvraNix.Ide.Chat.Tools;

/// <summary>
/// Builds a .csproj via dotnet build with --no-restore.
/// </summary>
public class BuildCsprojTool : AiToolBase
{
    public BuildCsprojTool(IToolContext context) : base(context) { }

    [Description("Runs 'dotnet build --no-restore' on a .csproj file. Call restore_csproj first if packages changed. Returns compiler output with errors/warnings.")]
    public async Task<string> build_csproj(
        [Description("Path to a .csproj file relative to the repository root")] string path,
        CancellationToken cancellationToken = default)
    {
        // The extension check ignores case, so "App.CSPROJ" is accepted.
        if (!path.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
            return "Error: path must point to a .csproj file";

        var fs = GetGitFileSystem();
        var gitPath = ResolveGitPath(path);

        if (!fs.FileExists(gitPath))
            return $"Error: File not found: {path}";

        // Only the middle value of the resolved tuple, the on-disk project path, is passed to the
        // CLI.
        var (_, projectPath, _) = ResolvePath(path);

        var result = await new DotNetCli().BuildAsync(projectPath, "--no-restore", cancellationToken);

        return RestoreCsprojTool.FormatResult("dotnet build", result);
    }

    /// <summary>
    /// AIFunctionFactory derives the tool's name and descriptions from the method and its
    /// Description attributes.
    /// </summary>
    public override AIFunction GetFunction() => AIFunctionFactory.Create(build_csproj);
}
