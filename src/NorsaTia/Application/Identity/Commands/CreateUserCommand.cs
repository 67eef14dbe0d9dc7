/*
 * A request to register a user, carrying the profile fields and password that the handler passes
 * on to identity registration.
 */
using MediatR;
using NorsaTia.Infrastructure.Wrapper;

namespace NorsaTia.Application.Identity.Commands;

public class CreateUserCommand : IRequest<IResult<string>>
{
    public string? UserName { get; set; }
    public required string DisplayName { get; set; }
    public required string Email { get; set; }
    public required string Password { get; set; }
    /// <summary>
    /// Verification is skipped unless the caller explicitly sets this to false.
    /// </summary>
    public bool SkipEmailVerification { get; set; } = true;
    public string? WorkspaceId { get; set; }
    public string? Origin { get; set; }
}
