namespace NorsaTia.Memory.SemanticKernel;

/// <summary>
/// Facts get what remains after the prompt and the answer's share.
/// </summary>
public class SemanticKernelConfig
{
    /// <summary>
    /// Tokens the text generation model takes in one request: prompt, facts and answer.
    /// </summary>
    public int MaxTokenTotal { get; set; } = 8192;
}
