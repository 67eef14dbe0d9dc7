/*
 * Cancels a workspace invitation on behalf of a workspace admin. It requires a workspace id and
 * checks that the caller holds workspace-admin in that workspace. It then loads the invitation,
 * confirms it belongs to the same workspace and is still Pending, marks it Cancelled and saves.
 */
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace NorsaTia.Application.Workspaces.Commands.Handlers;

public class CancelUserInvitationCommandHandler : IRequestHandler<CancelUserInvitationCommand>
{
    private readonly ApplicationDbContext _db;

    public CancelUserInvitationCommandHandler(ApplicationDbContext db)
    {
        _db = db;
    }

    public async Task Handle(CancelUserInvitationCommand request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.WorkspaceId))
        {
            throw new NotFoundException("Workspace not found");
        }

        var currentWorkspaceMember = await _db.WorkspaceUsers.Where(w => w.UserId == request.CurrentUserId && w.WorkspaceId == request.WorkspaceId).FirstOrDefaultAsync(cancellationToken);
        if (currentWorkspaceMember == null || !currentWorkspaceMember.Roles.Contains("workspace-admin"))
        {
            throw new NotFoundException("Permission denied");
        }

        var invitation = await _db.WorkspaceInvitations.FindAsync([request.InvitationId], cancellationToken);

        // Comparing WorkspaceId stops an invitation from another workspace from being cancelled
        // through this one.
        if (invitation == null || invitation.WorkspaceId != request.WorkspaceId)
        {
            throw new NotFoundException("invitation not exists");
        }
        // Only Pending invitations can move to Cancelled; any other status is rejected.
        if (invitation.Status != WorkspaceUserInvitationStatus.Pending)
        {
            throw new PreconditionException("invitation is cannot be cancelled");
        }

        invitation.Status = WorkspaceUserInvitationStatus.Cancelled;
        await _db.SaveChangesAsync(cancellationToken);
    }
}
