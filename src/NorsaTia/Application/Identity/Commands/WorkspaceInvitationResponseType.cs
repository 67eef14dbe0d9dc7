/*
 * A user's answer to a workspace invitation: Accept (0) or Reject (1).
 */
using NorsaTia.Application.Identity.Queries;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Wrapper;
using NorsaTia.ServerSentEvents;
using MediatR;

namespace NorsaTia.Application.Identity.Commands;

public enum WorkspaceInvitationResponseType
{
    Accept = 0,
    Reject = 1
}
