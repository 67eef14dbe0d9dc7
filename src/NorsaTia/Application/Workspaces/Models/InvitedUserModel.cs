/*
 * Response shapes for workspace invitations and members. FromDomain copies an invitation entity
 * field by field, so a new entity field reaches responses only once it is added there. The member
 * model joins user details with the workspace name and roles, and only the user id, workspace id
 * and workspace name are required.
 */
using NorsaTia.Entities;

namespace NorsaTia.Application.Workspaces.Models;

public class InvitedUserModel
{
    public int Id { get; set; }
    public required string Name { get; set; }
    public required string Email { get; set; }
    public WorkspaceUserInvitationStatus Status { get; set; }
    public DateTime CreatedOn { get; set; }
    public required string InviterId { get; set; }

    public static InvitedUserModel FromDomain(WorkspaceUserInvitation entity)
    {
        return new InvitedUserModel
        {
            Id = entity.Id,
            Name = entity.Name,
            Email = entity.Email,
            Status = entity.Status,
            CreatedOn = entity.CreatedOn,
            InviterId = entity.InviterId
        };
    }
}

public class WorkspaceMemberModel
{
    public required string UserId { get; set; }
    public string? UserDisplayName { get; set; }
    public string? Email { get; set; }
    public string? AvatarUrl { get; set; }
    public required string WorkspaceId { get; set; }
    public required string WorkspaceName { get; set; }
    /// <summary>
    /// Null when no roles were set, so readers must handle both null and empty.
    /// </summary>
    public string[]? WorkspaceRoles { get; set; }
    
    public string? UserName { get; set; }
}
