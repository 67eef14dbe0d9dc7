/*
 * Requires a workspace name with a localized failure message. It also includes the rules of
 * LicenseCheckValidator, built with the sender and the arguments 0, 0 and 1.
 */
using NorsaTia.Application.License.Validators;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Workspaces.Commands.Validators;

public class CreateWorkspaceDtoValidator : AbstractValidator<CreateWorkspaceCommandDto>
{
    public CreateWorkspaceDtoValidator(ISender sender, IStringLocalizer localizer)
    {
        RuleFor(x => x.Name).NotEmpty().WithMessage(x => localizer["workspace name is required"]);

        Include(new LicenseCheckValidator(sender, 0, 0, 1));
    }
}
