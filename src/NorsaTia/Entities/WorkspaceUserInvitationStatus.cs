/*
 * Invitation states: Pending (0), Accepted (1), Rejected (2) and Cancelled (-1).
 */
namespace NorsaTia.Entities;

public enum WorkspaceUserInvitationStatus
{
    Cancelled = -1,
    Pending = 0,
    Accepted = 1,
    Rejected = 2
}
