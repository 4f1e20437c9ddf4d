/*
 * Wraps a Guid as a chat identifier whose text form is "ch-" followed by the Guid, parsed back by
 * TryParse; JSON goes through a converter over these IParsable members.
 */
using System.Text.Json.Serialization;
using EvraNix.JsonParsableConverter;

namespace EvraNix.Ide.Chat;

[JsonConverter(typeof(JsonParsableConverter<ChatId>))]
public readonly record struct ChatId(Guid Value) : IParsable<ChatId>
{
    private const string Prefix = "ch-";

    public static implicit operator Guid(ChatId id) => id.Value;
    public static implicit operator ChatId(Guid value) => new(value);

    public static ChatId New() => new(Guid.NewGuid());

    public static ChatId Empty => new(Guid.Empty);

    public static ChatId Parse(string s, IFormatProvider? provider = null)
    {
        if (!TryParse(s, provider, out var result))
        {
            throw new FormatException($"Invalid ChatId: {s}");
        }
        return result;
    }

    public static bool TryParse(string? s, IFormatProvider? provider, out ChatId result)
    {
        // The prefix match ignores case, so "CH-" also parses; null or unprefixed text fails.
        if (s is not null && s.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            if (Guid.TryParse(s.AsSpan(Prefix.Length), out var guid))
            {
                result = new ChatId(guid);
                return true;
            }
        }

        // On failure, result is default, which wraps Guid.Empty.
        result = default;
        return false;
    }

    /// <summary>
    /// Guid's default hyphenated form parses back through TryParse, so output round-trips.
    /// </summary>
    public override string ToString() => $"{Prefix}{Value}";
}
