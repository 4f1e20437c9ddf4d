using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvraNix.JsonParsableConverter;

/// <summary>
/// Writes a value as its ToString() text and reads it back through IParsable.
/// </summary>
public sealed class JsonParsableConverter<T> : JsonConverter<T> where T : IParsable<T>
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => T.Parse(reader.GetString() ?? throw new JsonException($"Expected a {typeof(T).Name} string"), CultureInfo.InvariantCulture);

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
