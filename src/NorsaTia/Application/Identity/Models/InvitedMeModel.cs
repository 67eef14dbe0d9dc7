/*
 * Shape of a workspace invitation sent to the current user, with workspace, inviter, status, time
 * and code; required members must be set on creation.
 */
using NorsaTia.Entities;

namespace NorsaTia.Application.Identity.Models;

public class InvitedMeModel
{
    public int Id { get; set; }

    public required string WorkspaceId { get; set; }

    public required string WorkspaceName { get; set; }

    public WorkspaceUserInvitationStatus Status { get; set; }

    public DateTime CreatedOn { get; set; }

    public required string InviterId { get; set; }

    public required string InviterName { get; set; }

    public required string Code { get; set; }
}
