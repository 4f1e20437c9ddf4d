/*
 * Strongly typed Guid id for indexing jobs that converts to and from Guid, parses and prints as a
 * Guid string, and goes through JsonParsableConverter for JSON. A source-generated
 * System.Text.Json context for extraction results sits beside it.
 */
using System.Text.Json.Serialization;
using EvraNix.JsonParsableConverter;
using ExtractResult = EvraNix.CSharp.Services.SymbolExtractor.ExtractResult;

namespace EvraNix.Ide.Indexing;

/// <summary>
/// Id of an indexing job, shaped like GitRepositoryId.
/// </summary>
[JsonConverter(typeof(JsonParsableConverter<IndexProjectId>))]
public readonly record struct IndexProjectId(Guid Value) : IParsable<IndexProjectId>
{
    /// <summary>
    /// Implicit conversions both ways let a Guid and an IndexProjectId be used in each other's
    /// place without a cast.
    /// </summary>
    public static implicit operator Guid(IndexProjectId id) => id.Value;
    public static implicit operator IndexProjectId(Guid value) => new(value);

    /// <summary>
    /// The provider is accepted to satisfy IParsable and is passed to TryParse, which does not use
    /// it.
    /// </summary>
    public static IndexProjectId Parse(string s, IFormatProvider? provider = null)
    {
        if (!TryParse(s, provider, out var result))
            throw new FormatException($"Invalid IndexProjectId: {s}");
        return result;
    }

    public static bool TryParse(string? s, IFormatProvider? provider, out IndexProjectId result)
    {
        // On failure Guid.TryParse sets guid to Guid.Empty, so result holds an empty id and only
        // the return value tells failure apart. A null s also returns false.
        var parsed = Guid.TryParse(s, out var guid);
        result = new IndexProjectId(guid);
        return parsed;
    }

    /// <summary>
    /// Uses Guid's default format: 32 hex digits in hyphenated groups of 8-4-4-4-12.
    /// </summary>
    public override string ToString() => Value.ToString();
}

[JsonSerializable(typeof(ExtractResult))]
public partial class ExtractResultJsonContext : JsonSerializerContext;
