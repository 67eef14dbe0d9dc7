using NorsaTia.Application.Admin.Llm.Queries;
using NorsaTia.Entities;
using NorsaTia.Extensions;
using NorsaTia.SemanticKernel;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace NorsaTia.Controllers;

/// <summary>
/// Provides endpoints for generating prompts using the AgentPromptGenerator.
/// Handles requests to create basic and advanced prompts for agents.
/// </summary>
public class AiController : ApiController
{
    /// <summary>
    /// Generates a basic prompt for an agent using the AgentPromptGenerator.
    /// Returns a PromptResult containing the generated prompt.
    /// </summary>
    /// <param name="input">The agent definition model</param>
    /// <param name="LoggerFactory">The logger factory instance to be used for request logging</param>
    /// <param name="cancellationToken">Token to cancel the operation</param>
    /// <returns>An IActionResult containing the generated prompt</returns>
    [HttpPost("/api/ai/generate-prompt")]
    [ProducesResponseType<PromptResult>(StatusCodes.Status200OK)]
    public async Task<IActionResult> GenerateAsync([FromBody] PromptInput input, [FromServices] ILoggerFactory LoggerFactory, CancellationToken cancellationToken = new())
    {
        // Input is checked before the kernel is built, so bad input never triggers the settings
        // query.
        var validationResult = ValidateAgentInput(input);
        if (validationResult != null) return validationResult;

        // A fresh kernel per request, so a changed default model applies on the next call.
        var agent = new AgentPromptGenerator(await BuildKernel(LoggerFactory, cancellationToken));

        var result = await agent.QuickGenerateAsync(input);
        // A null result maps to 404 instead of an empty 200.
        if (result == null) return NotFound("No results found for the given input.");

        return Ok(new PromptResult(result));
    }

    /// <summary>
    /// Generates an advanced prompt for an agent using the AgentPromptGenerator.
    /// Returns a PromptResult containing the generated prompt.
    /// </summary>
    /// <param name="input">The agent definition model</param>
    /// <param name="LoggerFactory">The logger factory instance to be used for request logging</param>
    /// <param name="cancellationToken">Token to cancel the operation</param>
    /// <returns>An IActionResult containing the generated advanced prompt</returns>
    [HttpPost("/api/ai/generate-prompt-advanced")]
    [ProducesResponseType<PromptResult>(StatusCodes.Status200OK)]
    public async Task<IActionResult> GenerateAdvancedAsync([FromBody] PromptInput input, [FromServices] ILoggerFactory LoggerFactory, CancellationToken cancellationToken = new())
    {
        var validationResult = ValidateAgentInput(input);
        if (validationResult != null) return validationResult;

        var agent = new AgentPromptGenerator(await BuildKernel(LoggerFactory, cancellationToken));

        var result = await agent.GenerateAgentPromptAsync(input);
        if (result == null) return NotFound("No results found for the given input.");

        // Only the beautified text of the advanced result is returned.
        return Ok(new PromptResult(result.BeautifiedPrompt));
    }

    private async Task<Kernel> BuildKernel(ILoggerFactory LoggerFactory, CancellationToken cancellationToken)
    {
        // The default chat model settings are read on every call; Provider selects the chat
        // completion connector below.
        var options = await Sender.Send(new GetDefaultLlmProviderSettingsQuery(LlmConfigType.Llm_DefaultChatModel), cancellationToken);
        var modelOptions = new AIModelOptions
        {
            Model = options.Model,
            Key = options.Key,
            Endpoint = options.Endpoint
        };

        var builder = Kernel.CreateBuilder();
        // This is registered before AddLogging, which only adds a logger factory if none exists,
        // so the kernel logs through the host's factory.
        builder.Services.AddSingleton<ILoggerFactory>(_ => LoggerFactory);
        builder.Services.AddLogging(c => c.AddSerilog());
        
        builder.AddChatCompletion(options.Provider, modelOptions);

        return builder.Build();
    }

    /// <summary>
    /// Returns null when the input is acceptable; a non-null result is the response to send back.
    /// </summary>
    private IActionResult ValidateAgentInput(PromptInput input)
    {
        if (input == null)
            return BadRequest("Input cannot be null.");

        // Rejected only when all three are blank; any single one is enough.
        if (string.IsNullOrWhiteSpace(input.Name) &&
            string.IsNullOrWhiteSpace(input.Description) &&
            string.IsNullOrWhiteSpace(input.InitialPrompt))
        {
            return BadRequest("At least one of Name, Description, or InitialPrompt must be provided.");
        }

        return null;
    }
}
