/*
 * Chat tool that writes the full content to a repository file, creating parent directories first,
 * then broadcasts a file-changed event. There is no existence check, so new files are created and
 * existing content is replaced.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using EvraNix.EventAggregator;

namespace EvraNix.Ide.Chat.Tools;

public class FileWriteTool : AiToolBase
{
    public FileWriteTool(IToolContext context) : base(context)
    {
    }

    [Description("Writes content to a file, creating parent directories if they don't exist. Overwrites existing files.")]
    public async Task<string> file_write(
        [Description("File path relative to the repository root (e.g. 'src/NewFile.cs')")] string path,
        [Description("Full file content to write")] string content,
        CancellationToken cancellationToken = default)
    {
        var fs = GetGitFileSystem();
        var gitPath = ResolveGitPath(path);

        try
        {
            // The parent directory is created before the write, so a path into a folder that does
            // not exist yet still succeeds.
            fs.EnsureParentDirectory(gitPath);
            await fs.WriteAllTextAsync(gitPath, content, cancellationToken);

            NotifyFileModified(gitPath);

            // The reported count is the number of characters in the string, not the number of
            // bytes written.
            return $"Written {content.Length} characters to {path}";
        }
        catch (Exception ex)
        {
            return $"Error writing file: {ex.Message}";
        }
    }

    private void NotifyFileModified(Repositories.GitPath gitPath)
    {
        var pool = Context.GetContext<IEventAggregatorPool>(ToolContextKeys.EventAggregatorPool);
        pool?.Broadcast(new GitFileContentChanged { Path = gitPath });
    }

    public override AIFunction GetFunction() => AIFunctionFactory.Create(file_write);
}
