/*
 * Chat tool that sends FetchRepository for the current repository over the command bus and reports
 * success when the send completes without an exception; any exception becomes an "Error:" string.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;

namespace EvraNix.Ide.Chat.Tools;

public class GitPullTool : AiToolBase
{
    public GitPullTool(IToolContext context) : base(context)
    {
    }

    [Description("Pulls latest changes from the remote repository.")]
    public async Task<string> git_pull(CancellationToken cancellationToken = default)
    {
        try
        {
            var commandBus = Context.GetContext<MicroPlumberd.ICommandBus>(ToolContextKeys.CommandBus)
                ?? throw new InvalidOperationException("CommandBus not available");
            var repositoryId = Context.GetContext<GitRepositoryId>(ToolContextKeys.RepositoryId);

            await commandBus.SendAsync(repositoryId, new FetchRepository());
            // The reply is fixed text; nothing from the fetch itself is returned.
            return "Pulled successfully.";
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    public override AIFunction GetFunction() => AIFunctionFactory.Create(git_pull);
}
