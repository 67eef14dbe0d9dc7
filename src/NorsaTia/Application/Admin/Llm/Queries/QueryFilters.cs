/*
 * Filter contracts for listing LLM providers and their models: a free-text Q, an optional disabled
 * flag and a provider, plus ability keys or a provider type.
 */
namespace NorsaTia.Application.Admin.Llm.Queries;

public interface IGetLlmProviderModelsFilter
{
    string? Provider { get; set; }
    string? Q { get; set; }
    bool? IsDisabled { get; set; }

    string[]? Abilities { get; set; }
}

public interface IGetLlmProvidersFilter
{
    string? Provider { get; set; }
    string? Q { get; set; }
    bool? IsDisabled { get; set; }
    string? Type { get; set; }
}
