/*
 * Chat tool that lists the direct subdirectories, then the files, of a repository directory, one
 * entry per line, with file sizes in bytes. Each output path is the input path joined to the
 * entry's name, so it reads as relative to the repository root.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using EvraNix.FileSystem;

namespace EvraNix.Ide.Chat.Tools;

public class FileListTool : AiToolBase
{
    public FileListTool(IToolContext context) : base(context)
    {
    }

    [Description("Lists immediate children (files with sizes, directories) of a directory. Non-recursive.")]
    public Task<string> file_list(
        [Description("Directory path relative to the repository root. Empty or '.' for root.")] string path = "",
        CancellationToken cancellationToken = default)
    {
        // Blank input and "." both mean the root; normalizing them to empty lets the code below
        // treat the root in one way.
        if (string.IsNullOrWhiteSpace(path) || path == ".")
            path = string.Empty;

        var fs = GetGitFileSystem();
        var gitPath = ResolveGitPath(path);

        // The root is not checked for existence, only named subdirectories are.
        if (path.Length > 0 && !fs.DirectoryExists(gitPath))
        {
            return Task.FromResult($"Error: Directory not found: {path}");
        }

        try
        {
            var entries = new List<string>();

            foreach (var dir in fs.GetDirectories(gitPath))
            {
                // Cancellation is checked for each entry inside the try block, so a cancelled
                // listing comes back as an error string.
                cancellationToken.ThrowIfCancellationRequested();
                var dirName = Path.GetFileName(dir);
                var relativePath = string.IsNullOrEmpty(path) ? dirName : $"{path}/{dirName}";
                entries.Add($"[DIR]  {relativePath}");
            }

            foreach (var file in fs.GetFiles(gitPath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fileName = Path.GetFileName(file);
                var relativePath = string.IsNullOrEmpty(path) ? fileName : $"{path}/{fileName}";
                // The size is read with FileInfo on the path returned by GetFiles, so it comes
                // from the disk rather than through the repository file system.
                var info = new FileInfo(file);
                entries.Add($"[FILE] {relativePath} ({info.Length} bytes)");
            }

            if (entries.Count == 0)
            {
                return Task.FromResult($"Directory is empty: {(string.IsNullOrEmpty(path) ? "(root)" : path)}");
            }

            return Task.FromResult(string.Join("\n", entries));
        }
        catch (Exception ex)
        {
            return Task.FromResult($"Error listing directory: {ex.Message}");
        }
    }

    public override AIFunction GetFunction() => AIFunctionFactory.Create(file_list);
}
