/*
 * Chat tool that commits staged changes. It sends CommitChanges with the message and with the
 * author name and email from ChatProcessorOptions, then lists the newest commit to report its
 * short hash. The hash is read separately after the command, so it shows whichever commit is
 * newest at that moment.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;

namespace EvraNix.Ide.Chat.Tools;

public class GitCommitTool : AiToolBase
{
    public GitCommitTool(IToolContext context) : base(context)
    {
    }

    [Description("Commits staged changes with a message. Author is configured in settings.")]
    public async Task<string> git_commit(
        [Description("Commit message")] string message,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var commandBus = Context.GetContext<MicroPlumberd.ICommandBus>(ToolContextKeys.CommandBus)
                ?? throw new InvalidOperationException("CommandBus not available");
            var repositoryId = Context.GetContext<GitRepositoryId>(ToolContextKeys.RepositoryId);
            var options = Context.GetContext<ChatProcessorOptions>(ToolContextKeys.ChatProcessorOptions)
                ?? throw new InvalidOperationException("ChatProcessorOptions not available");

            // The author comes only from settings; the caller supplies just the message.
            var authorName = options.CommitAuthorName;
            var authorEmail = options.CommitAuthorEmail;

            await commandBus.SendAsync(repositoryId, new CommitChanges
            {
                Message = message,
                AuthorName = authorName,
                AuthorEmail = authorEmail
            });

            // Get the commit SHA from the latest commit
            var gitOps = Context.GetContext<IGitOperations>(ToolContextKeys.GitOperations);
            var repoPath = GetRepositoryRoot();
            var commits = await gitOps.ListCommitsAsync(repoPath, 1, cancellationToken);
            // If the listing fails or returns no commits, "unknown" stands in for the hash, and
            // the commit is still reported as made.
            var sha = commits.Success && commits.Commits.Count > 0
                ? commits.Commits[0].ShortHash
                : "unknown";

            return $"Committed {sha}: {message}";
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    public override AIFunction GetFunction() => AIFunctionFactory.Create(git_commit);
}
