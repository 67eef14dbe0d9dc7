/*
 * Requires a workspace id, key and name. Permissions only has to be non-null, so an empty array
 * passes.
 */
using NorsaTia.Entities;
using FluentValidation;

namespace NorsaTia.Application.Workspaces.Commands.Validators;

public class CreateWorkspaceRoleCommandValidator : AbstractValidator<CreateWorkspaceRoleCommand>
{
    public CreateWorkspaceRoleCommandValidator()
    {
        RuleFor(x => x.WorkspaceId).NotEmpty();
        RuleFor(x => x.Key).NotEmpty();
        RuleFor(x => x.Name).NotEmpty();
        RuleFor(x => x.Permissions).NotNull();
    }
}
