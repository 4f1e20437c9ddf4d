/*
 * Chat tool that returns the full text of a repository file, or an error string if the file is
 * missing or the read fails. Unlike the edit and write tools, it sends no change event.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;

namespace EvraNix.Ide.Chat.Tools;

public class FileReadTool : AiToolBase
{
    public FileReadTool(IToolContext context) : base(context)
    {
    }

    [Description("Returns the full text content of a file. Path is relative to the repository root.")]
    public async Task<string> file_read(
        [Description("File path relative to the repository root (e.g. 'src/Program.cs')")] string path,
        CancellationToken cancellationToken = default)
    {
        var fs = GetGitFileSystem();
        var gitPath = ResolveGitPath(path);

        if (!fs.FileExists(gitPath))
        {
            return $"Error: File not found: {path}";
        }

        try
        {
            // The content is returned as it is, with no line numbers and no size limit.
            return await fs.ReadAllTextAsync(gitPath, cancellationToken);
        }
        catch (Exception ex)
        {
            return $"Error reading file: {ex.Message}";
        }
    }

    public override AIFunction GetFunction() => AIFunctionFactory.Create(file_read);
}
