/*
 * Builds a new kernel memory instance on every call. It fetches the default chat and embedding
 * model settings through the mediator and registers matching Semantic Kernel connectors on a fresh
 * kernel builder. It then hands that kernel's text generation and embedding services to a memory
 * builder whose storage is Postgres, reached through the "Default" connection string. The provider
 * string picks the connector. Any provider that no branch matches registers nothing, so the later
 * GetRequiredService calls throw.
 */
using System.Threading.Tasks;
using NorsaTia.Application.Admin.Llm.Queries;
using NorsaTia.Entities;
using NorsaTia.Extensions;
using NorsaTia.Memory;
using NorsaTia.Memory.AI;
using NorsaTia.Memory.SemanticKernel;
using MediatR;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.Connectors.AzureOpenAI;
using Microsoft.SemanticKernel.Connectors.Ollama;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using Microsoft.SemanticKernel.TextGeneration;
using OllamaSharp;

namespace NorsaTia.Application.Memory.Services
{
    /// <summary>
    /// Service that creates a <see cref="IKernelMemory"/>, which is backed by Semantic Kernel.
    /// </summary>
    public class DefaultMemoryService : IMemoryService
    {
        private readonly ISender _sender;
        private readonly IConfiguration _configuration;

        public DefaultMemoryService(ISender sender, IConfiguration configuration)
        {
            _sender = sender;
            _configuration = configuration;
        }
        /// <summary>
        /// True when Endpoint is null, empty or whitespace. The connector overload without an
        /// HttpClient is then used; otherwise the client from GetCustomOpenAIHttpClient is passed
        /// in.
        /// </summary>
        private bool NotUseCustomHttpClient(AIModelOptions llmProviderSettings)
        {
            return string.IsNullOrWhiteSpace(llmProviderSettings.Endpoint);
        }

        private void SetupChatCompletion(IKernelBuilder kernelBuilder, AIModelOptions llmProviderChatSettings)
        {
            // Provider matching is exact and case-sensitive, and "dathor" takes the same path as
            // "openai".
            if (llmProviderChatSettings.Provider == "openai" || llmProviderChatSettings.Provider == "dathor")
            {
                if (NotUseCustomHttpClient(llmProviderChatSettings))
                {
                    kernelBuilder.AddOpenAIChatCompletion(llmProviderChatSettings.Model, llmProviderChatSettings.Key,
                        llmProviderChatSettings.OrgId);
                }
                else
                {
                    kernelBuilder.AddOpenAIChatCompletion(llmProviderChatSettings.Model, llmProviderChatSettings.Key,
                        llmProviderChatSettings.OrgId, httpClient: llmProviderChatSettings.GetCustomOpenAIHttpClient());
                }
            }
            else if (llmProviderChatSettings.Provider == "azure_openai")
            {
                kernelBuilder.AddAzureOpenAIChatCompletion(llmProviderChatSettings.Model, llmProviderChatSettings.Endpoint ?? string.Empty, llmProviderChatSettings.Key);
            }
            else if (llmProviderChatSettings.Provider == "ollama")
            {
                // Ollama needs Endpoint to be an absolute URI, because a null Endpoint becomes an
                // empty string, which the Uri constructor rejects.
                kernelBuilder.AddOllamaChatCompletion(llmProviderChatSettings.Model, new Uri(llmProviderChatSettings.Endpoint ?? string.Empty));
                // Also registers text generation for the same model and endpoint, since
                // GetKernelMemoryAsync resolves ITextGenerationService from the kernel.
                kernelBuilder.AddOllamaTextGeneration(llmProviderChatSettings.Model, new Uri(llmProviderChatSettings.Endpoint ?? string.Empty));
            }
        }

