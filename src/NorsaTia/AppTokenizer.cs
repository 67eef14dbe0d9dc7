/*
 * Counts the tokens in text with a SharpToken encoding chosen by model name. Whitespace-only text
 * yields 0, and a failed or null lookup falls back to cl100k_base.
 */
using System.Collections.Concurrent;
using SharpToken;

namespace NorsaTia;

public static class AppTokenizer
{
    private static readonly ConcurrentDictionary<string, GptEncoding> Encodings = new();

    public static int Count(string text, string model = "gpt-3.5-turbo")
    {
        // 空字符串直接返回0
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        // 确保模型名称不为空
        if (string.IsNullOrWhiteSpace(model))
        {
            model = "gpt-3.5-turbo";
        }

        // 获取对应模型的编码
        string encodingName = "cl100k_base"; // 默认编码

        try
        {
            // 尝试获取模型对应的编码
            encodingName = Model.GetEncodingNameForModel(model) ?? "cl100k_base";
        }
        catch
        {
            // 如果获取失败，使用默认编码
        }

        // Encodings are cached by encoding name, so later calls for any model sharing that
        // encoding reuse the stored instance.
        var encoding = Encodings.GetOrAdd(encodingName, SharpToken.GptEncoding.GetEncoding);
        var tokenIds = encoding.Encode(text);
        return tokenIds.Count;
    }
}
