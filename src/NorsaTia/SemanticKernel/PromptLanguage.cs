namespace NorsaTia.SemanticKernel;

/// <summary>
/// The language a prompt is generated in; its name is handed to the LLM.
/// </summary>
public enum PromptLanguage
{
    /// <summary>
    /// The member name itself is handed to the LLM, so renaming a member changes the prompts.
    /// </summary>
    Chinese,
    English
}
