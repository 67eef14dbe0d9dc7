/*
 * Row of the llm_providers table. Id is an [ExplicitKey], so the caller supplies it and the mapper
 * inserts it and uses it in UPDATE and Get WHERE clauses instead of reading back a generated
 * value.
 */
namespace NorsaTia.Entities;

[Table("llm_providers")]
public class LlmProviderInfo : EntityBase
{
    [ExplicitKey] public required string Id { get; set; }

    public required string Name { get; set; }

    public string? Key { get; set; }

    public string? Endpoint { get; set; }

    public string? OrgId { get; set; }

    public required string Type { get; set; }

    public string? Description { get; set; }

    public bool IsDisabled { get; set; }

    public bool IsDeleted { get; set; }
}
