/*
 * Small helpers for null or blank checks, snake case names and adding many items to a collection.
 */
using System.Text.Json;

namespace NorsaTia.Infrastructure.Extensions;

public static class StringExtensions
{
    public static bool IsNullOrWhiteSpace(this string? value) => string.IsNullOrWhiteSpace(value);

    public static bool IsNotNullAndWhiteSpace(this string? value) => !string.IsNullOrWhiteSpace(value);

    public static bool IsNotNullAndEmpty(this string? value) => !string.IsNullOrEmpty(value);

    /// <summary>
    /// Uses the lower snake case naming policy of System.Text.Json, so "WorkspaceId" becomes
    /// "workspace_id".
    /// </summary>
    public static string ToSnakeCase(this string value) => JsonNamingPolicy.SnakeCaseLower.ConvertName(value);

    /// <summary>
    /// Adds items one at a time in enumeration order; duplicates are added as they come.
    /// </summary>
    public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            collection.Add(item);
        }
    }
}
