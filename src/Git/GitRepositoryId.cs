/*
 * Strongly typed wrapper around a Guid that converts implicitly both ways and parses from and
 * formats to text. Adding a RelativePath to it yields a GitPath.
 */
using System.Text.Json.Serialization;
using EvraNix.FileSystem;
using EvraNix.Ide.Repositories;
using EvraNix.JsonParsableConverter;

namespace EvraNix.Ide.Git;

/// <summary>
/// JSON conversion goes through a converter that is generic over this IParsable type.
/// </summary>
[JsonConverter(typeof(JsonParsableConverter<GitRepositoryId>))]
public readonly record struct GitRepositoryId(Guid Value) : IParsable<GitRepositoryId>
{
    public static implicit operator Guid(GitRepositoryId id) => id.Value;
    public static implicit operator GitRepositoryId(Guid value) => new(value);

    public static GitPath operator +(GitRepositoryId repositoryId, RelativePath path) => new GitPath(repositoryId, path);

    public static GitRepositoryId New() => new(Guid.NewGuid());
    /// <summary>
    /// Same value as default(GitRepositoryId).
    /// </summary>
    public static GitRepositoryId Empty => new(Guid.Empty);

    /// <summary>
    /// Throws FormatException with the rejected text wherever TryParse fails.
    /// </summary>
    public static GitRepositoryId Parse(string s, IFormatProvider? provider = null)
    {
        if (!TryParse(s, provider, out var result))
            throw new FormatException($"Invalid GitRepositoryId: {s}");
        return result;
    }

    /// <summary>
    /// The provider is ignored, and null or non-Guid text returns false with a default result.
    /// </summary>
    public static bool TryParse(string? s, IFormatProvider? provider, out GitRepositoryId result)
    {
        if (Guid.TryParse(s, out var guid))
        {
            result = new GitRepositoryId(guid);
            return true;
        }
        result = default;
        return false;
    }

    /// <summary>
    /// Uses Guid's hyphenated form, which TryParse accepts back.
    /// </summary>
    public override string ToString() => Value.ToString();
}
