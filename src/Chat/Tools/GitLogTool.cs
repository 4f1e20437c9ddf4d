/*
 * Chat tool that prints recent commits, one line each with short hash, commit time as "yyyy-MM-dd
 * HH:mm", author and message. The history is read straight from the git operations service rather
 * than through the command bus.
 */
using System.ComponentModel;
using System.Text;
using Microsoft.Extensions.AI;
using EvraNix.Ide.Git;

namespace EvraNix.Ide.Chat.Tools;

public class GitLogTool : AiToolBase
{
    public GitLogTool(IToolContext context) : base(context)
    {
    }

    [Description("Shows recent commit history. Returns a list of commits with hash, date, author, and message.")]
    public async Task<string> git_log(
        [Description("Number of commits to show (default 10)")] int count = 10,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var gitOps = Context.GetContext<IGitOperations>(ToolContextKeys.GitOperations)
                ?? throw new InvalidOperationException("GitOperations not available");
            var repoPath = GetRepositoryRoot();

            // The count is passed on without any clamping; it defaults to 10.
            var result = await gitOps.ListCommitsAsync(repoPath, count, cancellationToken);

            if (!result.Success)
                return $"Error: {result.ErrorMessage}";

            if (result.Commits.Count == 0)
                return "No commits found.";

            var sb = new StringBuilder();
            foreach (var commit in result.Commits)
            {
                // The message is printed as it is, so a multi-line message takes several lines of
                // output.
                sb.AppendLine($"{commit.ShortHash} {commit.CommittedAt:yyyy-MM-dd HH:mm} {commit.Author} {commit.Message}");
            }
            return sb.ToString();
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    public override AIFunction GetFunction() => AIFunctionFactory.Create(git_log);
}
