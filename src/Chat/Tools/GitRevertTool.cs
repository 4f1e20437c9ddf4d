/*
 * Chat tool that sends a RevertCommit command for the current repository over the command bus,
 * passing the given hash unchanged, and returns the outcome as text.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;

namespace EvraNix.Ide.Chat.Tools;

public class GitRevertTool : AiToolBase
{
    public GitRevertTool(IToolContext context) : base(context)
    {
    }

    [Description("Reverts a commit by creating a new undo commit. Use git_log to find commit hashes.")]
    public async Task<string> git_revert(
        [Description("Full or short commit hash to revert")] string commitHash,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var commandBus = Context.GetContext<MicroPlumberd.ICommandBus>(ToolContextKeys.CommandBus)
                ?? throw new InvalidOperationException("CommandBus not available");
            var repositoryId = Context.GetContext<GitRepositoryId>(ToolContextKeys.RepositoryId);

            // The hash is not checked here; a rejection shows up only as an exception from the
            // send, which is returned as an "Error:" string.
            await commandBus.SendAsync(repositoryId, new RevertCommit { CommitHash = commitHash });
            return $"Reverted commit {commitHash}.";
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    public override AIFunction GetFunction() => AIFunctionFactory.Create(git_revert);
}
