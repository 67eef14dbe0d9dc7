/*
 * Reference-search settings for an app, plus an extension method that reports whether search is
 * turned on.
 */
using System.Diagnostics.CodeAnalysis;

namespace NorsaTia.Entities;

public class AppContextSettings
{
    /// <summary>
    /// Default lookups return one match with a similarity of at least 0.7.
    /// </summary>
    public int MatchLimit { get; set; } = 1;
    public float MatchSimilarity { get; set; } = 0.7f;
    public string[]? Ids { get; set; }
    public ActionAfterHitReference AfterHitReference { get; set; }
    public ActionAfterMissReference AfterMissReference { get; set; }
    public string? UserPromptTemplate { get; set; }
    public string? UserNoReferenceMessage { get; set; }
}

public static class AppContextSettingsExtensions
{
    /// <summary>
    /// Gives true only when at least one id is listed; null settings, null Ids or an empty array
    /// give false. After a true result, NotNullWhen lets callers use settings without a null check.
    /// </summary>
    public static bool IsEnableReferenceSearch([NotNullWhen(true)] this AppContextSettings? settings)
    {
        return (settings?.Ids?.Length ?? 0) > 0;
    }
}
