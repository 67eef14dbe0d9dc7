/*
 * Membership of a user in a workspace, with roles, a status and per-member secrets.
 */
using NorsaTia.Application.Workspaces;

namespace NorsaTia.Entities;

public class WorkspaceUser : EntityBaseWithCreated
{
    [Key]
    public int Id { get; set; }

    public required string WorkspaceId { get; set; }

    public required string UserId { get; set; }

    /// <summary>
    /// Defaults to an empty array, so a new member has no roles rather than null.
    /// </summary>
    public string[] Roles { get; set; } = [];

    public WorkspaceUserStatus Status { get; set; }

    public Dictionary<string, string>? Secrets { get; set; }
}
