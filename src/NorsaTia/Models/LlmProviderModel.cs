namespace NorsaTia.Models;

/// <summary>
/// Llm provider model
/// </summary>
public class LlmProviderModel
{
    /// <summary>
    /// For example: google/gemini-3-flash-preview, model Id
    /// </summary>
    public required string Id { get; set; }

    /// <summary>
    /// For example: google
    /// </summary>
    public required string Provider { get; set; }

    /// <summary>
    /// For example: gemini-3-flash-preview
    /// </summary>
    public required string ModelId { get; set; }

    /// <summary>
    /// For example: Gemini 3 Flash (preview)
    /// </summary>
    public required string ModelName { get; set; }

    /// <summary>
    /// For example: ["Vision", "Tools" ]
    /// </summary>
    public required string[] Abilities { get; set; }

    /// <summary>
    /// For example: 1048576
    /// </summary>
    public int? MaxInputToken { get; set; }

    /// <summary>
    /// Whether to disable
    /// </summary>
    public bool IsDisabled { get; set; }
}
