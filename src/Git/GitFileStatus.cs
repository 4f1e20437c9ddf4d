/*
 * Per-file git states; GitStatusTool prints Unmodified and Ignored as blank.
 */
namespace EvraNix.Ide.Git;

public enum GitFileStatus
{
    Unmodified,
    Modified,
    Added,
    Deleted,
    Renamed,
    Untracked,
    Ignored,
    Conflicted
}
