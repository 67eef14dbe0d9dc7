/*
 * Adapts a Microsoft.Extensions.AI embedding generator to the engine's ITextEmbeddingGenerator and
 * passes the configured model id on every call.
 */
using Microsoft.Extensions.AI;

namespace NorsaTia.Memory.AI;

/// <summary>
/// Embeds texts with the application's configured <see cref="IEmbeddingGenerator{TInput,TEmbedding}"/>.
/// </summary>
public class DefaultAITextEmbeddingGenerator(
    string modelId,
    IEmbeddingGenerator<string, Embedding<float>> embeddingGenerator,
    int maxTokens,
    ITextTokenizer? tokenizer) : ITextEmbeddingGenerator
{
    public int MaxTokens => maxTokens;

    /// <summary>
    /// Uses the given tokenizer and falls back to AppTokenizer when none was supplied.
    /// </summary>
    public int CountTokens(string text) => tokenizer?.CountTokens(text) ?? AppTokenizer.Count(text);

    public async Task<float[][]> GenerateEmbeddingBatchAsync(IList<string> textList,
        CancellationToken cancellationToken = default)
    {
        var embeddings = await embeddingGenerator.GenerateAsync(textList, new EmbeddingGenerationOptions { ModelId = modelId },
            cancellationToken);
        // Copies each vector into an array, in the order the generator returned them.
        return embeddings.Select(e => e.Vector.ToArray()).ToArray();
    }
}
