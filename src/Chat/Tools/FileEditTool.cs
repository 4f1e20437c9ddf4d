/*
 * Chat tool that replaces one exact text fragment in a repository file and then broadcasts a
 * file-changed event. The fragment must occur exactly once, as counted by CountOccurrences;
 * otherwise nothing is written and the count is reported so the caller can widen the fragment. The
 * event is sent only after the write has completed.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using EvraNix.EventAggregator;

namespace EvraNix.Ide.Chat.Tools;

public class FileEditTool : AiToolBase
{
    public FileEditTool(IToolContext context) : base(context)
    {
    }

    [Description("Replaces a unique text fragment in a file. Fails if oldText is not found or appears more than once.")]
    public async Task<string> file_edit(
        [Description("File path relative to the repository root")] string path,
        [Description("Exact text to find — must appear exactly once in the file")] string oldText,
        [Description("Replacement text")] string newText,
        CancellationToken cancellationToken = default)
    {
        var fs = GetGitFileSystem();
        var gitPath = ResolveGitPath(path);

        if (!fs.FileExists(gitPath))
        {
            return $"Error: File not found: {path}";
        }

        // An empty oldText would also keep CountOccurrences looping forever, because IndexOf finds
        // an empty pattern at the current index and the index never advances.
        if (string.IsNullOrEmpty(oldText))
        {
            return "Error: oldText cannot be empty";
        }

        try
        {
            var content = await fs.ReadAllTextAsync(gitPath, cancellationToken);

            var occurrences = CountOccurrences(content, oldText);
            if (occurrences == 0)
            {
                return $"Error: Text not found in {path}. Ensure oldText matches exactly including whitespace.";
            }

            if (occurrences > 1)
            {
                return $"Error: Text appears {occurrences} times in {path}. Provide more surrounding context to make it unique.";
            }

            // Because the count is exactly one, Replace changes only that single place.
            var newContent = content.Replace(oldText, newText);
            await fs.WriteAllTextAsync(gitPath, newContent, cancellationToken);

            NotifyFileModified(gitPath);

            return $"Replaced text in {path}";
        }
        catch (Exception ex)
        {
            return $"Error editing file: {ex.Message}";
        }
    }

    /// <summary>
    /// Counts non-overlapping ordinal matches, resuming the search after each match, so "aa" in
    /// "aaa" counts once.
    /// </summary>
    private static int CountOccurrences(string text, string pattern)
    {
        var count = 0;
        var index = 0;
        while ((index = text.IndexOf(pattern, index, StringComparison.Ordinal)) != -1)
        {
            count++;
            index += pattern.Length;
        }
        return count;
    }

    /// <summary>
    /// If no event aggregator pool is registered, the edit still counts as done and no event is
    /// sent.
    /// </summary>
    private void NotifyFileModified(Repositories.GitPath gitPath)
    {
        var pool = Context.GetContext<IEventAggregatorPool>(ToolContextKeys.EventAggregatorPool);
        pool?.Broadcast(new GitFileContentChanged { Path = gitPath });
    }

    public override AIFunction GetFunction() => AIFunctionFactory.Create(file_edit);
}
