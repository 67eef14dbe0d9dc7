namespace NorsaTia.Memory.Configs;

/// <summary>
/// Settings for splitting extracted text before it is embedded.
/// </summary>
public class TextPartitioningOptions
{
    /// <summary>
    /// Lines are gathered into one partition up to this many tokens (or the embedding model's limit, if lower).
    /// </summary>
    public int MaxTokensPerParagraph { get; set; } = 1000;
}
