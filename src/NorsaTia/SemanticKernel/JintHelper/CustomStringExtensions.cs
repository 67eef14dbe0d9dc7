/*
 * String extension methods that parse JSON text with System.Text.Json default options, either into
 * a chosen type or into an ExpandoObject.
 */
using System.Dynamic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorsaTia.SemanticKernel.JintHelper;

public static class CustomStringExtensions
{
    public static T? DeserializeObject<T>(this string json)
    {
        return JsonSerializer.Deserialize<T>(json);
    }

    /// <summary>
    /// The JSON literal null yields null, and malformed text throws JsonException.
    /// </summary>
    public static ExpandoObject? DeserializeObject(this string json)
    {
        return json.DeserializeObject<ExpandoObject>();
    }
}
