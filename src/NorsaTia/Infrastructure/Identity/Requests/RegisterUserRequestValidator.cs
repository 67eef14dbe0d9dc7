/*
 * Validates a registration request against the identity store through UserManager. Each property's
 * chain stops at its first failure. The user-name and email lookups are asynchronous, so callers
 * should validate with ValidateAsync.
 */
using FluentValidation;
using FluentValidation.Validators;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Localization;
using NorsaTia.Infrastructure.Extensions;

namespace NorsaTia.Infrastructure.Identity.Requests;

public class RegisterUserRequestValidator : AbstractValidator<RegisterUserRequest>
{
    public RegisterUserRequestValidator(IStringLocalizer localizer, UserManager<ApplicationUser> userManager)
    {
        RuleLevelCascadeMode = CascadeMode.Stop;

        // The user name is optional: both When conditions skip the checks for a null or empty
        // name. A name made only of letters, digits, hyphens and underscores, up to 200
        // characters, is then checked for a duplicate.
        RuleFor(x => x.UserName)
            .Matches("^[a-zA-Z0-9-_]{1,200}$")
                .When(x => x.UserName.IsNotNullAndEmpty())
            .WithMessage(localizer["{0} is invalid", "user_name"])
            .MustAsync(async (userName, _) => await userManager.FindByNameAsync(userName) is null)
                .When(x => x.UserName.IsNotNullAndEmpty())
            .WithMessage(x => localizer["user {0} already exists", x.UserName]);

        RuleFor(x => x.DisplayName)
            .NotEmpty().WithMessage(localizer["{0} is required", "display_name"]);

        // The store lookup runs only after the email is non-empty and well formed.
        RuleFor(x => x.Email)
            .NotEmpty().WithMessage(localizer["{0} is required", "email"])
            .EmailAddress(EmailValidationMode.AspNetCoreCompatible)
                .WithMessage(x => localizer["email {0} is invalid", x.Email])
            .MustAsync(async (email, _) => await userManager.FindByEmailAsync(email) is null)
                .WithMessage(x => localizer["The email {0} has already been registered.", x.Email]);

        RuleFor(x => x.VerificationCode)
            .NotEmpty().WithMessage(localizer["{0} is required", "verification_code"]);

        // A password shorter than 6 characters fails.
        RuleFor(x => x.Password)
            .NotEmpty().WithMessage(localizer["{0} is required", "password"])
            .MinimumLength(6)
                .WithMessage(localizer["{0} is invalid", "password"])
                .WithMessage(localizer["password must be at least {0} characters long", 6]);
    }
}
