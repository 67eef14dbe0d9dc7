/*
 * Holds a workspace's display fields plus the current user's roles in it, and copies a Workspace
 * entity into that shape.
 */
using NorsaTia.Entities;
using Mapster;

namespace NorsaTia.Application.Identity.Models;

public class WorkspaceModel
{
    public required string Id { get; init; }

    public required string Name { get; set; }

    public required string Description { get; set; }

    public bool IsDisabled { get; set; } = false;

    public string? Avatar { get; set; }

    public string[] CurrentUserRoles { get; set; } = [];

    /// <summary>
    /// Mapster maps members by matching names, so CurrentUserRoles stays empty unless Workspace has
    /// a member of that name.
    /// </summary>
    public static WorkspaceModel FromDomain(Workspace workspace)
    {
        return TypeAdapter.Adapt<WorkspaceModel>(workspace);
    }
}
