/*
 * Requires a name of at most 128 characters and a non-empty email that passes FluentValidation's
 * email format check.
 */
using FluentValidation;

namespace NorsaTia.Application.Workspaces.Commands.Validators;

public class InviteUserToWorkspaceCommandValidator : AbstractValidator<InviteUserToWorkspaceCommand>
{
    public InviteUserToWorkspaceCommandValidator()
    {
        RuleFor(x => x.Name).NotEmpty().MaximumLength(128);
        RuleFor(x => x.Email).NotEmpty().EmailAddress();
    }
}
