/*
 * Holds editable profile fields and validates them. Only DisplayName and Email are checked;
 * AvatarUrl and Gender pass through without any rule.
 */
using FluentValidation;
using FluentValidation.Validators;
using Microsoft.Extensions.Localization;
using GenderType = NorsaTia.Infrastructure.GenderType;

namespace NorsaTia.Infrastructure.Identity.Requests;


public class UpdateProfileRequest
{
    public string? DisplayName { get; set; }

    public string? AvatarUrl { get; set; }

    public string? Email { get; set; }

    public GenderType Gender { get; set; }
}

public class UpdateProfileRequestValidator : AbstractValidator<UpdateProfileRequest>
{
    public UpdateProfileRequestValidator(IStringLocalizer localizer)
    {
        RuleLevelCascadeMode = CascadeMode.Stop;

        RuleFor(x => x.DisplayName)
            .NotEmpty().WithMessage(localizer["{0} is required", "display_name"]);
        
        // Stop means an empty email reports only the required message, not the format error as
        // well.
        RuleFor(x => x.Email)
            .NotEmpty().WithMessage(localizer["{0} is required", "email"])
            .EmailAddress(EmailValidationMode.AspNetCoreCompatible)
            .WithMessage(x => localizer["email {0} is invalid", x.Email]);
    }
}