        private void SetupEmbeddingGenerator(IKernelBuilder kernelBuilder, AIModelOptions llmProviderEmbeddingSettings)
        {
            if (llmProviderEmbeddingSettings.Provider == "openai" || llmProviderEmbeddingSettings.Provider == "dathor")
            {
                if (NotUseCustomHttpClient(llmProviderEmbeddingSettings))
                {
                    kernelBuilder.AddOpenAIEmbeddingGenerator(llmProviderEmbeddingSettings.Model,
                        llmProviderEmbeddingSettings.Key, llmProviderEmbeddingSettings.OrgId);
                }
                else
                {
                    kernelBuilder.AddOpenAIEmbeddingGenerator(llmProviderEmbeddingSettings.Model,
                        llmProviderEmbeddingSettings.Key, llmProviderEmbeddingSettings.OrgId,
                        httpClient: llmProviderEmbeddingSettings.GetCustomOpenAIHttpClient());
                }
            }
            else if (llmProviderEmbeddingSettings.Provider == "azure_openai")
            {
                kernelBuilder.AddAzureOpenAIEmbeddingGenerator(llmProviderEmbeddingSettings.Model, llmProviderEmbeddingSettings.Endpoint ?? string.Empty, llmProviderEmbeddingSettings.Key);
            }
            else if (llmProviderEmbeddingSettings.Provider == "ollama")
            {
                kernelBuilder.AddOllamaEmbeddingGenerator(new OllamaApiClient(new Uri(llmProviderEmbeddingSettings.Endpoint ?? string.Empty), llmProviderEmbeddingSettings.Model));
            }

            // Registered whatever the provider is, as a lazy factory wrapping the
            // IEmbeddingGenerator registered above. It passes MaxInputTokens and no tokenizer; if
            // no branch matched, resolving it throws.
            kernelBuilder.Services.AddSingleton<ITextEmbeddingGenerator>(sp =>
            {
                var embeddingGenerator = sp.GetRequiredService<IEmbeddingGenerator<string, Embedding<float>>>();
                return new DefaultAITextEmbeddingGenerator(
                    modelId: llmProviderEmbeddingSettings.Model,
                    embeddingGenerator: embeddingGenerator,
                    maxTokens: llmProviderEmbeddingSettings.MaxInputTokens,
                    tokenizer: null
                );
            });
        }

        public async Task<IKernelMemory> GetKernelMemoryAsync()
        {
            // The two settings queries run one after the other; their AIModelOptions drive every
            // connector choice below.
            var llmProviderChatSettings = await _sender.Send(new GetDefaultLlmProviderSettingsQuery(LlmConfigType.Llm_DefaultChatModel));
            var llmProviderEmbeddingSettings = await _sender.Send(new GetDefaultLlmProviderSettingsQuery(LlmConfigType.Llm_DefaultEmbeddingModel));
            // A missing connection string is passed on as an empty string rather than failing
            // here.
            var cnnStr = _configuration.GetConnectionString("Default");
            var memoryBuilder = new KernelMemoryBuilder();
            var semanticMemoryConfig = new SemanticKernelConfig();
            var builder = Kernel.CreateBuilder();
            SetupChatCompletion(builder, llmProviderChatSettings);
            SetupEmbeddingGenerator(builder, llmProviderEmbeddingSettings);
            // Build must come after both setup calls, because the services resolved below have to
            // be registered before the kernel is built.
            var kernel = builder.Build();
            // Memory is composed from Postgres storage, the kernel's text generation service and
            // the wrapped embedding generator, which both true flags mark for ingestion and
            // retrieval.
            var result = memoryBuilder.WithPostgresMemoryDb(new PostgresConfig()
            {
                ConnectionString = cnnStr ?? string.Empty,
            }).WithSemanticKernelTextGenerationService(kernel.GetRequiredService<ITextGenerationService>(), semanticMemoryConfig)
                .WithCustomEmbeddingGenerator(kernel.GetRequiredService<ITextEmbeddingGenerator>(), true, true);
            // Builds a serverless memory that runs in process, so each caller gets its own
            // independent instance.
            return result.Build<MemoryServerless>();
        }
    }
}
