/*
 * Holds the settings for calling an AI model: model name, sampling values, an optional prompt,
 * image size, and the app-level matching limits, history length and provider.
 * GetChatRequestSettings turns the sampling values into a PromptExecutionSettings extension-data
 * map and returns it along with the model name.
 */
using Microsoft.SemanticKernel;

namespace NorsaTia.Models;

public class AiModelSettings
{
    public string Model { get; set; } = "gpt-4o-mini";
    public float Temperature { get; set; } = 0.2f;
    public float TopP { get; set; } = 1f;
    public float FrequencyPenalty { get; set; }
    public float PresencePenalty { get; set; }
    public string? Prompt { get; set; }

    public int? ImageWidth { get; set; } = 512;
    public int? ImageHeight { get; set; } = 512;
}

public class AiAppSettings : AiModelSettings
{
    public float MatchSimilarity { get; set; } = 0.72f;
    public int MatchLimit { get; set; } = 5;
    public string Provider { get; set; } = "dathor";
    public int HistoryMessagePairCount { get; set; } = 5;

    public (PromptExecutionSettings, string) GetChatRequestSettings()
    {
        var pes = new PromptExecutionSettings
        {
            ExtensionData = new Dictionary<string, object>()
        };
        // Temperature and TopP are left out of the map unless positive, so the provider's own
        // default applies for zero.
        if (Temperature > 0) pes.ExtensionData["temperature"] = Temperature;

        // The penalties are never left out: a value of zero or below is replaced with 1, so the
        // default PresencePenalty of 0 is sent as 1.
        if (PresencePenalty > 0)
            pes.ExtensionData["presence_penalty"] = PresencePenalty;
        else
            pes.ExtensionData["presence_penalty"] = 1;

        if (FrequencyPenalty > 0)
            pes.ExtensionData["frequency_penalty"] = FrequencyPenalty;
        else
            pes.ExtensionData["frequency_penalty"] = 1;

        if (TopP > 0) pes.ExtensionData["top_p"] = TopP;

        return (pes, Model);
    }
}
