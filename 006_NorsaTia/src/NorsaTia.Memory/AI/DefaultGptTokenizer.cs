using SharpToken;

namespace NorsaTia.Memory.AI;

/// <summary>
/// Counts tokens as the GPT models do (cl100k_base), with the encoding loaded once.
/// </summary>
internal static class DefaultGptTokenizer
{
    private static readonly Lazy<GptEncoding> Encoding = new(() => GptEncoding.GetEncoding("cl100k_base"));

    public static int CountTokens(string text) => Encoding.Value.CountTokens(text);
}
