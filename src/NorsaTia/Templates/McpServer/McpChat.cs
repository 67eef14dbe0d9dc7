/*
 * Wraps a Semantic Kernel instance for single-turn prompts, choosing at construction between a
 * text-generation path and a chat-completion path. The constructor decides the mode from the
 * provider and model name, or from a forcing flag, and stores it. GetResultAsync and
 * GetResultStreamAsync both branch on that stored flag: text mode joins the system and user
 * prompts into one string, chat mode sends them as separate system and user messages. Each call
 * builds a fresh history, so no conversation state is kept between calls.
 */
using NorsaTia.Entities;
using NorsaTia.Extensions;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Templates.Chat;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.TextGeneration;
using Serilog;
using SharpGrip.FluentValidation.AutoValidation.Mvc.Extensions;

namespace NorsaTia.Templates.McpServer;

public class McpServer
{
    private readonly Kernel _kernel;
    private readonly bool _isTextGeneration;
    public McpServer(string aiModelProvider, AIModelOptions modelOptions, IServiceProvider serviceProvider, bool forceTextNotChat = false)
    {
        // Example: provider openai with model gpt-3.5-turbo-instruct takes this branch; gpt-4o
        // goes to the chat branch unless forceTextNotChat is set.
        if (forceTextNotChat || IsOpenAICompletionModel(aiModelProvider, modelOptions.Model))
        {
            IKernelBuilder builder = Kernel.CreateBuilder();
            // The kernel's own container reuses the host's logger factory, so kernel logs go
            // through the application's logging.
            _ = builder.Services.AddSingleton(_ => serviceProvider.GetRequiredService<ILoggerFactory>());
            _ = builder.Services.AddLogging(c => c.AddSerilog());
            builder.AddChatCompletion(aiModelProvider, modelOptions);

            _kernel = builder.Build();
            _isTextGeneration = true;
        }
        else
        {
            // In chat mode the kernel is taken from an AIChat built with the same provider,
            // options and service provider.
            AIChat aiChat = new(aiModelProvider, modelOptions, serviceProvider);
            _kernel = aiChat.Kernel;
            _isTextGeneration = false;
        }
    }

    /// <summary>
    /// Detects if the model is a legacy OpenAI completion model that requires text generation
    /// </summary>
    private static bool IsOpenAICompletionModel(string provider, string modelId)
    {
        // Only the openai and azure_openai provider names can yield a completion model; every
        // other provider uses chat.
        if (provider != "openai" && provider != "azure_openai")
        {
            return false;
        }

        // Known OpenAI completion models that should use text generation
        // These are legacy models that don't support chat completion API
        return modelId switch
        {
            // GPT-3.5 instruct models (completion-style)
            "gpt-3.5-turbo-instruct" => true,
            "gpt-35-turbo-instruct" => true, // Azure OpenAI version

            // Legacy completion models (pre-chat)
            _ when modelId.StartsWith("text-") => true, // text-davinci-003, text-curie-001, etc.

            // Most modern models (gpt-4, gpt-3.5-turbo, gpt-4o, etc.) should use chat completion
            _ => false
        };
    }

    /// <summary>
    /// Send a single-turn request and get complete response.
    /// </summary>
    /// <param name="userPrompt">User input/question</param>
    /// <param name="settings">Execution settings</param>
    /// <param name="systemPrompt">System instructions (optional)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Complete model response</returns>
    public async Task<string> GetResultAsync(string userPrompt, PromptExecutionSettings settings, string? systemPrompt = null, CancellationToken cancellationToken = default)
    {
        if (_isTextGeneration)
        {
            // System and user prompts are joined by a newline, e.g. Be brief and Hi become Be
            // brief, a line break, then Hi; a blank system prompt sends only the user text.
            string fullInput = systemPrompt.IsNullOrWhiteSpace() ? userPrompt : $"{systemPrompt}\n{userPrompt}";
            ITextGenerationService service = _kernel.GetRequiredService<ITextGenerationService>();
            // Only the first returned content is used; with no results the method returns null.
            TextContent? result = (await service.GetTextContentsAsync(fullInput, settings, _kernel, cancellationToken)).FirstOrDefault();
            return result?.Text;
        }
        else
        {
            // Blank system prompts are skipped, so the history then holds just the user message.
            ChatHistory chat = [];
            if (systemPrompt.IsNotNullAndWhiteSpace())
            {
                chat.AddSystemMessage(systemPrompt);
            }

            chat.AddUserMessage(userPrompt);

            IChatCompletionService chatService = _kernel.GetRequiredService<IChatCompletionService>();
            // As in the text path, only the first message is read and an empty result gives null.
            ChatMessageContent? result = (await chatService.GetChatMessageContentsAsync(chat, settings, _kernel, cancellationToken)).FirstOrDefault();
            return result?.Content;
        }
    }

    /// <summary>
    /// Send a single-turn request and get streaming response.
    /// </summary>
    public async IAsyncEnumerable<string> GetResultStreamAsync(string userPrompt, PromptExecutionSettings settings, string? systemPrompt = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (_isTextGeneration)
        {
            string fullInput = systemPrompt.IsNullOrWhiteSpace() ? userPrompt : $"{systemPrompt}\n{userPrompt}";

            ITextGenerationService service = _kernel.GetRequiredService<ITextGenerationService>();
            // Chunks are yielded as they arrive; the EnumeratorCancellation attribute lets a token
            // passed through WithCancellation reach the service call and stop the stream.
            await foreach (StreamingTextContent? chunk in service.GetStreamingTextContentsAsync(fullInput, settings, _kernel, cancellationToken))
            {
                yield return chunk.Text;
            }
        }
        else
        {
            ChatHistory chat = [];
            if (systemPrompt.IsNotNullAndWhiteSpace())
            {
                chat.AddSystemMessage(systemPrompt);
            }

            chat.AddUserMessage(userPrompt);

            IChatCompletionService chatService = _kernel.GetRequiredService<IChatCompletionService>();
            await foreach (StreamingChatMessageContent? chunk in chatService.GetStreamingChatMessageContentsAsync(chat, settings, _kernel, cancellationToken))
            {
                yield return chunk.Content;
            }
        }
    }
}
