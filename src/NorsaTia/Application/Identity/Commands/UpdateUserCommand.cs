/*
 * Request types for administering users. Each carries the current caller's identity plus a target
 * UserId, which the shared update handler acts on.
 */
using NorsaTia.Infrastructure;
using MediatR;

namespace NorsaTia.Application.Identity.Commands;

#region UpdateUserCommand
public class UpdateUserCommand : RequestCurrentUser, IRequest
{
    public string? DisplayName { get; set; }
    public string? AvatarUrl { get; set; }
    public string? Email { get; set; }
    public GenderType Gender { get; set; }
    /// <summary>
    /// The handler updates this user rather than the caller in CurrentUserId.
    /// </summary>
    public string? UserId { get; set; }
}

#endregion

#region DisableCommand
public class DisableUserCommand : RequestCurrentUser, IRequest
{
    public required string UserId { get; set; }
}
#endregion

#region ActivateCommand
public class ActivateUserCommand : RequestCurrentUser, IRequest
{
    public required string UserId { get; set; }
}
#endregion
#region ResetPasswordCommand
public class ResetPasswordCommand : RequestCurrentUser, IRequest
{
    /// <summary>
    /// The handler looks this id up first and throws if no user is found.
    /// </summary>
    public string? UserId { get; set; }
    public required string Password { get; set; }
}
#endregion

#region DeleteAvatarCommand
public class DeleteAvatarCommand : RequestCurrentUser, IRequest
{
    public string? UserId { get; set; }
}
#endregion
