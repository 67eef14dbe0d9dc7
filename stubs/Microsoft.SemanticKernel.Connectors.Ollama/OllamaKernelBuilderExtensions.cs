// Stand-in for the Microsoft.SemanticKernel.Connectors.Ollama package, which is not served here.
// It holds only the members NorsaTia calls and hands them on to OllamaSharp: an OllamaApiClient is an
// IChatClient and an IEmbeddingGenerator (Microsoft.Extensions.AI), which Semantic Kernel takes as its services;
// text generation goes through the chat.
#pragma warning disable SKEXP0001 // AsChatCompletionService is marked experimental in Semantic Kernel

using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.TextGeneration;
using OllamaSharp;

namespace Microsoft.SemanticKernel
{
    public static class OllamaKernelBuilderExtensions
    {
        /// <summary>Adds the Ollama model <paramref name="modelId"/> at <paramref name="endpoint"/> as the kernel's chat completion service.</summary>
        public static IKernelBuilder AddOllamaChatCompletion(this IKernelBuilder builder, string modelId, Uri endpoint, string? serviceId = null)
        {
            ArgumentNullException.ThrowIfNull(builder);
            ArgumentException.ThrowIfNullOrWhiteSpace(modelId);
            ArgumentNullException.ThrowIfNull(endpoint);

            builder.Services.AddKeyedSingleton<IChatCompletionService>(serviceId,
                (services, _) => Connectors.Ollama.OllamaServices.CreateChatCompletionService(modelId, endpoint, services));
            return builder;
        }

        /// <summary>Adds the Ollama model <paramref name="modelId"/> at <paramref name="endpoint"/> as the kernel's text generation service.</summary>
        public static IKernelBuilder AddOllamaTextGeneration(this IKernelBuilder builder, string modelId, Uri endpoint, string? serviceId = null)
        {
            ArgumentNullException.ThrowIfNull(builder);
            ArgumentException.ThrowIfNullOrWhiteSpace(modelId);
            ArgumentNullException.ThrowIfNull(endpoint);

            // This stub routes text generation through a chat client. The Semantic Kernel Ollama
            // connector sends the prompt to Ollama's generate endpoint instead.
            builder.Services.AddKeyedSingleton<ITextGenerationService>(serviceId, (services, _) =>
                new Connectors.Ollama.OllamaTextGenerationService(Connectors.Ollama.OllamaServices.CreateChatCompletionService(modelId, endpoint, services)));
            return builder;
        }

        /// <summary>Adds the client as the kernel's <see cref="IEmbeddingGenerator{TInput, TEmbedding}"/> of strings to float embeddings.</summary>
        public static IKernelBuilder AddOllamaEmbeddingGenerator(this IKernelBuilder builder, OllamaApiClient ollamaClient, string? serviceId = null)
        {
            ArgumentNullException.ThrowIfNull(builder);
            ArgumentNullException.ThrowIfNull(ollamaClient);

            builder.Services.AddKeyedSingleton<IEmbeddingGenerator<string, Embedding<float>>>(serviceId, ollamaClient);
            return builder;
        }
    }
}

namespace Microsoft.SemanticKernel.Connectors.Ollama
{
    // The connector's own namespace, which NorsaTia imports.
    internal static class OllamaServices
    {
        internal static IChatCompletionService CreateChatCompletionService(string modelId, Uri endpoint, IServiceProvider services) =>
            new OllamaApiClient(endpoint, modelId).AsChatCompletionService(services);
    }

    // Each prompt goes to the model as one user message of a chat.
    internal sealed class OllamaTextGenerationService(IChatCompletionService chat) : ITextGenerationService
    {
        public IReadOnlyDictionary<string, object?> Attributes => chat.Attributes;

        public async Task<IReadOnlyList<TextContent>> GetTextContentsAsync(string prompt, PromptExecutionSettings? executionSettings = null,
            Kernel? kernel = null, CancellationToken cancellationToken = default)
        {
            var message = await chat.GetChatMessageContentAsync(prompt, executionSettings, kernel, cancellationToken);
            return [new TextContent(message.Content, message.ModelId, message.InnerContent, metadata: message.Metadata)];
        }

        public IAsyncEnumerable<StreamingTextContent> GetStreamingTextContentsAsync(string prompt, PromptExecutionSettings? executionSettings = null,
            Kernel? kernel = null, CancellationToken cancellationToken = default) =>
            chat.GetStreamingChatMessageContentsAsync(prompt, executionSettings, kernel, cancellationToken)
                .Select(m => new StreamingTextContent(m.Content, m.ChoiceIndex, m.ModelId, m.InnerContent, metadata: m.Metadata));
    }
}
