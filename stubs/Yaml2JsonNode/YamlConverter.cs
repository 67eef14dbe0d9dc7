// Stand-in for the Yaml2JsonNode package, which is not served here: it holds only YamlConverter.ToJsonNode,
// which NorsaTia calls, and converts YamlDotNet's representation model to System.Text.Json nodes.

using System.Globalization;
using System.Text.Json.Nodes;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace Yaml2JsonNode;

public static class YamlConverter
{
    /// <summary>Converts a YAML document to a JSON node.</summary>
    public static JsonNode? ToJsonNode(this YamlDocument document) => ToJsonNode(document.RootNode);

    /// <summary>Converts a YAML node: mappings to objects, sequences to arrays, plain scalars to numbers,
    /// booleans or null when they read as such, other scalars to strings.</summary>
    public static JsonNode? ToJsonNode(this YamlNode node)
    {
        switch (node)
        {
            case YamlMappingNode mapping:
                var obj = new JsonObject();
                foreach (var (key, value) in mapping.Children)
                    obj[((YamlScalarNode)key).Value!] = ToJsonNode(value);
                return obj;
            case YamlSequenceNode sequence:
                return new JsonArray(sequence.Children.Select(ToJsonNode).ToArray());
            case YamlScalarNode scalar:
                var text = scalar.Value ?? "";
                if (scalar.Style != ScalarStyle.Plain) return JsonValue.Create(text);
                if (text is "" or "~" or "null" or "Null" or "NULL") return null;
                if (bool.TryParse(text, out var b)) return JsonValue.Create(b);
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return JsonValue.Create(l);
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return JsonValue.Create(d);
                return JsonValue.Create(text);
            default:
                throw new NotSupportedException($"YAML node {node.NodeType} is not supported");
        }
    }
}
