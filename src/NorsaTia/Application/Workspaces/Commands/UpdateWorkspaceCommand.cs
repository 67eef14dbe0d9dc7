/*
 * Request to change a workspace's name, description and avatar, identified by Id.
 */
using FluentValidation;
using MediatR;

namespace NorsaTia.Application.Workspaces.Commands;

public class UpdateWorkspaceCommand : RequestCurrentUser, IRequest
{
    public string Id { get; set; } = null!;

    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public string? Avatar { get; set; }
}
