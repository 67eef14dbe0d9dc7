/*
 * Counts AppTokenizer tokens for a model. Null text counts as empty, and a chat history sums the
 * counts of its messages' contents.
 */
using Microsoft.SemanticKernel.ChatCompletion;

namespace NorsaTia;

public static class TokenCountExtensions
{
    public static int GetTokenCount(this string? text, string model) => AppTokenizer.Count(text ?? string.Empty, model);

    public static int GetTokenCount(this ChatHistory history, string model) =>
        history.Sum(message => message.Content.GetTokenCount(model));
}
