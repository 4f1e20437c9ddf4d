/*
 * Chat tool that stages files by sending a StageFiles command for the current repository over the
 * command bus. "." expands to the current unstaged changes listed by the git operations service;
 * any other input is a comma-separated list that is checked path by path and sent as given. Any
 * exception, including a missing service, becomes an "Error:" string.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using Microsoft.Extensions.AI;
using EvraNix.FileSystem;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;

namespace EvraNix.Ide.Chat.Tools;

public class GitAddTool : AiToolBase
{
    public GitAddTool(IToolContext context) : base(context)
    {
    }

    [Description("Stages files for commit. Use '.' to stage all changes, or provide comma-separated relative paths.")]
    public async Task<string> git_add(
        [Description("Comma-separated file paths relative to repository root, or '.' for all")] string paths,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var commandBus = Context.GetContext<MicroPlumberd.ICommandBus>(ToolContextKeys.CommandBus)
                ?? throw new InvalidOperationException("CommandBus not available");
            var repositoryId = Context.GetContext<GitRepositoryId>(ToolContextKeys.RepositoryId);

            ImmutableArray<RelativePath> filePaths;

            // For ".", only entries in UnstagedChanges are staged; if there are none, no command
            // is sent.
            if (paths.Trim() == ".")
            {
                var gitOps = Context.GetContext<IGitOperations>(ToolContextKeys.GitOperations);
                if (gitOps == null) throw new InvalidOperationException("GitOperations not available");
                var repoPath = GetRepositoryRoot();
                var changes = await gitOps.GetChangesAsync(repoPath, cancellationToken);
                if (!changes.Success) return $"Error: {changes.ErrorMessage}";
                filePaths = changes.UnstagedChanges.Select(c => (RelativePath)c.FilePath).ToImmutableArray();
                if (filePaths.Length == 0) return "No unstaged changes to stage.";
            }
            else
            {
                // Each entry is trimmed and empty entries are dropped, so "a.cs, ,b.cs" yields two
                // paths.
                var parts = paths.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var part in parts)
                {
                    // Checking stops at the first path ResolvePath rejects and returns its error,
                    // so nothing is staged when any path is invalid.
                    var (valid, _, error) = ResolvePath(part);
                    if (!valid) return error;
                }
                filePaths = parts.Select(p => (RelativePath)p).ToImmutableArray();
            }

            await commandBus.SendAsync(repositoryId, new StageFiles
            {
                FilePaths = filePaths
            });

            // The count is the number of paths sent, not a confirmation from git of what was
            // staged.
            return $"Staged {filePaths.Length} file(s).";
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    public override AIFunction GetFunction() => AIFunctionFactory.Create(git_add);
}
