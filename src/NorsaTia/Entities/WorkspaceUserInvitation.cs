/*
 * An invitation of a named person to a workspace by email. It records the inviter, a code, a
 * status and a creation time; UserId is nullable.
 */
using NorsaTia.Application.Workspaces;

namespace NorsaTia.Entities;

public class WorkspaceUserInvitation
{
    [Key]
    public int Id { get; set; }

    public required string WorkspaceId { get; set; }

    public string? UserId { get; set; }

    public required string Name { get; set; }

    public required string Email { get; set; }

    public WorkspaceUserInvitationStatus Status { get; set; }

    public DateTime CreatedOn { get; set; }

    public required string InviterId { get; set; }

    public required string Code { get; set; }
}
