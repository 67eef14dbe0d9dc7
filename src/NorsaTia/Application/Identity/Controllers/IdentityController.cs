/*
 * Serves the signed-in user's account endpoints under /api/identity: password recovery and change,
 * profile reading and editing, the user's workspace list, and workspace invitations. Each action
 * either calls an injected service, queries ApplicationDbContext directly, or dispatches a command
 * through Sender from the ApiController base. CurrentUserId and CurrentWorkspaceId come from that
 * base, so no action lets the caller name another user. The forgot-password, reset-password and
 * invitation-lookup actions are marked AllowAnonymous.
 */
using NorsaTia.Application.Identity.Commands;
using NorsaTia.Application.Identity.Models;
using NorsaTia.Application.Identity.Requests;
using NorsaTia.Application.Workspaces;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Infrastructure.Identity;
using NorsaTia.Infrastructure.Identity.Requests;
using NorsaTia.Infrastructure.Security;
using NorsaTia.Models;
using NorsaTia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace NorsaTia.Application.Identity.Controllers;

/// <summary>
/// The verification service is used only by forgot-password, and the logger only by the profile
/// read.
/// </summary>
[Route("/api/identity")]
public class IdentityController(
    IIdentityService identityService,
    IVerificationService verificationService,
    ILogger<IdentityController> logger) : ApiController
{

    /// <summary>
    /// 发送邮箱验证码
    /// </summary>
    [HttpPost("forgot-password")]
    [AllowAnonymous]
    [ProducesResponseType<EmailVerificationResult>(200)]
    public async Task<IActionResult> SendEmailVerificationAsync([FromBody] EmailForgotPasswordRequest request,
        [FromServices] UserManager<ApplicationUser> userManager, [FromServices] IStringLocalizer localizer)
    {
        var user = await userManager.FindByEmailAsync(request.Email);
        // A missing, disabled or unconfirmed account gets the same 200 body as a real send, so the
        // response does not show whether the email is registered.
        if (user is null || user.IsDisabled || !await userManager.IsEmailConfirmedAsync(user))
        {
            return Ok(new EmailVerificationResult(300));
        }


        // The same value, 300, is passed to the sender and returned in the result, so the two stay
        // in step.
        var result = await verificationService.SendVerificationCodeAsync(ContactType.EmailResetPassword, request.Email, 300);
        // A failed send becomes a PreconditionException carrying the service's first message.
        return result.Succeeded
            ? Ok(new EmailVerificationResult(300))
            : throw new PreconditionException(result.Messages.First());
    }

    /// <summary>
    /// 重置密码
    /// </summary>
    [HttpPost("reset-password")]
    [AllowAnonymous]
    public async Task<IActionResult> ResetPasswordAsync(ResetPasswordRequest request)
    {
        var result = await identityService.ResetPasswordAsync(request);
        return Ok(result);
    }

    /// <summary>
    /// 修改当前用户密码
    /// </summary>
    [HttpPost("change-password")]
    public async Task<IActionResult> ChangePasswordAsync(UpdatePasswordRequest request)
    {
        var result = await identityService.UpdatePasswordAsync(CurrentUserId, request.CurrentPassword, request.NewPassword);
        return Ok(result);
    }

    /// <summary>
    /// 获取当前用户信息
    /// </summary>
    [HttpGet("profile")]
    public async Task<IActionResult> GetCurrentUser()
    {
        var userInfo = await identityService.GetUserAsync(CurrentUserId, CurrentWorkspaceId)
            ?? throw new NotFoundException("未找到该用户");
        // Permissions are logged joined by ";", for example "a;b" for two entries.
        logger.LogDebug("Get current user permission:{Permissions}", string.Join(";", userInfo.Permissions));

        // canCreateWorkspace is computed from the user's own permission list, checked against
        // "norsatia.create_workspace" and "*".
        return Ok(new { userInfo, CurrentWorkspaceId, userInfo.WorkspaceName, canCreateWorkspace = new PermissionSet(userInfo.Permissions).Allows("norsatia.create_workspace", "*") });
    }

    /// <summary>
    /// 获取当前用户所属工作空间
    /// </summary>
    [HttpGet("profile/workspaces")]
    [ProducesResponseType<IEnumerable<WorkspaceModel>>(200)]
    public async Task<IActionResult> GetCurrentUserWorkspaces([FromServices] ApplicationDbContext dbContext)
    {
        var userInfo = await identityService.GetUserAsync(CurrentUserId, CurrentWorkspaceId)
    ?? throw new NotFoundException("未找到该用户");

        // Only memberships with status Joined count. The map from workspace id to roles is built
        // in memory with a synchronous query.
        var workspaceRoles = dbContext.WorkspaceUsers.AsNoTracking().Where(w => w.UserId == userInfo.UserId && w.Status == WorkspaceUserStatus.Joined).Select(s => new { s.WorkspaceId, s.Roles }).ToDictionary(s => s.WorkspaceId, s => s.Roles);
        var workspaceIds = workspaceRoles.Select(s => s.Key).ToArray();

        // Workspaces that are deleted or disabled are dropped even when the user has joined them,
        // and the rest are ordered newest first. For example, with joined workspaces A and B where
        // B is disabled, only A is returned.
        var models = dbContext.Workspaces.AsNoTracking().Where(w => w.IsDeleted == false && w.IsDisabled == false && workspaceIds.Contains(w.Id)).OrderByDescending(o => o.CreatedOn).Select(s => WorkspaceModel.FromDomain(s)).ToList();
        foreach (var workspace in models)
        {
            // The indexer lookup always finds a key, because every returned id came from
            // workspaceIds, which are the dictionary's own keys.
            workspace.CurrentUserRoles = workspaceRoles[workspace.Id];
        }
        return Ok(models);
    }

    /// <summary>
    /// 更新当前用户信息
    /// </summary>
    [HttpPut("profile")]
    public async Task<IActionResult> UpdateProfileAsync(UpdateProfileRequest request)
    {
        // The target user is always the caller; the request supplies only the new field values.
        await Sender.Send(new UpdateUserCommand
        {
            UserId = CurrentUserId,
            Email = request.Email,
            Gender = request.Gender,
            DisplayName = request.DisplayName,
            AvatarUrl = request.AvatarUrl
        });
        return Ok();
    }

    /// <summary>
    /// 删除当前用户头像
    /// </summary>
    [HttpDelete("profile/avatar")]
    public async Task<IActionResult> DeleteAvatarAsync()
    {
        var command = new DeleteAvatarCommand
        {
            UserId = CurrentUserId
        };
        // The caller's principal is attached to the command before it is dispatched.
        command.SetCurrentUser(User);
        await Sender.Send(command);
        return Ok();
    }

    /// <summary>
    /// 查询邀请加入的工作空间信息
    /// </summary>
    /// <exception cref="PreconditionException"></exception>
    [HttpGet("workspace-invitations/{code}")]
    [AllowAnonymous]
    [ProducesResponseType<WorkspaceInvitationModel>(200)]
    public async Task<IActionResult> GetWorkspaceInvitationAsync([FromRoute] string code, [FromServices] ApplicationDbContext db)
    {
        // Only pending invitations match. If the same code appears more than once, the one with
        // the highest Id wins.
        var invitation = await db.WorkspaceInvitations.Where(w => w.Code == code && w.Status == WorkspaceUserInvitationStatus.Pending)
           .OrderByDescending(o => o.Id).FirstOrDefaultAsync();
        // An unknown or non-pending code returns 200 with a null body rather than an error.
        if (invitation == null)
            return Ok(null);
        var workspace = await db.Workspaces.FindAsync(invitation.WorkspaceId);
        if (workspace != null)
        {
            return Ok(new WorkspaceInvitationModel
            {
                Id = invitation.Id,
                WorkspaceId = invitation.WorkspaceId,
                WorkspaceName = workspace.Name,
                WorkspaceDescription = workspace.Description,
                WorkspaceAvatar = workspace.Avatar,
                Email = invitation.Email,
                Code = invitation.Code,
                Name = invitation.Name
            });
        }
        // The invitation exists but its workspace row does not.
        throw new PreconditionException("workspace not found");
    }


    /// <summary>
    /// 回复邀请加入工作空间
    /// </summary>
    [HttpPost("workspace-invitations")]
    public async Task<IActionResult> ResponseWorkspaceInvitationAsync([FromBody] ResponseWorkspaceInvitationCommand cmd, [FromServices] ApplicationDbContext db)
    {
        // The same pending-code check runs before the command is sent, so an unknown code returns
        // 400 and never reaches the handler.
        var invitation = await db.WorkspaceInvitations.Where(w => w.Code == cmd.Code && w.Status == WorkspaceUserInvitationStatus.Pending)
          .OrderByDescending(o => o.Id).FirstOrDefaultAsync();
        if (invitation == null)
            return BadRequest("Invalid invitation code: " + cmd.Code);
        await Sender.Send(cmd);
        return Ok();
    }
}
