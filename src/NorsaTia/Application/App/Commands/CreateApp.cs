/*
 * Validates a new-app request by bounding its text fields, requiring its settings, template and UI
 * data, and applying the license rules.
 */
using System.Text.Json;
using NorsaTia.Application.License.Validators;
using NorsaTia.Entities;
using FluentValidation;
using MediatR;
using System.ComponentModel;

namespace NorsaTia.Application.App.Commands;

public class CreateAppCommandValidator : AbstractValidator<CreateAppCommand>
{
    public CreateAppCommandValidator(ISender sender)
    {
        RuleFor(x => x.Name).NotEmpty().MaximumLength(100);
        RuleFor(x => x.Description).NotEmpty().MaximumLength(2000);
        RuleFor(x => x.AvatarUrl).MaximumLength(2048);
        RuleFor(x => x.Settings).NotNull();
        RuleFor(x => x.ContextSettings).NotNull();
        RuleFor(x => x.Status).IsInEnum();
        RuleFor(x => x.Template).NotEmpty();
        RuleFor(x => x.UiData).NotNull();
        // Includes the license rules, passing addAppCount as 1 for the single app this command
        // creates.
        Include(new LicenseCheckValidator(sender, addAppCount: 1));
    }
}
