/*
 * Holds one indexing event with its outcome, type counts and error, and derives a display name.
 */
namespace EvraNix.Ide.Indexing;

/// <summary>One observed indexing event for the Index Activity monitor.</summary>
public sealed record IndexingActivity(
    DateTimeOffset Timestamp,
    string ProjectPath,
    string Toolchain,
    IndexingOutcome Outcome,
    int SourceTypes,
    int PackageTypes,
    string? Error)
{
    public string ProjectName
    {
        get
        {
            // Backslashes become slashes, so "C:\src\App.csproj" yields "App.csproj".
            var p = ProjectPath.Replace('\\', '/');
            var i = p.LastIndexOf('/');
            return i < 0 ? p : p.Substring(i + 1);
        }
    }
}
