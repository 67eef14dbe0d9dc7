/*
 * Describes an LLM provider: id, name, endpoint, optional org id, type, and disabled and deleted
 * flags.
 */
using Dapper.Smoothie;

namespace NorsaTia.Models;

public class LlmProviderInfoModel
{
    [ExplicitKey] public required string Id { get; set; }
    public required string Name { get; set; }
    public required string Endpoint { get; set; }
    public string? OrgId { get; set; }
    public required string Type { get; set; }

    public string? Description { get; set; }

    public bool IsDisabled { get; set; }
    public bool IsDeleted { get; set; }

    /// <summary>
    /// IsDefault and TypeName carry Write(false), unlike the other properties.
    /// </summary>
    [Write(false)] public bool IsDefault { get; set; }

    [Write(false)] public string? TypeName { get; set; }
}
