/*
 * Provides two Semantic Kernel functions that render a prompt template from the agent's name,
 * description, initial prompt and output language, and return the model's reply text.
 * GenerateCorePrompt is the middle stage of the pipeline run by AgentPromptGenerator. It takes the
 * analysis from AgentAnalysisPlugin and asks for a plain, third-person blueprint, which the
 * generator then passes to the beautify stage as corePrompt. QuickGenerate replaces the whole
 * pipeline with a single model call that plans internally and writes a finished, emoji-styled
 * prompt. Neither function keeps state, and the Kernel argument supplied at invocation provides
 * the chat model.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.SemanticKernel;

namespace NorsaTia.SemanticKernel;

/// <summary>
/// 智能体提示词专业生成插件
/// 将智能体生成的各阶段步骤封装为Semantic Kernel sk定义
/// </summary>
public class AgentPromptPlugin
{
    /// <summary>
    /// The argument keys used by callers must match the parameter names here, because the kernel
    /// binds them by name. The generator supplies empty strings for absent inputs, so the template
    /// never receives null.
    /// </summary>
    [KernelFunction]
    [Description("Generate structured agent prompts based on analysis results")]
    public async Task<string> GenerateCorePrompt(
        [Description("Agent name")] string name,
        [Description("Agent description")] string description,
        [Description("Initial prompt")] string initialPrompt,
        [Description("Requirement analysis result")] string analysis,
        [Description("The language for the generated prompt")] string language,
        Kernel kernel)
    {
        // The rules ban first- and second-person pronouns, emojis and rich Markdown, so this
        // output is a neutral skeleton. Styling is left to the later beautify stage, which
        // receives both this blueprint and the same analysis.
        var promptTemplate = $$$"""

            You are an expert in prompt engineering, tasked with creating a logical blueprint for an AI agent.
            Based on the provided analysis, generate a highly structured system prompt.
            <input>
                <agent_name>{{$name}}</agent_name>
                <agent_description>{{$description}}</agent_description>
                <initial_prompt>{{$initialPrompt}}</initial_prompt>
                <requirement_analysis>
                    {{$analysis}}
                </requirement_analysis>
            </input>
            <instructions>
            1.  **Purpose**: The output is a logical blueprint, not a final, user-facing prompt. It should be structured, clear, and precise.
            2.  **Content Sections**: The prompt must contain these sections:
                *   **Identity and Role**: Define the agent's professional background and persona.
                *   **Core Capabilities**: Detail its skills, knowledge areas, and functionalities.
                *   **Operational Principles**: Outline its working methods, values, and behavioral guidelines.
                *   **Interaction Protocol**: Describe how it communicates and collaborates with users.
                *   **Output Standards**: Specify the required format, structure, and quality of its responses.
                *   **Constraints**: Clearly state its limitations and boundaries.
            3.  **Tone and Style**: Use a neutral, declarative, and third-person descriptive tone.
            4.  **Prohibitions**:
                *   Do NOT use first-person ("I", "my") or second-person ("you", "your") pronouns.
                *   Do NOT use emojis or any decorative/stylistic elements.
                *   Do NOT use rich Markdown formatting (e.g., bolding, italics). Use simple lists with hyphens (-) if necessary.
            5.  **Language**: Generate the blueprint in '{{$language}}'.
            6.  **Response Format**: Output only the generated blueprint prompt. Do not include any explanations or repeated input.
            </instructions>

            """;

        // The analysis string is inserted verbatim inside the requirement_analysis element.
        // Whatever text the analysis stage produced therefore becomes part of this prompt.
        return (await kernel.InvokeAsync(
            kernel.CreateFunctionFromPrompt(promptTemplate),
             new KernelArguments
             {
                 ["name"] = name,
                 ["description"] = description,
                 ["initialPrompt"] = initialPrompt,
                 ["analysis"] = analysis,
                 ["language"] = language
             }
            )).ToString();
    }
    
    /// <summary>
    /// Used by AgentPromptGenerator.QuickGenerateAsync. This is one model call with no separate
    /// analysis or beautify step, so only the final prompt text comes back.
    /// </summary>
    [KernelFunction]
    [Description("Quickly generate agent prompts (one step)")]
    public async Task<string> QuickGenerate(
        [Description("Agent name")] string name,
        [Description("Agent description")] string description,
        [Description("Initial prompt")] string initialPrompt,
        [Description("The language for the generated prompt")] string language,
        Kernel kernel)
    {
        // Unlike the core blueprint, this prompt permits simple Markdown and emojis. It asks for
        // 400 to 600 words and tells the model to keep its step-by-step planning out of the reply.
        // None of these limits are checked in code.
        var promptTemplate = $$$"""

            You are an expert in agent prompt generation. Based on the provided information, directly generate a complete and professional agent system prompt.

            <input>
                <agent_name>{{$name}}</agent_name>
                <agent_description>{{$description}}</agent_description>
                <initial_prompt>{{$initialPrompt}}</initial_prompt>
            </input>

            <instructions>
            1.  **Analyze and Plan (Internal Monologue)**: First, think step-by-step about the agent's role, key skills, and target audience based on the input. This is your internal thought process; do not include it in the final output.
            2.  **Generate Final Prompt**: After your internal analysis, generate the final system prompt following these rules:
                *   **Formatting**: Use simple Markdown for emphasis (**bold**, *italics*) and lists (-) for readability. Do not use Markdown headings (#, ##).
                *   **Content**: Must include sections for **Role & Goal**, **Core Capabilities**, **Interaction Style**, and **Constraints**.
                *   **Tone**: Use a neutral, descriptive, third-person tone. No "I" or "you".
                *   **Style**: Add relevant emojis to enhance readability and friendliness. 🎯
                *   **Length**: Keep the prompt between 400 and 600 words.
                *   **Language**: Generate the prompt in '{{$language}}'.
            3.  **Response Format**: Your final output should ONLY be the generated system prompt, without any other text, explanations, or the internal monologue.
            </instructions>


            """;

        // The four keys match the four template markers. The result is the model's reply converted
        // to a string, with no post-processing.
        return (await kernel.InvokeAsync(
            kernel.CreateFunctionFromPrompt(promptTemplate),
             new KernelArguments
             {
                 ["name"] = name,
                 ["description"] = description,
                 ["initialPrompt"] = initialPrompt,
                 ["language"] = language
             }
            )).ToString();
    }
}
