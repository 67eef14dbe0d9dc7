/*
 * Builds and caches the authenticated user model and carries out account actions on Identity:
 * registration, password reset and change, profile and avatar edits. GetUserAsync merges the
 * user's system role names, the "permissions" claims of those roles and, when the user is a member
 * of the requested workspace, that workspace's role permissions, and caches the model for 7200
 * seconds per user and workspace. Registration and password reset first pass an emailed code
 * through the verification service, which deletes it on success, unless the caller skips the
 * check. Registration and both password methods throw PreconditionException on failure, while
 * profile and avatar edits return failed results.
 */
#region

using IResult = NorsaTia.Infrastructure.Wrapper.IResult;
using NorsaTia.Cache;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Infrastructure.Identity;
using NorsaTia.Infrastructure.Identity.Requests;
using NorsaTia.Infrastructure.Services;
using NorsaTia.Infrastructure.Wrapper;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

#endregion



#nullable disable

namespace NorsaTia.Services.Implementations;

public class IdentityService : IIdentityService, ITransientService
{
    private readonly ICache _cache;
    private readonly ILogger<IdentityService> _logger;
    private readonly IStringLocalizer _localizer;
    private readonly IVerificationService _verificationService;

    /// <summary>
    /// Used directly for the workspace membership, workspace and workspace role tables, which the
    /// Identity managers don't reach.
    /// </summary>
    private readonly ApplicationDbContext _db;
    private readonly RoleManager<ApplicationRole> _roleManager;
    private readonly UserManager<ApplicationUser> _userManager;

    public IdentityService(
        ICache cache,
        ILogger<IdentityService> logger,
        IStringLocalizer localizer,
        IVerificationService verificationService,
        ApplicationDbContext db,
        RoleManager<ApplicationRole> roleManager,
        UserManager<ApplicationUser> userManager)
    {
        _cache = cache;
        _logger = logger;
        _localizer = localizer;
        _verificationService = verificationService;
        _db = db;
        _roleManager = roleManager;
        _userManager = userManager;
    }

