/*
 * Validates a password change: both fields must be non-empty, and the new one must be at least 6
 * characters and differ from the current one.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Infrastructure.Identity.Requests;

public class UpdatePasswordRequest
{
    public string? CurrentPassword { get; set; }
    public string? NewPassword { get; set; }
}

public class UpdatePasswordRequestValidator : AbstractValidator<UpdatePasswordRequest>
{
    public UpdatePasswordRequestValidator(IStringLocalizer localizer)
    {
        RuleLevelCascadeMode = CascadeMode.Stop;

        RuleFor(x => x.CurrentPassword)
            .NotEmpty()
                .WithMessage(localizer["{0} is required", "current password"]);

        RuleFor(x => x.NewPassword)
                .NotEmpty().WithMessage(localizer["{0} is required", "new password"])
                .MinimumLength(6)
                .WithMessage(localizer["new password must be at least {0} characters long", 6])
            .NotEqual(x => x.CurrentPassword)
            .WithMessage(localizer["New password must be different from current password"]);
    }
}
