/*
 * Request to cancel one invitation, identified by its numeric id, within a workspace.
 */
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Workspaces.Commands;

public class CancelUserInvitationCommand : RequestCurrentUser, IRequest
{
    public string WorkspaceId { get; set; } = null!;

    public int InvitationId { get; set; }
}
