namespace NorsaTia.Memory.AI;

public interface ITextTokenizer
{
    int CountTokens(string text);
}

/// <summary>
/// Counts tokens too, so callers can keep texts within MaxTokens.
/// </summary>
public interface ITextEmbeddingGenerator : ITextTokenizer
{
    /// <summary>
    /// The most tokens the model embeds in one text.
    /// </summary>
    int MaxTokens { get; }

    Task<float[][]> GenerateEmbeddingBatchAsync(IList<string> textList, CancellationToken cancellationToken = default);
}
