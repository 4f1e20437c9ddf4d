/*
 * Parses and formats a repository-qualified path as one string made of the repository id, a colon
 * and the relative path, and plugs that parsing into JSON through the generic parsable converter
 * so the struct serializes as that single string.
 */
using System.Text.Json.Serialization;
using EvraNix.FileSystem;
using EvraNix.Ide.Git;
using EvraNix.JsonParsableConverter;

namespace EvraNix.Ide.Repositories;

/// <summary>
/// Represents a git-tracked path by combining repository identity and relative path.
/// Format: {GitRepositoryId}:{RelativePath}
/// Example: 019c230c-b190-7d17-bd70-88f78376308c:sample/payment/hub.orchestration.model.cs
/// </summary>
[JsonConverter(typeof(JsonParsableConverter<GitPath>))]
public readonly record struct GitPath(GitRepositoryId RepositoryId, RelativePath Path) : IParsable<GitPath>
{
    public static GitPath Parse(string s, IFormatProvider? provider = null)
    {
        // Parse relies entirely on TryParse and turns a false result into a FormatException that
        // quotes the rejected input.
        if (!TryParse(s, provider, out var result))
            throw new FormatException($"Invalid {nameof(GitPath)}: {s}. Expected format: {{GitRepositoryId}}:{{RelativePath}}");
        return result;
    }

    public static bool TryParse(string? s, IFormatProvider? provider, out GitPath result)
    {
        result = default;
        if (string.IsNullOrEmpty(s)) return false;

        // The split is at the first colon, so later colons stay in the path; "abc:x" gives index
        // 3, id text "abc" and path "x", while a colon at index 0 or at the end fails, rejecting
        // an empty id or empty path.
        var separatorIndex = s.IndexOf(':');
        if (separatorIndex <= 0 || separatorIndex >= s.Length - 1)
            return false;

        var repoIdPart = s[..separatorIndex];
        var pathPart = s[(separatorIndex + 1)..];

        // The provider argument is not forwarded; the id parser always receives null.
        if (!GitRepositoryId.TryParse(repoIdPart, null, out var repoId))
            return false;

        result = new GitPath(repoId, pathPart);
        return true;
    }

    public override string ToString() => $"{RepositoryId}:{Path}";
}
