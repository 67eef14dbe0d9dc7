/*
 * Lowercase string keys for the LLM provider types.
 */
namespace NorsaTia;

public static class LLMProviderNames
{
    public const string OPENAI = "openai";
    public const string AZURE_OPENAI = "azure_openai";
    public const string DATHOR = "dathor";
    public const string OLLAMA = "ollama";
}
