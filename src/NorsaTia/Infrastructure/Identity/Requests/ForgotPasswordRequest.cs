/*
 * Holds the email for a forgot-password request and validates it with localized messages.
 */
using FluentValidation;
using FluentValidation.Validators;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Infrastructure.Identity.Requests;

public class ForgotPasswordRequest
{
    public string? Email { get; set; }
}

public class ForgotPasswordRequestValidator : AbstractValidator<ForgotPasswordRequest>
{
    public ForgotPasswordRequestValidator(IStringLocalizer localizer)
    {
        // With Stop, an empty email gets only the required message and the format check is
        // skipped.
        RuleLevelCascadeMode = CascadeMode.Stop;

        RuleFor(x => x.Email)
            .NotEmpty().WithMessage(localizer["{0} is required", "email"])
            .EmailAddress(EmailValidationMode.AspNetCoreCompatible)
                .WithMessage(x => localizer["email {0} is invalid", x.Email]);
    }
}
