/*
 * Requires both the workspace id and the name, and reports each failure with a message looked up
 * through the string localizer.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Workspaces.Commands.Validators;

public class UpdateWorkspaceCommandValidator : AbstractValidator<UpdateWorkspaceCommand>
{
    public UpdateWorkspaceCommandValidator(IStringLocalizer t)
    {
        RuleFor(x => x.Id).NotEmpty().WithMessage(x => t["workspace id is required"]);
        RuleFor(x => x.Name).NotEmpty().WithMessage(x => t["workspace name is required"]);
    }
}
