/*
 * Turns the incoming workspace-creation DTO into the command the handler consumes. ToCommand
 * copies matching properties with Mapster, then sets CurrentUserId itself.
 */
using NorsaTia.Application.License.Validators;
using NorsaTia.Entities;
using NorsaTia.Infrastructure;
using Mapster;
using FluentValidation;
using MediatR;

namespace NorsaTia.Application.Workspaces.Commands;

public class CreateWorkspaceCommandDto : RequestCurrentUser, IBaseRequest
{
    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public string? Avatar { get; set; }

    public CreateWorkspaceCommand ToCommand()
    {
        var command = this.Adapt<CreateWorkspaceCommand>();
        // Assigned after mapping so the command's required CurrentUserId always holds this DTO's
        // value.
        command.CurrentUserId = CurrentUserId;
        return command;
    }
}

public class CreateWorkspaceCommand : IRequest<Workspace>
{
    public required string Name { get; set; }

    public string? Description { get; set; }

    public string? Avatar { get; set; }

    public required string CurrentUserId { get; set; }
}
