/*
 * Row of llm_provider_models, linked to its provider through Provider, which holds the provider's
 * id. Id is caller-supplied ([ExplicitKey]). Abilities starts as an empty array, not null.
 */
namespace NorsaTia.Entities;

[Table("llm_provider_models")]
public class LlmProviderModelInfo : EntityBase
{
    [ExplicitKey] public required string Id { get; set; }

    /// <summary>
    /// The id of the provider.
    /// </summary>
    public required string Provider { get; set; }

    public required string ModelId { get; set; }

    public required string ModelName { get; set; }

    public string? Description { get; set; }

    public string[] Abilities { get; set; } = [];

    public int? MaxInputToken { get; set; }

    public bool IsDisabled { get; set; }

    public bool IsDeleted { get; set; }
}
