/*
 * Lists the provider types and model abilities the program offers, each with a localized display
 * name.
 */
namespace NorsaTia;

/// <summary>
/// The provider types and model abilities the program offers.
/// </summary>
public class LlmModelOptions
{
    public required LlmModelOption[] Providers { get; init; }

    public required LlmModelOption[] Abilities { get; init; }

    /// <summary>
    /// Builds a new object on every call, keeping the keys in the order given here.
    /// </summary>
    public static LlmModelOptions GetDefault(IStringLocalizer localizer) => new()
    {
        Providers = Options(localizer, LLMProviderNames.OPENAI, LLMProviderNames.AZURE_OPENAI,
            LLMProviderNames.DATHOR, LLMProviderNames.OLLAMA),
        Abilities = Options(localizer, LlmModelAbilities.CHAT, LlmModelAbilities.COMPLICATION,
            LlmModelAbilities.EMBEDDING, LlmModelAbilities.FUNCTION_CALLING, LlmModelAbilities.IMAGE_RECOGNITION,
            LlmModelAbilities.IMAGE_GENERATION, LlmModelAbilities.NO_SYSTEM_MESSAGE, LlmModelAbilities.NO_STREAM,
            LlmModelAbilities.TTS, LlmModelAbilities.STT)
    };

    /// <summary>
    /// The localizer's string for each key becomes its name. A key with no translation shows the
    /// key itself, since IStringLocalizer returns the name when no resource is found.
    /// </summary>
    private static LlmModelOption[] Options(IStringLocalizer localizer, params string[] keys) =>
        keys.Select(key => new LlmModelOption(key, localizer[key])).ToArray();
}

public record LlmModelOption(string Key, string Name);
