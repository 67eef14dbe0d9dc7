/*
 * Holds login input; the validator requires Account and Password and leaves WorkspaceId optional.
 */
using FluentValidation;

namespace NorsaTia.Application.Identity.Requests;

public sealed class LoginRequest
{
    public string? Account { get; set; }

    public string? Password { get; set; }

    public string? WorkspaceId { get; set; }
}

public class LoginRequestValidator : AbstractValidator<LoginRequest>
{
    public LoginRequestValidator()
    {
        RuleFor(x => x.Account).NotEmpty();
        RuleFor(x => x.Password).NotEmpty();
    }
}
