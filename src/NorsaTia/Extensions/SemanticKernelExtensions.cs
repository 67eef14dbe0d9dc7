/*
 * Adds one chat-completion service to a Semantic Kernel builder, chosen by an exact,
 * case-sensitive provider string; any unrecognised string throws NotSupportedException.
 */
using NorsaTia.Entities;
using Microsoft.SemanticKernel;

namespace NorsaTia.Extensions;

public static class SemanticKernelExtensions
{
    public static IKernelBuilder AddChatCompletion(this IKernelBuilder kernelBuilder, string aiModelProvider,
        AIModelOptions modelOptions)
    {
        switch (aiModelProvider)
        {
            case "azure_openai":
                // Azure needs an endpoint, and a null one throws InvalidOperationException. The
                // model name serves as both the deployment name and the model id.
                kernelBuilder.AddAzureOpenAIChatCompletion(modelOptions.Model!,
                    modelOptions.Endpoint ?? throw new InvalidOperationException(), modelOptions.Key, modelId: modelOptions.Model!);
                break;
            // "openai" and "dathor" share this path. A blank endpoint uses the connector's default
            // HTTP client; otherwise the client from GetCustomOpenAIHttpClient is passed in.
            case "openai" or "dathor":
            {
                if (string.IsNullOrWhiteSpace(modelOptions.Endpoint))
                {
                    kernelBuilder.AddOpenAIChatCompletion(modelOptions.Model!, modelOptions.Key!, modelOptions.OrgId,
                        httpClient: default);
                }
                else
                {
                    kernelBuilder.AddOpenAIChatCompletion(modelOptions.Model!, modelOptions.Key!, modelOptions.OrgId,
                        httpClient: modelOptions.GetCustomOpenAIHttpClient());
                }

                break;
            }
            case "ollama":
                // The endpoint must be an absolute URI string. A null value makes the Uri
                // constructor throw.
                kernelBuilder.AddOllamaChatCompletion(modelOptions.Model!, new Uri(modelOptions.Endpoint!));
                break;
            default:
                throw new NotSupportedException($"{aiModelProvider} is not supported LLM provider");
        }

        return kernelBuilder;
    }
}
