/*
 * Chat tool that deletes one file from the repository file system after checking that it exists; a
 * missing path, a cancelled call or a failed delete all come back as text.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;

namespace EvraNix.Ide.Chat.Tools;

public class FileRemoveTool : AiToolBase
{
    public FileRemoveTool(IToolContext context) : base(context)
    {
    }

    [Description("Deletes a single file. Does not remove directories.")]
    public Task<string> file_remove(
        [Description("File path relative to the repository root")] string path,
        CancellationToken cancellationToken = default)
    {
        var fs = GetGitFileSystem();
        var gitPath = ResolveGitPath(path);

        if (!fs.FileExists(gitPath))
        {
            return Task.FromResult($"Error: File not found: {path}");
        }

        try
        {
            // Cancellation is checked only before the delete starts. Unlike the edit and write
            // tools, no change event follows the removal.
            cancellationToken.ThrowIfCancellationRequested();
            fs.DeleteFile(gitPath);
            return Task.FromResult($"Removed {path}");
        }
        catch (Exception ex)
        {
            return Task.FromResult($"Error removing file: {ex.Message}");
        }
    }

    public override AIFunction GetFunction() => AIFunctionFactory.Create(file_remove);
}
