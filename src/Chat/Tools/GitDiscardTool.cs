/*
 * Chat tool that discards uncommitted changes by sending DiscardChanges over the command bus. An
 * empty path list is the signal to discard everything, so "." maps to an empty list and the
 * explicit-path branch makes sure it never produces one by accident.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using Microsoft.Extensions.AI;
using EvraNix.FileSystem;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;

namespace EvraNix.Ide.Chat.Tools;

public class GitDiscardTool : AiToolBase
{
    public GitDiscardTool(IToolContext context) : base(context)
    {
    }

    [Description("Discards uncommitted changes by restoring files from HEAD. Use '.' to discard all changes, or provide comma-separated relative paths.")]
    public async Task<string> git_discard(
        [Description("Comma-separated file paths relative to repository root, or '.' for all")] string paths,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var commandBus = Context.GetContext<MicroPlumberd.ICommandBus>(ToolContextKeys.CommandBus)
                ?? throw new InvalidOperationException("CommandBus not available");
            var repositoryId = Context.GetContext<GitRepositoryId>(ToolContextKeys.RepositoryId);

            ImmutableArray<RelativePath> filePaths;

            // Because the input is trimmed, " . " also means all changes.
            if (paths.Trim() == ".")
            {
                filePaths = ImmutableArray<RelativePath>.Empty;
            }
            else
            {
                var parts = paths.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // No path left must not reach DiscardChanges, which reads an empty list as "all".
                if (parts.Length == 0)
                    return "Error: No paths given. Use '.' to discard all changes.";
                // Every path is checked before anything is sent; the first invalid one aborts with
                // its error and no file is restored.
                foreach (var part in parts)
                {
                    var (valid, _, error) = ResolvePath(part);
                    if (!valid) return error;
                }
                // The paths are sent as typed after trimming, not in the form ResolvePath
                // produced.
                filePaths = parts.Select(p => (RelativePath)p).ToImmutableArray();
            }

            // Success is reported once SendAsync returns; a failure shows up only as an exception,
            // which is caught below.
            await commandBus.SendAsync(repositoryId, new DiscardChanges
            {
                FilePaths = filePaths
            });

            // An empty list here can only come from ".", because an input with only commas is
            // refused above.
            return filePaths.Length == 0
                ? "Discarded all uncommitted changes."
                : $"Discarded changes in {filePaths.Length} file(s).";
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    public override AIFunction GetFunction() => AIFunctionFactory.Create(git_discard);
}
