/*
 * Shares one serializer options instance that writes lowercase snake_case property names, lets all
 * Unicode ranges through the encoder, and ignores reference cycles.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace NorsaTia;

public class SnakeCaseJsonOptions
{
    public SnakeCaseJsonOptions()
    {

    }

    public static JsonSerializerOptions Instance { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles,
    };

}
