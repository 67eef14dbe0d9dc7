/*
 * Same rules as role creation: workspace id, key and name must be non-empty, while an empty
 * Permissions array is accepted.
 */
using NorsaTia.Entities;
using FluentValidation;

namespace NorsaTia.Application.Workspaces.Commands.Validators;

public class UpdateWorkspaceRoleCommandValidator : AbstractValidator<UpdateWorkspaceRoleCommand>
{
    public UpdateWorkspaceRoleCommandValidator()
    {
        RuleFor(x => x.WorkspaceId).NotEmpty();
        RuleFor(x => x.Key).NotEmpty();
        RuleFor(x => x.Name).NotEmpty();
        RuleFor(x => x.Permissions).NotNull();
    }
}
