/*
 * Holds the email, new password and verification code for a password reset and validates each one
 * with localized messages. No check here ties the code to the email.
 */
using FluentValidation;
using FluentValidation.Validators;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Infrastructure.Identity.Requests;

public class ResetPasswordRequest
{
    public string? Email { get; set; }
    public string? Password { get; set; }
    public string? VerificationCode { get; set; }
}

public class ResetPasswordRequestValidator : AbstractValidator<ResetPasswordRequest>
{
    public ResetPasswordRequestValidator(IStringLocalizer localizer)
    {
        // Each property stops at its first failure, so one field never reports more than one
        // message.
        RuleLevelCascadeMode = CascadeMode.Stop;

        RuleFor(x => x.Email)
            .NotEmpty().WithMessage(localizer["{0} is required", "email"])
            .EmailAddress(EmailValidationMode.AspNetCoreCompatible)
                .WithMessage(x => localizer["email {0} is invalid", x.Email]);

        // An empty password gets only the required message; a non-empty one under 6 characters
        // fails the length rule.
        RuleFor(x => x.Password)
            .NotEmpty().WithMessage(localizer["{0} is required", "password"])
            .MinimumLength(6)
                .WithMessage(localizer["{0} is invalid", "password"])
                .WithMessage(localizer["password must be at least {0} characters long", 6]);

        // This message names the field with a space rather than an underscore.
        RuleFor(x => x.VerificationCode)
            .NotEmpty().WithMessage(localizer["{0} is required", "verification code"]);
    }
}
