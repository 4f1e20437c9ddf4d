/*
 * Chat tool that reports git status to the model as plain text. It takes IGitOperations and the
 * repository root from the tool context, reads the status and then the change list, and writes
 * branch, short commit and unpushed count. It then lists each staged and unstaged file with a
 * one-character status code. Every exception, cancellation included, is caught and returned as an
 * 'Error: ' string, so the caller gets text instead of a throw.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;

namespace EvraNix.Ide.Chat.Tools;

public class GitStatusTool : AiToolBase
{
    public GitStatusTool(IToolContext context) : base(context)
    {
    }

    /// <summary>
    /// AIFunctionFactory takes the function name from the method name and the description from this
    /// attribute, so both are what the model sees.
    /// </summary>
    [Description("Shows repository status: current branch, staged/unstaged changes, and unpushed commits.")]
    public async Task<string> git_status(CancellationToken cancellationToken = default)
    {
        try
        {
            var gitOps = Context.GetContext<Git.IGitOperations>(ToolContextKeys.GitOperations)
                ?? throw new InvalidOperationException("GitOperations not available");

            var repoRoot = GetRepositoryRoot();
            var status = await gitOps.GetStatusAsync(repoRoot, cancellationToken);

            // A null status stops before the change list is fetched.
            if (status == null)
            {
                return "Error: Could not retrieve repository status.";
            }

            var changes = await gitOps.GetChangesAsync(repoRoot, cancellationToken);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Branch: {status.Branch}");
            sb.AppendLine($"Commit: {status.ShortCommit}");

            if (status.HasUnpushedCommits)
            {
                sb.AppendLine($"Unpushed commits: {status.UnpushedCommitCount}");
            }

            // When the change query fails, the staged and unstaged sections are left out and the
            // reply still carries branch and commit.
            if (changes.Success)
            {
                sb.AppendLine($"Staged: {changes.StagedChanges.Count} file(s)");
                foreach (var change in changes.StagedChanges)
                {
                    // Example line: two spaces, the code, a space and the path, as in '  M
                    // src/App.cs'.
                    sb.AppendLine($"  {GetStatusChar(change.Status)} {change.FilePath}");
                }

                sb.AppendLine($"Unstaged: {changes.UnstagedChanges.Count} file(s)");
                foreach (var change in changes.UnstagedChanges)
                {
                    sb.AppendLine($"  {GetStatusChar(change.Status)} {change.FilePath}");
                }
            }

            return sb.ToString();
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    private static char GetStatusChar(Git.GitFileStatus status)
    {
        // Unmodified, Ignored and any unlisted value fall to the default and print as a space.
        return status switch
        {
            Git.GitFileStatus.Modified => 'M',
            Git.GitFileStatus.Added => 'A',
            Git.GitFileStatus.Deleted => 'D',
            Git.GitFileStatus.Untracked => '?',
            Git.GitFileStatus.Renamed => 'R',
            Git.GitFileStatus.Conflicted => '!',
            _ => ' '
        };
    }

    public override AIFunction GetFunction()
    {
        return AIFunctionFactory.Create(git_status);
    }
}
