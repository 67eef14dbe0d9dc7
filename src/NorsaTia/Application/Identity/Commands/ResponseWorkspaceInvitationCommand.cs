/*
 * A request naming an invitation by its code and whether the current user accepts it.
 */
using NorsaTia.Application.Identity.Models;
using MediatR;

namespace NorsaTia.Application.Identity.Commands;

public class ResponseWorkspaceInvitationCommand : RequestCurrentUser, IRequest
{
    public WorkspaceInvitationResponseType Response { get; set; }
    public string Code { get; set; }
}
