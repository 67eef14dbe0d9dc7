/*
 * LLM configuration entry in llm_configs with a generated key, a typed string value, and separate
 * disabled and deleted flags.
 */
namespace NorsaTia.Entities;

[Table("llm_configs")]
public class LlmConfig : EntityBase
{
    [Key]
    public int Id { get; set; }

    public string? WorkspaceId { get; set; }

    public LlmConfigType Type { get; set; }

    public required string Value { get; set; }

    public string? Description { get; set; }

    public bool IsDisabled { get; set; }

    public bool IsDeleted { get; set; }
}
