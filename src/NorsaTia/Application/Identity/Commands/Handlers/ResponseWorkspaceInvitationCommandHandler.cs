/*
 * Applies the current user's answer to a workspace invitation found by its code. Only pending
 * invitations can be answered. Accepting marks the invitation accepted and adds the current user
 * as a joined member. Rejecting only marks it rejected. Each branch saves its changes with one
 * SaveChanges call.
 */
using NorsaTia.Application.Identity.Models;
using NorsaTia.Application.Workspaces;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Services;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Identity.Commands.Handlers;

public class ResponseWorkspaceInvitationCommandHandler : IRequestHandler<ResponseWorkspaceInvitationCommand>
{
    private readonly ApplicationDbContext db;
    private readonly IStringLocalizer localizer;
    private readonly IDateTime _dateTime;

    public ResponseWorkspaceInvitationCommandHandler(ApplicationDbContext db, IStringLocalizer localizer, IDateTime time)
    {
        this.db = db;
        this.localizer = localizer;
        _dateTime = time;
    }

    public async Task Handle(ResponseWorkspaceInvitationCommand request, CancellationToken cancellationToken)
    {
        var invitation = await db.WorkspaceInvitations
            .Where(w => w.Code == request.Code)
            .FirstOrDefaultAsync(cancellationToken);

        // Because only Pending passes, a second answer to the same code fails, which stops a
        // repeat accept from adding a second membership row.
        if (invitation is null || invitation.Status is not WorkspaceUserInvitationStatus.Pending)
        {
            throw new PreconditionException(localizer["invitation not exists"]);
        }

        switch (request.Response)
        {
            case WorkspaceInvitationResponseType.Accept:
                invitation.Status = WorkspaceUserInvitationStatus.Accepted;
                // The member row uses the responding user's id, not anything stored on the
                // invitation, and records the inviter as its creator.
                db.WorkspaceUsers.Add(new WorkspaceUser()
                {
                    WorkspaceId = invitation.WorkspaceId,
                    UserId = request.CurrentUserId,
                    Status = WorkspaceUserStatus.Joined,
                    CreatedOn = _dateTime.Now,
                    CreatedBy = invitation.InviterId,
                });
                // The status change and the new membership are written by this single save.
                await db.SaveChangesAsync(cancellationToken);
                break;
            case WorkspaceInvitationResponseType.Reject:
                invitation.Status = WorkspaceUserInvitationStatus.Rejected;

                await db.SaveChangesAsync(cancellationToken);
                break;
            default:
                // Any value other than Accept or Reject ends here before anything is saved, so the
                // invitation stays pending.
                throw new ArgumentOutOfRangeException(localizer["invalid response type"]);
        }
    }
}
