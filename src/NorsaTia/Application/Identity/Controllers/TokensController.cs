/*
 * Issues JWTs through the auth service in three ways. Login checks the password and issues a token
 * with no workspace. Switching issues a token for a workspace the caller has joined. Refresh
 * reissues for the current workspace only while it is still valid, and otherwise falls back to a
 * token with no workspace. Login and switching also save a login action row, and login refreshes
 * the user's stored workspace count. Refresh writes nothing.
 */
using NorsaTia.Application.Identity.Models;
using NorsaTia.Application.Identity.Requests;
using NorsaTia.Application.Workspaces;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Infrastructure.Identity;
using NorsaTia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.EntityFrameworkCore;

namespace NorsaTia.Application.Identity.Controllers;

[Route("/api/tokens")]
public class TokensController : ApiController
{
    private readonly IAuthService authService;

    public TokensController(IAuthService authService)
    {
        this.authService = authService;
    }

    /// <summary>
    /// Logs in a user and returns a JWT token upon successful authentication.
    /// </summary>
    /// <param name="userManager">Service for managing user information.</param>
    /// <param name="signInManager">Service for handling user login operations.</param>
    /// <param name="localizer">Service for getting localized strings.</param>
    /// <param name="db">Application database context for querying user membership.</param>
    /// <param name="time">Service for getting current date and time.</param>
    /// <param name="request">The login request containing username and password.</param>
    /// <returns>Returns an HTTP response with either a 200 status code and containing the JWT token if 
    /// the provided credentials are valid, or a 401 status code if authentication fails.</returns>
    [HttpPost]
    [AllowAnonymous]
    [ProducesResponseType(typeof(TokenResponse), 200)]
    public async Task<IActionResult> GetTokenAsync(
        [FromServices] UserManager<ApplicationUser> userManager,
        [FromServices] SignInManager<ApplicationUser> signInManager,
        [FromServices] IStringLocalizer localizer,
        [FromServices] ApplicationDbContext db,
        [FromServices] IDateTime time,
        [FromBody] LoginRequest request)
    {
        // Every failure below returns a bare 401, so a client cannot tell an unknown account from
        // a disabled one or a wrong password.
        var user = await userManager.FindByNameAsync(request.Account);
        if (user == null)
            return Unauthorized();

        if (user.IsDisabled)
            return Unauthorized();

        // With lockoutOnFailure false, failed attempts here do not count toward lockout.
        var signInResult = await signInManager.CheckPasswordSignInAsync(user, request.Password, false);
        if (!signInResult.Succeeded)
            return Unauthorized();

        // This counts membership rows of every status, not only Joined ones.
        var workspaceCount = await db.WorkspaceUsers.CountAsync(w => w.UserId == user.Id);

        // A null workspace gives a token that is not bound to any workspace, and the switch
        // endpoint is what adds one.
        var token = authService.CreateJwtToken(user.Id, null);

        var action = new UserAction(user.Id, ActionType.Login, "login success", time.Now);

        await db.UserActions.AddAsync(action);

        // This count and the action row above are written by the same SaveChanges call.
        user.WorkspaceCount = workspaceCount;

        await db.SaveChangesAsync();

        return Ok(new TokenResponse() { Token = token });
    }

    [HttpGet("workspaces/{workspace_id}")]
    [ProducesResponseType(typeof(string), 200)]
    public async Task<IActionResult> SwitchWorkspaceToken(
        [FromRoute(Name = "workspace_id")] string workspaceId,
        [FromServices] IDateTime time,
        [FromServices] ApplicationDbContext db)
    {
        var workspace = await db.Workspaces.FindAsync(workspaceId);
        // A deleted or disabled workspace is reported the same as a missing one.
        if (workspace is null || workspace.IsDeleted || workspace.IsDisabled)
        {
            throw new PreconditionException("workspace not found.");
        }
        // Only Joined memberships qualify, so an invited or otherwise non-joined user is refused.
        var joinWorkspace = await db.WorkspaceUsers.AnyAsync(x => x.WorkspaceId == workspaceId && x.UserId == CurrentUserId && x.Status == WorkspaceUserStatus.Joined);
        if (!joinWorkspace)
        {
            throw new PreconditionException("You are not a member of this workspace.");
        }

        var token = authService.CreateJwtToken(CurrentUserId, workspaceId);

        // Unlike the password login, this action row records which workspace was entered.
        await db.UserActions.AddAsync(new UserAction(CurrentUserId, ActionType.Login, "switch workspace login success", time.Now)
        {
            WorkspaceId = workspaceId
        });
        await db.SaveChangesAsync();

        return Ok(new TokenResponse { Token = token });
    }
    
    [HttpPost("refresh")]
    [ProducesResponseType(typeof(TokenResponse), 200)]
    public ActionResult RefreshAsync(
        [FromServices] ApplicationDbContext db)
    {
        string token;
        // Refresh uses synchronous queries, and a disabled or vanished user cannot renew its
        // token.
        var user = db.Users.Find(CurrentUserId);
        if (user is null || user.IsDisabled)
            return Unauthorized();

        //如果workspace被禁用或删除，或用户已不是其成员，则重新生成不带workspaceId的token
        var workspace = db.Workspaces.Find(CurrentWorkspaceId);
        // Each condition falls back to a workspace-free token rather than failing, so the caller
        // stays signed in but loses workspace access until it switches again.
        if (workspace is null || workspace.IsDeleted || workspace.IsDisabled ||
            !db.WorkspaceUsers.Any(x => x.WorkspaceId == CurrentWorkspaceId && x.UserId == CurrentUserId && x.Status == WorkspaceUserStatus.Joined))
        {
           token = authService.CreateJwtToken(CurrentUserId, null);
        }
        else
        {
            // The workspace is still live and the caller is still a joined member, so the new
            // token keeps the same workspace.
            token = authService.CreateJwtToken(CurrentUserId, CurrentWorkspaceId);
        }

        return Ok(new TokenResponse { Token = token });
    }
}
