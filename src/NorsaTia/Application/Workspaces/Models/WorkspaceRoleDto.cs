/*
 * Role shape for API responses; FromDomain copies the key, name, description and permissions from
 * a WorkspaceRole.
 */
using NorsaTia.Entities;

namespace NorsaTia.Application.Workspaces.Models;

public class WorkspaceRoleDto
{
    public required string Key { get; set; }
    public required string Name { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Starts as an empty array when no initializer sets it.
    /// </summary>
    public string[] Permissions { get; set; } = [];

    public static WorkspaceRoleDto FromDomain(WorkspaceRole role)
    {
        return new WorkspaceRoleDto
        {
            Key = role.Key,
            Name = role.Name,
            Description = role.Description,
            Permissions = role.Permissions
        };
    }
}
