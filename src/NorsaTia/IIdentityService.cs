/*
 * Contract for user identity operations: looking up a user's name or their details within a
 * workspace, registration, password reset and change, profile update and avatar removal. The write
 * operations report their outcome through the IResult wrapper; registration returns an IResult
 * carrying a string.
 */
using IResult = NorsaTia.Infrastructure.Wrapper.IResult;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Infrastructure.Identity;
using NorsaTia.Infrastructure.Identity.Requests;
using NorsaTia.Infrastructure.Services;
using NorsaTia.Infrastructure.Wrapper;
using NorsaTia.Services;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.DependencyInjection;
using NorsaTia.ServerSentEvents;
using NorsaTia.Application.Storage.Services;
using NorsaTia.Application.Workspaces;

namespace NorsaTia;

public interface IIdentityService : ITransientService
{
    Task<string> GetUserNameAsync(string userId);

    /// <summary>
    /// The result is nullable, so callers must handle the case where no user is returned for this
    /// user and workspace pair.
    /// </summary>
    Task<AuthenticatedUserModel?> GetUserAsync(string userId, string workspaceId);

    /// <summary>
    /// Email verification is skipped only when a caller passes true; the default is false.
    /// </summary>
    Task<IResult<string>> RegisterAsync(RegisterUserRequest request, string origin, bool skipEmailVerification = false);

    Task<IResult> ResetPasswordAsync(ResetPasswordRequest request, bool skipEmailVerification = false);

    Task<IResult> UpdatePasswordAsync(string userId, string currentPassword, string newPassword);

    /// <summary>
    /// userId is nullable here, unlike in the other user-scoped members.
    /// </summary>
    Task<IResult> UpdateProfileAsync(UpdateProfileRequest request, string? userId);

    Task<IResult> DeleteAvatarAsync(string userId);
}
