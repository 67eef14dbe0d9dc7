/*
 * Request to invite a person, given by name and email address, into a workspace.
 */
using System.Text.Json.Serialization;
using FluentValidation;
using MediatR;

namespace NorsaTia.Application.Workspaces.Commands;

public class InviteUserToWorkspaceCommand : RequestCurrentUser, IRequest
{
    public string WorkspaceId { get; set; } = null!;

    public string Name { get; set; } = null!;

    public string Email { get; set; } = null!;
}
