/*
 * Provides two Semantic Kernel functions that fill a prompt template with agent details and return
 * the model's reply as plain text. AnalyzeAgentRequirements is the first stage of the generation
 * pipeline. Its free-text result is later passed as the analysis argument to the core-prompt and
 * beautify stages. ExtractAgentMeta turns such an analysis into a name and description. The class
 * holds no state, and each call builds a new prompt function on the kernel it receives.
 */
using System.ComponentModel;
using Microsoft.SemanticKernel;

namespace NorsaTia.SemanticKernel;

public class AgentAnalysisPlugin
{
    /// <summary>
    /// The Description attributes are metadata that the kernel exposes for this function. The
    /// Kernel parameter is filled by the kernel when the function is invoked, not by a
    /// KernelArguments entry.
    /// </summary>
    [KernelFunction]
    [Description("Analyze agent requirements, identify role positioning and core capabilities")]
    public async Task<string> AnalyzeAgentRequirements(
        [Description("Agent name")] string name,
        [Description("Agent description")] string description,
        [Description("Initial prompt from user")] string initialPrompt,
        [Description("The language for the analysis output")] string language,
        Kernel kernel)
    {
        // The $$$ raw string interpolates only triple braces, so the double-brace {{$name}}
        // markers stay literal. The Semantic Kernel template engine fills them from the
        // KernelArguments below, so each marker must match an argument key exactly.
        var promptTemplate = $$$"""

            You are an expert in agent design. Please analyze the following information to deeply understand the agent the user wants to create.

            <input>
                <agent_name>{{$name}}</agent_name>
                <agent_description>{{$description}}</agent_description>
                <initial_prompt>{{$initialPrompt}}</initial_prompt>
            </input>

            <instructions>
            Please analyze from the following dimensions:
            1.  **Role Positioning**: What type of agent is this? What is its main identity?
            2.  **Core Capabilities**: What core skills and knowledge should it have?
            3.  **Working Method**: How does it interact with users? What is its workflow?
            4.  **Application Scenarios**: In what scenarios is it mainly used? Who are the target users?
            5.  **Personality Traits**: What language style and personality should it have?
            6.  **Professional Requirements**: What professional knowledge background is needed?

            Provide a structured analysis in '{{$language}}' to give clear guidance for subsequent prompt generation.
            </instructions>

            """;
        
        // A one-off function is built from the template and run. Its FunctionResult is then
        // converted to the model's text and returned unparsed.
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
    
    /// <summary>
    /// The reply is requested as a JSON object with name and description keys, but it is returned
    /// as raw text with no parsing or checking.
    /// </summary>
    [KernelFunction]
    [Description("Extract or generate the agent's name and description")]
    public async Task<string> ExtractAgentMeta(
        [Description("Original name")] string originalName,
        [Description("Original description")] string originalDescription,
        [Description("Requirement analysis")] string analysis,
        Kernel kernel)
    {
        // The model, not the code, decides whether to keep an original value, and it is told to
        // generate one when the original is empty.
        var promptTemplate = $$$"""

            Based on the requirement analysis, extract or generate the agent's name and a brief description.

            <input>
                <original_name>{{$originalName}}</original_name>
                <original_description>{{$originalDescription}}</original_description>
                <requirement_analysis>
                    {{$analysis}}
                </requirement_analysis>
            </input>

            <instructions>
            1.  If the original name is not empty, use it directly; otherwise, generate a concise and attractive name based on the analysis.
            2.  If the original description is not empty, use it directly; otherwise, generate a precise description of 20-50 words.
            3.  The name should reflect the agent's core value, and the description should highlight its main capabilities.
            4.  You MUST output only a valid JSON object. Do not include any other text or markdown specifiers.
            </instructions>

            <example>
            {
              "name": "Example Agent",
              "description": "An example description of what the agent does."
            }
            </example>

            <output_format>
            {
              "name": "Agent Name",
              "description": "Agent Description"
            }
            </output_format>

            """;

        // There is no language argument here, so this prompt does not set the output language.
        return (await kernel.InvokeAsync(
            kernel.CreateFunctionFromPrompt(promptTemplate),
             new KernelArguments
             {
                 ["originalName"] = originalName,
                 ["originalDescription"] = originalDescription,
                 ["analysis"] = analysis
             }
        )).ToString();
    }
}
