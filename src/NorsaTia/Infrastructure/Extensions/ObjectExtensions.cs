/*
 * Converts objects to and from JSON and clones them, using SnakeCaseJsonOptions.Instance by
 * default, and formats NodaTime LocalDate values as text. ConvertTo reads the JSON that ToJson
 * writes, and Clone chains the two.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NodaTime;

namespace NorsaTia.Infrastructure.Extensions;

public static class ObjectExtensions
{
    public static string? ToJson(this object? obj, JsonSerializerOptions? settings = null)
    {
        settings ??= SnakeCaseJsonOptions.Instance;
        // A string is returned as is rather than serialized, so it gets no added quotes; a blank
        // string becomes empty.
        return obj switch
        {
            null => null,
            string text => text.IsNullOrWhiteSpace() ? string.Empty : text,
            _ => JsonSerializer.Serialize(obj, settings)
        };
    }

    public static T? ConvertTo<T>(this string? json)
    {
        return json.IsNullOrWhiteSpace() ? default : JsonSerializer.Deserialize<T>(json!, SnakeCaseJsonOptions.Instance);
    }

    public static JsonNode? ToJsonNode(this object? obj)
    {
        return obj == null ? null : JsonSerializer.SerializeToNode(obj, SnakeCaseJsonOptions.Instance);
    }

    /// <summary>
    /// The copy is a JSON round trip, so it keeps only what the serializer writes and reads back.
    /// </summary>
    public static T? Clone<T>(this T target) => JsonSerializer.Serialize(target, SnakeCaseJsonOptions.Instance).ConvertTo<T>();

    public static string GetLocalDateStr(this object date)
    {
        // Any value that is neither a string nor a boxed LocalDate makes the cast throw.
        return date is string str ? date.ToString()! : ((LocalDate)date).ToDateString();
    }
    
    public static string ToDateString(this LocalDate date, string format = "yyyy-MM-dd")
        => date.ToString(format, null);
    
    public static string ToDateString(this LocalDate? date, string format = "yyyy-MM-dd")
        => date == null ? string.Empty : date.Value.ToString(format, null);
}
