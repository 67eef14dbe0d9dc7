/*
 * Row of workspace_roles, keyed by WorkspaceId plus Key, holding the role's permission strings,
 * which default to an empty array.
 */
namespace NorsaTia.Entities;

[Table("workspace_roles")]
public class WorkspaceRole : EntityBase
{
    public required string WorkspaceId { get; set; }

    public required string Key { get; set; }

    public required string Name { get; set; }

    public string? Description { get; set; }

    public string[] Permissions { get; set; } = [];
}
