namespace NorsaTia.SemanticKernel.DocParser;

/// <summary>
/// Maps JSDoc types (string, number, integer, boolean, date, object, string[], array.string ...) to CLR types
/// and JSON schema.
/// </summary>
public static class TypeMapper
{
    /// <summary>
    /// The CLR type name of a JSDoc type, for <see cref="Type.GetType(string)"/>, e.g. "System.Int32[]".
    /// </summary>
    public static string MapJsTypeToCsTypeName(string jsType)
    {
        // Arrays are resolved first and recursively. "array.integer" gives "System.Int32[]" and
        // "integer[][]" gives "System.Int32[][]".
        var itemType = GetArrayItemType(jsType);
        if (itemType != null)
            return (itemType == "" ? "System.Object" : MapJsTypeToCsTypeName(itemType)) + "[]";

        // Any other name, such as "object" or "any", maps to System.Object.
        return jsType.Trim().ToLower() switch
        {
            "string" => "System.String",
            "number" => "System.Double",
            "integer" or "int" => "System.Int32",
            "boolean" or "bool" => "System.Boolean",
            "date" => "System.DateTime",
            _ => "System.Object"
        };
    }

    /// <summary>
    /// The JSON schema of a JSDoc type, without braces, e.g. <c>"type":"string"</c>.
    /// </summary>
    public static string MapJsTypeToJsonSchema(string jsType)
    {
        var itemType = GetArrayItemType(jsType);
        // "string[]" gives "type":"array","items":{"type":"string"}. A bare "array" or "[]" has no
        // items.
        if (itemType != null)
            return itemType == "" ? "\"type\":\"array\"" : $"\"type\":\"array\",\"items\":{{{MapJsTypeToJsonSchema(itemType)}}}";

        return jsType.Trim().ToLower() switch
        {
            "string" => "\"type\":\"string\"",
            "number" => "\"type\":\"number\"",
            "integer" or "int" => "\"type\":\"integer\"",
            "boolean" or "bool" => "\"type\":\"boolean\"",
            "date" => "\"type\":\"string\",\"format\":\"date-time\"",
            _ => "\"type\":\"object\""
        };
    }

    // "string[]" and "array.string" give "string"; "array" and "[]" give ""; other types give null.
    private static string? GetArrayItemType(string jsType)
    {
        var t = jsType.Trim().ToLower();
        if (t is "array" or "[]") return "";
        if (t.EndsWith("[]")) return t[..^2];
        return t.StartsWith("array.") ? t["array.".Length..] : null;
    }
}
