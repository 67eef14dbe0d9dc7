/*
 * Requires a workspace id, a role key and a user id list. NotEmpty on the array rejects both null
 * and a zero-length list.
 */
using FluentValidation;

namespace NorsaTia.Application.Workspaces.Commands.Validators;

public class AddWorkspaceRoleMemberCommandValidator : AbstractValidator<AddWorkspaceRoleMemberCommand>
{
    public AddWorkspaceRoleMemberCommandValidator()
    {
        RuleFor(x => x.WorkspaceId).NotEmpty();
        RuleFor(x => x.RoleKey).NotEmpty();
        RuleFor(x => x.UserIds).NotEmpty();
    }
}
