/*
 * Registration input. The strings default to empty, while the verification code and workspace id
 * may be absent.
 */
namespace NorsaTia.Infrastructure.Identity.Requests;

public class RegisterUserRequest
{
    public string UserName { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string? VerificationCode { get; set; }

    public string? WorkspaceId { get; set; }
}