    /// <summary>
    /// Returns null for an unknown user id; workspaceId only adds workspace data when a membership
    /// row for that exact user and workspace exists.
    /// </summary>
    public async Task<AuthenticatedUserModel> GetUserAsync(string userId, string? workspaceId = null)
    {
        // A fixed id skips the user store and the cache and gets a built-in model with the
        // system-admin role and one fixed permission string.
        if (userId == "zalralor")
        {
            return new AuthenticatedUserModel
            {
                UserId = userId,
                WorkspaceId = "norsatia",
                DisplayName = "System",
                SystemRoles = ["system-admin"],
                Permissions =
                [
                    "norsatia.*"
                ]
            };
        }

        // The key includes the workspace, so one user has a separate entry per workspace: user u1
        // in w1 keys as AuthenticatedUserModel:u1:w1, and with no workspace as
        // AuthenticatedUserModel:u1: with a trailing colon.
        var key = $"{nameof(AuthenticatedUserModel)}:{userId}:{workspaceId}";
        // Cache hits are returned as stored, so role, permission or profile changes appear here
        // only after the entry expires or is evicted.
        if (_cache.ContainsKey(key)) return _cache.Get<AuthenticatedUserModel>(key);
        var user = await _userManager.FindByIdAsync(userId);
        if (user is not null)
        {
            var sysRoleNames = await _userManager.GetRolesAsync(user);
            var sysRoles = _roleManager.Roles
                .Where(w => sysRoleNames.Contains(w.Name))
                .Select(s => s)
                .ToArray();

            // A set, so a permission granted by several system or workspace roles appears once in
            // the result.
            var rolePermissions = new HashSet<string>();
            foreach (var r in sysRoles)
            {
                var roleClaims = await _roleManager.GetClaimsAsync(r);
                foreach (var roleClaim in roleClaims)
                {
                    // Only claims of type "permissions" count; any other role claim type is
                    // skipped.
                    if (roleClaim.Type != "permissions") continue;

                    rolePermissions.Add(roleClaim.Value);
                }
            }

            var workspaceUserInfo = await _db.WorkspaceUsers.FirstOrDefaultAsync(
                a => a.WorkspaceId == workspaceId && a.UserId == userId);

            if (workspaceUserInfo != null)
            {
                // FirstAsync throws if the workspace row is missing while a membership row still
                // names it.
                var ws = await _db.Workspaces.FirstAsync(a => a.Id == workspaceId);

                // The membership stores role keys; only roles of this same workspace whose key is
                // listed contribute, so a key of editor pulls in this workspace's editor
                // permissions but not another workspace's editor role.
                if (workspaceUserInfo.Roles.Length > 0)
                {
                    var roles = _db.WorkspaceRoles
                        .Where(w => w.WorkspaceId == workspaceId && workspaceUserInfo.Roles.Contains(w.Key))
                        .ToArray();
                    var rolePerms = roles.SelectMany(r => r.Permissions).Distinct().ToArray();

                    rolePermissions.AddRange(rolePerms);
                }

                _logger.LogDebug("save user into cache: {UserId}", user.Id);
                var wsUserModel = new AuthenticatedUserModel
                {
                    UserId = user.Id,
                    AvatarUrl = user.AvatarUrl,
                    Account = user.UserName,
                    Gender = user.Gender,
                    Email = user.Email,
                    WorkspaceId = workspaceId,
                    WorkspaceName = ws.Name,
                    WorkspaceRoles = workspaceUserInfo.Roles,
                    DisplayName = user.DisplayName,
                    IsActivated = user.IsActivated,
                    IsDeleted = user.IsDeleted,
                    IsDisabled = user.IsDisabled,
                    SystemRoles = sysRoleNames.ToArray(),
                    Permissions = rolePermissions.ToArray()
                };
                // 缓存2小时
                _cache.Set(key, wsUserModel, 7200);

                return wsUserModel;
            }

            // No membership row matched, so workspace fields stay unset and permissions come from
            // system roles alone; this model is cached under the same key.
            var userModel = new AuthenticatedUserModel
            {
                UserId = user.Id,
                AvatarUrl = user.AvatarUrl,
                Account = user.UserName,
                Gender = user.Gender,
                Email = user.Email,
                DisplayName = user.DisplayName,
                IsActivated = user.IsActivated,
                IsDeleted = user.IsDeleted,
                IsDisabled = user.IsDisabled,
                SystemRoles = sysRoleNames.ToArray(),
                Permissions = rolePermissions.ToArray()
            };
            // 缓存2小时
            _cache.Set(key, userModel, 7200);

            return userModel;
        }

        // Missing users are not cached, so every lookup of an unknown id reaches the user store
        // again.
        _logger.LogWarning("user not found: {UserId}", userId);
        return null;
    }

    /// <summary>
    /// Unless skipped, the emailed code is checked, and deleted when valid, before the
    /// duplicate-email test, so a taken email is reported only after a valid code.
    /// </summary>
    public async Task<IResult<string>> RegisterAsync(
        RegisterUserRequest request,
        string origin,
        bool skipEmailVerification = false)
    {
        if (!skipEmailVerification &&
            !await _verificationService.VerifyCodeAsync(ContactType.EmailVerification,
                request.Email, request.VerificationCode))
        {
            throw new PreconditionException(_localizer["Verification code is incorrect."]);
        }

        // Accounts start email-confirmed and activated; no separate confirmation step follows in
        // this method.
        var user = new ApplicationUser
        {
            UserName = request.UserName,
            DisplayName = request.DisplayName,
            Email = request.Email,
            EmailConfirmed = true,
            IsActivated = true,
        };

        if (await _userManager.FindByEmailAsync(request.Email) is not null)
        {
            throw new PreconditionException(string.Format(_localizer["Email {0} is already registered."],
                request.Email));
        }

        // CreateAsync runs Identity's password and user validators; when they fail only the first
        // error description is thrown.
        var result = await _userManager.CreateAsync(user, request.Password);
        if (result.Succeeded)
        {
            var messages = new List<string>
            {
                string.Format(_localizer["User {0} Registered."], user.UserName)
            };

            // The new user's id is the result data, alongside a localized registration message.
            return await Result<string>.SuccessAsync(user.Id, messages);
        }

        throw new PreconditionException(
            result.Errors.Select(a => a.Description).First());
    }

