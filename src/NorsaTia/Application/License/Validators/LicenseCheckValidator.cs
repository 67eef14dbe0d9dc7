/*
 * FluentValidation validator that checks any request against the license by sending a
 * CheckLicenseCommand through MediatR with the counts to be added. Each count must be zero or
 * more, and an invalid result adds its message as a failure.
 */
using NorsaTia.Application.License.Commands;
using EzGrid.License;
using FluentValidation;
using MediatR;

namespace NorsaTia.Application.License.Validators;

/// <summary>
/// 许可证校验器
/// </summary>
public class LicenseCheckValidator : AbstractValidator<IBaseRequest>
{
    public LicenseCheckValidator(ISender sender, int? addUserCount = 0, int? addAppCount = 0,
        int? addWorkspaceCount = 0)
    {
        // These rules test the captured constructor values, not properties of the request being
        // validated.
        RuleFor(x => addUserCount).GreaterThanOrEqualTo(0);
        RuleFor(x => addAppCount).GreaterThanOrEqualTo(0);
        RuleFor(x => addWorkspaceCount).GreaterThanOrEqualTo(0);

        // The rule covers the whole request but never reads it; only the counts reach
        // CheckLicenseCommand, and its Content and Key stay unset.
        RuleFor(x => x)
            .MustAsync(async (x, _, ctx, cancellation) =>
            {
                var result = await sender.Send(new CheckLicenseCommand()
                {
                    AddUserCount = addUserCount,
                    AddAppCount = addAppCount,
                    AddWorkspaceCount = addWorkspaceCount
                }, cancellation);
                if (!result.IsValid)
                {
                    ctx.AddFailure(result.Message);
                }

                return result.IsValid;
            });
    }
}
