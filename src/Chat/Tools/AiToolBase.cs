/*
 * Base class for chat tools that read their dependencies from a shared IToolContext under
 * ToolContextKeys. Subclasses supply the AIFunction. The helpers fetch the repository root and the
 * git file system, throwing when either is absent. They also build a GitPath from the stored
 * repository id and resolve a relative path against the root, rejecting any result that lands
 * outside it.
 */
using EvraNix.FileSystem;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;

namespace EvraNix.Ide.Chat.Tools;

public abstract class AiToolBase : IAiTool
{
    protected readonly IToolContext Context;

    protected AiToolBase(IToolContext context)
    {
        Context = context;
    }

    protected string GetRepositoryRoot()
    {
        var root = Context.GetContext<string>(ToolContextKeys.RepositoryRoot);
        if (string.IsNullOrEmpty(root))
        {
            throw new InvalidOperationException("Repository root not set in context");
        }

        return root;
    }

    protected IGitFileSystem GetGitFileSystem()
    {
        return Context.GetContext<IGitFileSystem>(ToolContextKeys.GitFileSystem)
            ?? throw new InvalidOperationException("GitFileSystem not set in context");
    }

    protected GitPath ResolveGitPath(string relativePath)
    {
        var repoId = Context.GetContext<GitRepositoryId>(ToolContextKeys.RepositoryId);
        return new GitPath(repoId, relativePath);
    }

    protected (bool Success, string FullPath, string Error) ResolvePath(string relativePath)
    {
        var root = GetRepositoryRoot();
        // GetFullPath collapses '..' segments before the bounds check, so root /repo with 'a/../b'
        // becomes /repo/b and passes, while '../etc' becomes /etc and is rejected. An absolute
        // relativePath makes Combine return it unchanged, and the check below then decides.
        var fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
        // The trailing separator stops a sibling such as /repo2 from passing a plain prefix test
        // against /repo.
        var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;

        // The root itself is accepted, and both comparisons ignore case.
        if (!fullPath.Equals(root, StringComparison.OrdinalIgnoreCase)
            && !fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            return (false, string.Empty, "Error: Path is outside repository bounds");
        }

        return (true, fullPath, string.Empty);
    }

    public abstract Microsoft.Extensions.AI.AIFunction GetFunction();
}
