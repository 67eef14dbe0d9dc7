/*
 * Rejects an invitation id of zero, because NotEmpty treats the default int value as empty.
 */
using FluentValidation;

namespace NorsaTia.Application.Workspaces.Commands.Validators;

public class CancelUserInvitationCommandValidator : AbstractValidator<CancelUserInvitationCommand>
{
    public CancelUserInvitationCommandValidator()
    {
        RuleFor(x => x.InvitationId).NotEmpty();
    }
}
