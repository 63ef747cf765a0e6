/*
 * Holds the shared serializer options for the core's messages and a converter that maps enums to
 * and from snake_case words. Read deserializes an element with these options and refuses null.
 * EnumText gives the same word the converter writes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrivaTia.Client;

/// <summary>
/// The core's JSON: snake_case names, enums as snake_case words, and a word this client does not
/// know read as the enum's Unknown (its zero).
/// </summary>
public static class BeamJson
{
    /// <summary>
    /// Web defaults add case-insensitive property matching; the naming policy turns DeviceName into
    /// device_name.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new EnumWords() },
    };

    public static T Read<T>(JsonElement element) =>
        element.Deserialize<T>(Options) ?? throw new JsonException($"the core sent null for {typeof(T).Name}");

    /// <summary>The wire word of an enum value.</summary>
    public static string EnumText<T>(T value) where T : struct, Enum =>
        JsonNamingPolicy.SnakeCaseLower.ConvertName(value.ToString());

    private sealed class EnumWords : JsonConverterFactory
    {
        public override bool CanConvert(Type type) => type.IsEnum;

        /// <summary>
        /// Builds a Words&lt;T&gt; for the actual enum type at run time, since the converter needs
        /// that type as its type argument.
        /// </summary>
        public override JsonConverter CreateConverter(Type type, JsonSerializerOptions options) =>
            (JsonConverter)Activator.CreateInstance(typeof(Words<>).MakeGenericType(type))!;
    }

    private sealed class Words<T> : JsonConverter<T> where T : struct, Enum
    {
        public override T Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            // A number is taken as the enum's value as it stands.
            if (reader.TokenType == JsonTokenType.Number)
                return (T)Enum.ToObject(typeof(T), reader.GetInt32());
            // Underscores are dropped before a case-insensitive parse, so needs_attention matches
            // NeedsAttention. IsDefined rejects numeric strings that TryParse accepts, and any
            // miss gives the zero value.
            var word = reader.GetString()?.Replace("_", "");
            return Enum.TryParse<T>(word, ignoreCase: true, out var value) && Enum.IsDefined(value) ? value : default;
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
            writer.WriteStringValue(EnumText(value));
    }
}
