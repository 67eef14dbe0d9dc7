/*
 * Exposes a Semantic Kernel function that turns an agent's core prompt into a formatted final
 * system prompt by sending a templated instruction to the kernel's model. The caller's name,
 * description, core prompt, analysis and target language fill the template's placeholders, the
 * kernel runs it, and the model's reply comes back as plain text.
 */
using Microsoft.SemanticKernel;
using System.ComponentModel;

/// <summary>
/// Agent 提示词美化插件
/// </summary>
public class AgentBeautifierPlugin
{
    /// <summary>
    /// 美化 Agent 提示词
    /// </summary>
    [KernelFunction]
    [Description("Beautify agent prompts to enhance user experience")]
    public async Task<string> BeautifyAgentPrompt(
        [Description("Agent name")] string name,
        [Description("Agent description")] string description,
        [Description("Core prompt")] string corePrompt,
        [Description("Requirement analysis")] string analysis,
        [Description("The language for the generated prompt")] string language,
        Kernel kernel)
    {
        // Each {{$name}}-style placeholder is filled from the KernelArguments entry with the same
        // key. Doubled quotes in this verbatim string produce literal quotes.
        var basePrompt = @"
You are an expert in agent prompt beautification. Please optimize the core prompt into a user-friendly final version.

Input information:
- Agent Name: {{$name}}
- Agent Description: {{$description}}
- Core Prompt: {{$corePrompt}}
- Requirement Analysis: {{$analysis}}


Beautification requirements:
1. **Format Optimization**: Use simple Markdown for emphasis (like **bold** or *italics*) and lists (using - or *) to improve readability. Avoid using Markdown headings (like #, ##, ###). The final output should not be wrapped in ```markdown.
2. **Language Optimization**: Express in a professional, clear, and direct manner.
3. **Structure Optimization**: The content should be logical and clear, with key points highlighted.
4. **Experience Optimization**: Appropriately use emojis to increase affinity.
5. **Length Control**: 400-600 words, moderate information density.
6. **Expression Style**: Use a neutral, descriptive tone. Avoid using first-person (""I"", ""my"") or second-person (""you"", ""your"") pronouns. The prompt should be a direct statement of the agent's configuration and capabilities.


Please output the final beautified system prompt for llm in {{$language}}. Do not repeat the input information in your response; the response should only contain the generated prompt.

";

        // The template is compiled into a function on every call, and no execution settings are
        // given, so the kernel's default service and settings apply.
        var function = kernel.CreateFunctionFromPrompt(basePrompt);
        
        // Each key must match its placeholder name exactly, or that placeholder is left without
        // its value.
        var result = await kernel.InvokeAsync(function, new KernelArguments
        {
            ["name"] = name,
            ["description"] = description,
            ["corePrompt"] = corePrompt,
            ["analysis"] = analysis,
            ["language"] = language,
        });

        // Converts the invocation result to the model's generated text.
        return result.ToString();
    }
}
