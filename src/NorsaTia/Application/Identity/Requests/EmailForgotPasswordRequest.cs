/*
 * Validates a forgot-password request: the email must be non-empty and pass FluentValidation's
 * lenient ASP.NET Core–compatible address check.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Identity.Requests;

public class EmailForgotPasswordRequest
{
    public string? Email { get; set; }
}

public class EmailForgotPasswordRequestValidator : AbstractValidator<EmailForgotPasswordRequest>
{
    public EmailForgotPasswordRequestValidator(IStringLocalizer localizer)
    {
        RuleFor(x => x.Email)
            .NotEmpty()
            .EmailAddress(FluentValidation.Validators.EmailValidationMode.AspNetCoreCompatible);
    }
}
