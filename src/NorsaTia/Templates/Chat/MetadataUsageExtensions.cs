/*
 * Reads token usage and result values from Semantic Kernel objects. Both GetUsage overloads look
 * up the "Usage" metadata entry and give null when the object, its metadata, or a ChatTokenUsage
 * there is missing.
 */
using System.Reflection;
using Microsoft.SemanticKernel;
using OpenAI.Chat;

namespace NorsaTia.Templates.Chat;

public static class MetadataUsageExtensions
{
    public static ChatTokenUsage? GetUsage(this KernelContent content)
    {
        return content?.Metadata.GetUsageData();
    }

    public static ChatTokenUsage? GetUsage(this FunctionResult result)
    {
        return result?.Metadata.GetUsageData();
    }

    /// <summary>
    /// Calls the generic GetValue&lt;T&gt; through reflection with T set to the result's ValueType
    /// and returns the value boxed. It returns null when there is no result or no value type.
    /// </summary>
    public static object? GetValue(this FunctionResult result)
    {
        if (result?.ValueType == null)
        {
            return null;
        }

        var method = typeof(FunctionResult)
                     .GetMethod("GetValue")
                     ?.MakeGenericMethod([result.ValueType]);

        return method?.Invoke(result, []);
    }

    private static ChatTokenUsage? GetUsageData(this IReadOnlyDictionary<string, object?>? metadata)
    {
        if (metadata == null) return null;
        // An entry of any other type gives null, not an exception.
        return metadata.TryGetValue("Usage", out var usage) ? usage as ChatTokenUsage : null;
    }
}
