/*
 * Holds the serializer settings shared by API bodies and the download queue's kept tasks: web
 * defaults, snake_case names, nulls left out when writing, and a converter for tiers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Gartevan.Domain.Entities;

namespace Gartevan.Data.Network;

/// <summary>The wire's JSON rules: snake_case names, tiers as their wire strings ("free", "vip", "platinum").</summary>
internal static class ApiJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new TierConverter() },
    };

    /// <summary>
    /// A JSON null, which is what an empty reply reads as, makes Deserialize return null; this
    /// turns that into a JsonException, so callers get either a value or an error.
    /// </summary>
    public static T Read<T>(JsonElement element) =>
        element.Deserialize<T>(Options) ?? throw new JsonException($"empty {typeof(T).Name}");

    private sealed class TierConverter : JsonConverter<Tier>
    {
        /// <summary>
        /// A JSON null string reaches FromWire as an empty string.
        /// </summary>
        public override Tier Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            TierValues.FromWire(reader.GetString() ?? "");

        /// <summary>
        /// Writes the enum member name lower-cased, which has to match the wire strings that
        /// FromWire reads back.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, Tier value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString().ToLowerInvariant());
    }
}