    /// <summary>
    /// No reset link is involved: once the code checks out, a reset token is generated and redeemed
    /// at once to set the new password.
    /// </summary>
    public async Task<IResult> ResetPasswordAsync(ResetPasswordRequest request, bool skipEmailVerification = false)
    {
        if (
            !skipEmailVerification &&
            !await _verificationService.VerifyCodeAsync(ContactType.EmailResetPassword,
                request.Email, request.VerificationCode)
           )
        {
            throw new PreconditionException(_localizer["Verification code is incorrect."]);
        }

        var user = await _userManager.FindByEmailAsync(request.Email);

        if (user == null)
        {
            throw new PreconditionException(_localizer["Account with this email does not exist or is disabled"]);
        }

        var token = await _userManager.GeneratePasswordResetTokenAsync(user);
        var result = await _userManager.ResetPasswordAsync(user, token, request.Password);

        if (result.Succeeded)
        {
            return await Result.SuccessAsync(_localizer["Password Reset Successful!"]);
        }

        // The Identity error is logged as is, while callers only see a generic localized message.
        _logger.LogWarning(result.Errors.First().Description);

        throw new PreconditionException(_localizer["An Error has occurred!"]);
    }

    public async Task<IResult> UpdatePasswordAsync(string userId, string currentPassword, string newPassword)
    {
        var user = await _userManager.FindByIdAsync(userId);

        if (user is null)
        {
            throw new PreconditionException(_localizer["An Error has occurred!"]);
        }

        // Checking the current password first gives it a message of its own; any later failure
        // throws the first Identity error description.
        var isPasswordCorrect = await _userManager.CheckPasswordAsync(user, currentPassword);
        if (!isPasswordCorrect)
            throw new PreconditionException(_localizer["Current Password is incorrect."]);

        var result = await _userManager.ChangePasswordAsync(user, currentPassword, newPassword);
        if (result.Succeeded)
            return await Result.SuccessAsync(_localizer["Password Update Successful!"]);

        throw new PreconditionException(result.Errors.Select(a => a.Description).First());
    }

    /// <summary>
    /// Email uniqueness is checked against other users only, so keeping one's own email passes.
    /// </summary>
    public async Task<IResult> UpdateProfileAsync(UpdateProfileRequest request, string userId)
    {
        var user = await _userManager.FindByEmailAsync(request.Email);
        if (user != null && user.Id != userId)
        {
            return await Result.FailAsync(string.Format(_localizer["Email {0} is already used."], request.Email));
        }

        var userToUpdate = await _userManager.FindByIdAsync(userId);
        if (userToUpdate is null)
        {
            return await Result.FailAsync(_localizer["User Not Found."]);
        }
        
        // A blank or missing avatar URL keeps the stored avatar; DeleteAvatarAsync is the way to
        // clear it.
        if (!string.IsNullOrWhiteSpace(request.AvatarUrl))
        {
            userToUpdate.AvatarUrl = request.AvatarUrl;
        }

        userToUpdate.DisplayName = request.DisplayName;
        userToUpdate.Gender = request.Gender;

        userToUpdate.Email = request.Email;

        var result = await _userManager.UpdateAsync(userToUpdate);
        // Identity error descriptions are used as localizer keys, so ones with no translation come
        // back unchanged.
        var errors = result.Errors.Select(e => _localizer[e.Description].ToString()).ToList();
        return result.Succeeded ? await Result.SuccessAsync() : await Result.FailAsync(errors);
    }

    /// <summary>
    /// Goes through GetUserAsync with no workspace, so the name may come from that cache, and is
    /// null for an unknown user.
    /// </summary>
    public async Task<string> GetUserNameAsync(string userId)
    {
        var user = await GetUserAsync(userId);
        return user?.DisplayName;
    }

    public async Task<IResult> DeleteAvatarAsync(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user is null)
        {
            return await Result.FailAsync(_localizer["User Not Found."]);
        }

        // The avatar becomes null rather than a default value.
        user.AvatarUrl = null;
        var result = await _userManager.UpdateAsync(user);
        var errors = result.Errors.Select(e => _localizer[e.Description].ToString()).ToList();
        return result.Succeeded ? await Result.SuccessAsync() : await Result.FailAsync(errors);
    }
}
