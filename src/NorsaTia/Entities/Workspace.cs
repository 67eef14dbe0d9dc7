/*
 * Workspace record in the workspaces table, holding a name, status flags, an avatar and a secrets
 * dictionary.
 */
namespace NorsaTia.Entities;

[Table("workspaces")]
public class Workspace : EntityBase
{
    [ExplicitKey]
    public required string Id { get; init; }

    public required string Name { get; set; }

    public string? Description { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsDisabled { get; set; }

    public string? Avatar { get; set; }

    public Dictionary<string, string>? Secrets { get; set; }
}
