/*
 * Serves the workspace HTTP API: creating and reading workspaces and their stats, updating and
 * soft-deleting them, and managing roles, role membership, members and invitations. Apart from
 * creation, each action first loads the workspace by its route id and answers 404 when it is
 * missing or flagged. It then reads the caller's WorkspaceUser row, whose Roles array of role keys
 * decides access: a non-member usually gets 404 and a member without the needed key gets 403.
 * After those checks the action either edits rows through the injected ApplicationDbContext or
 * sends a command through Sender. Actions that change a user's roles or membership save first and
 * then evict that user's cached AuthenticatedUserModel entry for the workspace, so the next lookup
 * is rebuilt from the new rows.
 */
using NorsaTia.Application.Workspaces.Commands;
using NorsaTia.Application.Workspaces.Models;
using NorsaTia.Cache;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Infrastructure.Identity;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using SharpGrip.FluentValidation.AutoValidation.Mvc.Attributes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using NorsaTia.Services;

namespace NorsaTia.Application.Workspaces.Controllers;

/// <summary>
/// Actions read the caller from CurrentUserId and dispatch commands through Sender, both taken from
/// ApiController.
/// </summary>
public class WorkspaceController : ApiController
{
    [HttpPost("/api/workspaces")]
    [ProducesResponseType(typeof(Entities.Workspace), 201)]
    [ApiPermission("norsatia.create_workspace")]
    public async Task<IActionResult> CreateWorkSpace([FromBody] CreateWorkspaceCommandDto cmd)
    {
        // The body DTO is mapped into the creation command, and the returned workspace's Id is
        // used to build the Location header.
        var workspace = await Sender.Send(cmd.ToCommand());
        // The anonymous object's workspace_id property must match the route parameter name of
        // GetWorkspace, or link generation cannot fill the template.
        return Created(Url.Action("GetWorkspace", new { workspace_id = workspace.Id }), workspace);
    }

    [HttpGet("/api/workspaces/{workspace_id}")]
    [ProducesResponseType(typeof(Entities.Workspace), 200)]
    public IActionResult GetWorkspace([FromRoute(Name = "workspace_id")] string workspaceId, [FromServices] ApplicationDbContext db)
    {
        // Find looks the row up by primary key. Deleted workspaces are treated as absent, but this
        // check does not look at IsDisabled.
        var workspace = db.Workspaces.Find(workspaceId);
        if (workspace == null || workspace.IsDeleted)
        {
            return NotFound();
        }

        // Non-members get 404 rather than 403, so the response does not tell them whether the
        // workspace exists.
        if (db.WorkspaceUsers.Any(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId) == false)
        {
            return NotFound();
        }

        return Ok(workspace);
    }

    [HttpGet("/api/workspaces/{workspace_id}/stats")]
    [ProducesResponseType(typeof(WorkspaceStatsModel), 200)]
    public IActionResult GetWorkspaceStats([FromRoute(Name = "workspace_id")] string workspaceId, [FromServices] ApplicationDbContext db)
    {
        var workspace = db.Workspaces.Find(workspaceId);
        if (workspace == null || workspace.IsDeleted)
        {
            return NotFound();
        }

        if (db.WorkspaceUsers.Any(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId) == false)
        {
            return NotFound();
        }

        // The creator's user row may be gone. FirstOrDefault then yields null, both names fall
        // back to "Unknown" and the avatar stays null.
        var createdByUser = db.Users.FirstOrDefault(u => u.Id == workspace.CreatedBy);

        // Each count runs as its own query. Only apps exclude soft-deleted rows. UserCount counts
        // every WorkspaceUser row for the workspace, whatever its Status.
        var stats = new WorkspaceStatsModel
        {
            WorkspaceId = workspaceId,
            UserCount = db.WorkspaceUsers.Count(u => u.WorkspaceId == workspaceId),
            AppCount = db.Apps.Count(a => a.WorkspaceId == workspaceId && !a.IsDeleted),
            MemoryCollectionCount = db.MemoryCollections.Count(m => m.WorkspaceId == workspaceId),
            PluginCount = db.AgentPlugins.Count(p => p.WorkspaceId == workspaceId),
            ThirdPartyCount = db.ThirdParties.Count(t => t.WorkspaceId == workspaceId),
            CreatedBy = workspace.CreatedBy,
            CreatedByUserName = createdByUser?.UserName ?? "Unknown",
            CreatedByDisplayName = createdByUser?.DisplayName ?? "Unknown",
            CreatedByAvatarUrl = createdByUser?.AvatarUrl
        };

        return Ok(stats);
    }

    [HttpPut("/api/workspaces/{workspace_id}")]
    [ApiPermission("norsatia.workspaces.{workspace}.admin.*")]
    public async Task<IActionResult> UpdateWorkspace([FromRoute(Name = "workspace_id")] string workspaceId, [FromServices] ApplicationDbContext db, [FromBody, AutoValidateNever] UpdateWorkspaceCommand cmd)
    {
        // Updating refuses disabled workspaces as well as deleted ones.
        var workspace = await db.Workspaces.FindAsync(workspaceId);
        if (workspace == null || workspace.IsDeleted || workspace.IsDisabled)
        {
            return NotFound();
        }

        // Access needs the exact key "workspace-admin" in Roles. For example, a member whose roles
        // are ["workspace-owner"] alone gets 403 here.
        if (await db.WorkspaceUsers.AnyAsync(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId && w.Roles.Contains("workspace-admin")) == false)
        {
            return Forbid();
        }

        // The route id overwrites any Id sent in the body, so the command always targets the
        // workspace in the URL. AutoValidateNever excludes the body from automatic validation.
        cmd.Id = workspaceId;
        await Sender.Send(cmd);
        return NoContent();
    }

    [HttpDelete("/api/workspaces/{workspace_id}")]
    [ApiPermission("norsatia.workspaces.{workspace}.admin.*")]
    public async Task<IActionResult> DeleteWorkspace([FromRoute(Name = "workspace_id")] string workspaceId, [FromServices] ApplicationDbContext db)
    {
        var workspace = await db.Workspaces.FindAsync(workspaceId);
        if (workspace == null || workspace.IsDeleted || workspace.IsDisabled)
        {
            return NotFound();
        }

        // Deletion needs the "workspace-owner" key. A caller holding only "workspace-admin" gets
        // 403.
        if (await db.WorkspaceUsers.AnyAsync(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId && w.Roles.Contains("workspace-owner")) == false)
        {
            return Forbid();
        }

        // This is a soft delete. The row and its member and role rows stay in the database, and
        // the flag makes every lookup in this controller treat the workspace as missing.
        workspace.IsDeleted = true;

        await db.SaveChangesAsync();

        return NoContent();
    }

    [HttpGet("/api/workspaces/{workspace_id}/roles")]
    [ProducesResponseType(typeof(IEnumerable<WorkspaceRoleDto>), 200)]
    public async Task<IActionResult> GetWorkspaceRoles([FromRoute(Name = "workspace_id")] string workspaceId, [FromServices] ApplicationDbContext db)
    {
        var workspace = await db.Workspaces.FindAsync(workspaceId);
        if (workspace == null || workspace.IsDeleted || workspace.IsDisabled)
        {
            return NotFound();
        }

        if (await db.WorkspaceUsers.AnyAsync(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId) == false)
        {
            return NotFound();
        }

        // Each role entity is projected to a DTO through WorkspaceRoleDto.FromDomain, and the
        // results are materialised before they are returned.
        var result = db.WorkspaceRoles.Where(w => w.WorkspaceId == workspaceId).Select(s => WorkspaceRoleDto.FromDomain(s)).ToArray();

        return Ok(result);
    }

    [HttpPost("/api/workspaces/{workspace_id}/roles")]
    [ProducesResponseType(typeof(WorkspaceRole), 201)]
    [ApiPermission("norsatia.workspaces.{workspace}.admin.users.*")]
    public async Task<IActionResult> CreateWorkspaceRole([FromRoute(Name = "workspace_id")] string workspaceId, [FromBody, AutoValidateNever] CreateWorkspaceRoleCommand cmd, [FromServices] ApplicationDbContext db)
    {
        var workspace = await db.Workspaces.FindAsync(workspaceId);
        if (workspace == null || workspace.IsDeleted || workspace.IsDisabled)
        {
            return NotFound();
        }

        if (await db.WorkspaceUsers.AnyAsync(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId && w.Roles.Contains("workspace-admin")) == false)
        {
            return Forbid();
        }

        // The route value replaces any WorkspaceId in the body.
        cmd.WorkspaceId = workspaceId;
        var role = await Sender.Send(cmd);
        // The Location header points at GetWorkspaceRole, using the key of the role the handler
        // returned.
        return Created(Url.Action("GetWorkspaceRole", new { workspace_id = workspaceId, role_key = role.Key }), role);
    }

    [HttpGet("/api/workspaces/{workspace_id}/roles/{role_key}")]
    [ProducesResponseType(typeof(WorkspaceRole), 200)]
    public async Task<IActionResult> GetWorkspaceRole([FromRoute(Name = "workspace_id")] string workspaceId, [FromRoute(Name = "role_key")] string roleKey, [FromServices] ApplicationDbContext db)
    {
        var workspace = await db.Workspaces.FindAsync(workspaceId);

        if (workspace == null || workspace.IsDeleted || workspace.IsDisabled)
        {
            return NotFound();
        }

        if (await db.WorkspaceUsers.AnyAsync(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId) == false)
        {
            return NotFound();
        }

        // SingleOrDefaultAsync throws if more than one role in the workspace shares the key, and
        // returns null when none does.
        var result = await db.WorkspaceRoles.SingleOrDefaultAsync(w => w.WorkspaceId == workspaceId && w.Key == roleKey);

        return result == null ? NotFound() : Ok(result);
    }

    [HttpPut("/api/workspaces/{workspace_id}/roles/{role_key}")]
    [ProducesResponseType(typeof(WorkspaceRole), 200)]
    [ApiPermission("norsatia.workspaces.{workspace}.admin.users.*")]
    public async Task<IActionResult> UpdateWorkspaceRole([FromRoute(Name = "workspace_id")] string workspaceId, [FromRoute(Name = "role_key")] string roleKey, [FromBody, AutoValidateNever] UpdateWorkspaceRoleCommand cmd, [FromServices] ApplicationDbContext db)
    {
        var workspace = await db.Workspaces.FindAsync(workspaceId);

        if (workspace == null || workspace.IsDeleted || workspace.IsDisabled)
        {
            return NotFound();
        }

        if (await db.WorkspaceUsers.AnyAsync(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId && w.Roles.Contains("workspace-admin")) == false)
        {
            return Forbid();
        }

        cmd.WorkspaceId = workspaceId;
        // Both route values override the body, so the URL alone picks which role is updated.
        cmd.Key = roleKey;

        var result = await Sender.Send(cmd);

        return Ok(result);
    }

    [HttpDelete("/api/workspaces/{workspace_id}/roles/{role_key}")]
    [ProducesResponseType(204)]
    [ApiPermission("norsatia.workspaces.{workspace}.admin.users.*")]
    public async Task<IActionResult> DeleteWorkspaceRole([FromRoute(Name = "workspace_id")] string workspaceId, [FromRoute(Name = "role_key")] string roleKey, [FromServices] ApplicationDbContext db, [FromServices] ICache cache)
    {
        var workspace = await db.Workspaces.FindAsync(workspaceId);

        if (workspace == null || workspace.IsDeleted || workspace.IsDisabled)
        {
            return NotFound();
        }

        if (await db.WorkspaceUsers.AnyAsync(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId && w.Roles.Contains("workspace-admin")) == false)
        {
            return Forbid();
        }

        // A role key is looked up only within this workspace, so two workspaces may use the same
        // key.
        var role = await db.WorkspaceRoles.SingleOrDefaultAsync(w => w.WorkspaceId == workspaceId && w.Key == roleKey);

        // Idempotent
        if (role == null)
        {
            // A missing role still answers 204, so repeating a delete succeeds.
            return NoContent();
        }

        // Remove role
        db.WorkspaceRoles.Remove(role);

        // Update workspace user roles
        var members = db.WorkspaceUsers.Where(w => w.WorkspaceId == workspaceId && w.Roles.Contains(roleKey)).ToList();
        // Each affected member gets a new array without the key instead of an edited one. For
        // example, ["workspace-admin","editor"] becomes ["workspace-admin"] when "editor" is
        // deleted.
        members.ForEach(f =>
        {
            f.Roles = f.Roles.Where(w => w != roleKey).ToArray();
        });

        // The role removal and every member update are written in one SaveChangesAsync call, so
        // they succeed or fail together.
        await db.SaveChangesAsync();

        // Eviction runs only after the save, and only for members who held the role. A key looks
        // like "AuthenticatedUserModel:u1:w1" for user u1 in workspace w1.
        members.ForEach(f => cache.Remove($"{nameof(AuthenticatedUserModel)}:{f.UserId}:{workspaceId}"));

        return NoContent();
    }

    [HttpPost("/api/workspaces/{workspace_id}/roles/{role_key}/members")]
    [ProducesResponseType(204)]
    [ApiPermission("norsatia.workspaces.{workspace}.admin.users.*")]
    public async Task<IActionResult> AddWorkspaceRoleMember(
        [FromRoute(Name = "workspace_id")] string workspaceId,
        [FromRoute(Name = "role_key")] string roleKey,
        [FromBody, AutoValidateNever] AddWorkspaceRoleMemberCommand cmd,
        [FromServices] ApplicationDbContext db
    )
    {
        // The route values are copied into the command before any check, so the body cannot choose
        // another workspace or role.
        cmd.WorkspaceId = workspaceId;
        cmd.RoleKey = roleKey;

        var workspace = await db.Workspaces.FindAsync(workspaceId);

        if (workspace == null || workspace.IsDeleted || workspace.IsDisabled)
        {
            return NotFound();
        }

        // FindAsync with two values looks up a composite key. The order (workspace id, role key)
        // must match the key order configured for WorkspaceRole.
        if (await db.WorkspaceRoles.FindAsync(workspaceId, roleKey) == null)
        {
            return NotFound();
        }

        // The checks run in a fixed order: workspace, role, caller membership (404), then the
        // caller's admin key (403).
        if (await db.WorkspaceUsers.AnyAsync(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId) == false)
        {
            return NotFound();
        }

        if (await db.WorkspaceUsers.AnyAsync(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId && w.Roles.Contains("workspace-admin")) == false)
        {
            return Forbid();
        }

        // The handler adds the member to the role, and this action does not touch the cache
        // itself.
        await Sender.Send(cmd);

        return NoContent();
    }

    [HttpDelete("/api/workspaces/{workspace_id}/roles/{role_key}/members/{user_id}")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> RemoveWorkspaceRoleMember(
            [FromRoute(Name = "workspace_id")] string workspaceId,
            [FromRoute(Name = "role_key")] string roleKey,
            [FromRoute(Name = "user_id")] string userId,
            [FromServices] IStringLocalizer t,
            [FromServices] ApplicationDbContext db,
            [FromServices] ICache cache
    )
    {
        var workspace = await db.Workspaces.FindAsync(workspaceId);

        if (workspace == null || workspace.IsDeleted || workspace.IsDisabled)
        {
            return NotFound();
        }

        if (await db.WorkspaceRoles.FindAsync(workspaceId, roleKey) == null)
        {
            return NotFound();
        }

        if (await db.WorkspaceUsers.AnyAsync(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId) == false)
        {
            return NotFound();
        }

        if (await db.WorkspaceUsers.AnyAsync(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId && w.Roles.Contains("workspace-admin")) == false)
        {
            return Forbid();
        }

        // The target's membership row is loaded separately from the caller's. If the target is not
        // in the workspace, the action answers 204 and nothing changes.
        var member = await db.WorkspaceUsers.SingleOrDefaultAsync(w => w.WorkspaceId == workspaceId && w.UserId == userId);
        if (member == null)
        {
            return NoContent();
        }

        // An owner cannot lose the admin key. For example, with roles
        // ["workspace-owner","workspace-admin"] and roleKey "workspace-admin" the action throws,
        // while any other roleKey is removed normally.
        if (roleKey == "workspace-admin" && member.Roles.Contains("workspace-owner"))
        {
            // The message is looked up through the injected localizer, so callers get it in the
            // request's culture.
            throw new PreconditionException(t["Can't remove workspace owner from admin role"]);
        }

        // Remove from role only
        member.Roles = member.Roles.Where(w => w != roleKey).ToArray();

        // Only the Roles array changes. The membership row itself stays.
        await db.SaveChangesAsync();

        // The key uses the target user's id, not the caller's, because the target's cached roles
        // are the ones that changed.
        var cacheKey = $"{nameof(AuthenticatedUserModel)}:{userId}:{workspaceId}";
        cache.Remove(cacheKey);

        return NoContent();
    }

    [HttpDelete("/api/workspaces/{workspace_id}/members/{user_id}")]
    [ProducesResponseType(204)]
    [ApiPermission("norsatia.workspaces.{workspace}.admin.users.*")]
    public async Task<IActionResult> RemoveWorkspaceMember(
        [FromRoute(Name = "workspace_id")] string workspaceId,
        [FromRoute(Name = "user_id")] string userId,
        [FromServices] ApplicationDbContext db,
        [FromServices] ICache cache
    )
    {
        var workspace = await db.Workspaces.FindAsync(workspaceId);

        if (workspace == null || workspace.IsDeleted || workspace.IsDisabled)
        {
            return NotFound();
        }

        if (await db.WorkspaceUsers.AnyAsync(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId) == false)
        {
            return NotFound();
        }

        if (await db.WorkspaceUsers.AnyAsync(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId && w.Roles.Contains("workspace-admin")) == false)
        {
            return Forbid();
        }

        // The filter leaves out owners, so asking to remove an owner finds nothing and answers 204
        // without deleting, as for a non-member.
        var workspaceUser = await db.WorkspaceUsers.SingleOrDefaultAsync(w => w.WorkspaceId == workspaceId && w.UserId == userId && !w.Roles.Contains("workspace-owner"));
        if (workspaceUser == null)
        {
            return NoContent();
        }

        // The whole membership row goes, so every role key the user held in this workspace goes
        // with it.
        db.WorkspaceUsers.Remove(workspaceUser);

        await db.SaveChangesAsync();

        var cacheKey = $"{nameof(AuthenticatedUserModel)}:{userId}:{workspaceId}";
        // The removed user's cached model for this workspace is evicted after the save, so their
        // next request no longer finds the old membership.
        cache.Remove(cacheKey);

        return NoContent();
    }

    [HttpPost("/api/workspaces/{workspace_id}/members")]
    [ProducesResponseType(204)]
    [ApiPermission("norsatia.workspaces.{workspace}.admin.users.*")]
    public async Task<IActionResult> AddWorkspaceMember([FromRoute(Name = "workspace_id")] string workspaceId, [FromBody] AddWorkspaceMemberRequest request, [FromServices] ApplicationDbContext db, [FromServices] IDateTime time)
    {
        var workspace = await db.Workspaces.FindAsync(workspaceId);

        // Only missing or deleted workspaces are rejected here. A disabled workspace still accepts
        // new members.
        if (workspace == null || workspace.IsDeleted)
        {
            return NotFound();
        }

        if (await db.WorkspaceUsers.AnyAsync(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId) == false)
        {
            return NotFound();
        }

        // Access passes if the caller holds "workspace-admin" or "workspace-owner", or created the
        // workspace. A creator with no role keys still has to be a member, because the check
        // before this returns 404 otherwise.
        if (await db.WorkspaceUsers.AnyAsync(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId && (w.Roles.Contains("workspace-admin") || w.Roles.Contains("workspace-owner"))) == false && workspace.CreatedBy != CurrentUserId)
        {
            return Forbid();
        }

        // Only ids that match existing users are loaded, so unknown ids are skipped and a repeated
        // id yields one user. Users who are already members are left alone.
        db.Users.Where(u => request.UserIds.Contains(u.Id)).ToList().ForEach(user =>
        {
            if (db.WorkspaceUsers.Any(w => w.WorkspaceId == workspaceId && w.UserId == user.Id) == false)
            {
                // New members start with no role keys and are marked Joined at once, with the
                // caller recorded as creator and the time taken from IDateTime.
                var workspaceUser = new WorkspaceUser
                {
                    WorkspaceId = workspaceId,
                    UserId = user.Id,
                    Roles = [],
                    CreatedBy = CurrentUserId,
                    Status = WorkspaceUserStatus.Joined,
                    CreatedOn = time.Now,
                };

                db.WorkspaceUsers.Add(workspaceUser);
            }
        });
        
        // All new rows are written in one save. If one insert fails, none of the members are
        // added.
        await db.SaveChangesAsync();

        return NoContent();
    }

    [HttpPost("workspaces/{workspace_id}/invitations")]
    [ApiPermission("norsatia.workspaces.{workspace}.admin.users.*")]
    public async Task<IActionResult> InviteUserToWorkspaceAsync([FromRoute(Name = "workspace_id")] string workspaceId, [FromBody] InviteUserToWorkspaceCommand cmd, [FromServices] ApplicationDbContext db)
    {
        var workspace = await db.Workspaces.FindAsync(workspaceId);

        if (workspace == null || workspace.IsDeleted || workspace.IsDisabled)
        {
            return NotFound();
        }

        // One query fetches the caller's own row. The null test and the admin-key test share a
        // branch, so a non-member gets 403 here rather than 404.
        var workspaceUser = await db.WorkspaceUsers
                                    .SingleOrDefaultAsync(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId);

        if (workspaceUser == null || !workspaceUser.Roles.Contains("workspace-admin"))
        {
            return Forbid();
        }

        // The route id overrides the body before the command is sent.
        cmd.WorkspaceId = workspaceId;

        await Sender.Send(cmd);

        // Success answers 200 with no body.
        return Ok();
    }

    [HttpGet("workspaces/{workspace_id}/invitations")]
    [ApiPermission("norsatia.workspaces.{workspace}.admin.users.*")]
    public async Task<IActionResult> GetInvitedUsersAsync([FromRoute(Name = "workspace_id")] string workspaceId, [FromServices] ApplicationDbContext db)
    {
        var workspace = await db.Workspaces.FindAsync(workspaceId);

        if (workspace == null || workspace.IsDeleted || workspace.IsDisabled)
        {
            return NotFound();
        }

        var workspaceUser = await db.WorkspaceUsers
                                    .SingleOrDefaultAsync(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId);

        if (workspaceUser == null || !workspaceUser.Roles.Contains("workspace-admin"))
        {
            return Forbid();
        }

        // The query is not materialised here. It runs when the response is serialised, newest
        // invitations first, each mapped through InvitedUserModel.FromDomain.
        var result = db.WorkspaceInvitations.Where(ti => ti.WorkspaceId == workspaceId).OrderByDescending(ti => ti.CreatedOn).Select(ti => InvitedUserModel.FromDomain(ti));

        return Ok(result);
    }

    /// <summary>
    /// The int constraint means a non-numeric invitation id does not match this route.
    /// </summary>
    [HttpDelete("workspaces/{workspace_id}/invitations/{invitation_id:int}")]
    [ApiPermission("norsatia.workspaces.{workspace}.admin.users.*")]
    public async Task<IActionResult> RemoveUserInvitationFromWorkspaceAsync([FromRoute(Name = "workspace_id")] string workspaceId, [FromRoute(Name = "invitation_id")] int invitationId, [FromServices] ApplicationDbContext db)
    {
        var workspace = await db.Workspaces.FindAsync(workspaceId);

        if (workspace == null || workspace.IsDeleted || workspace.IsDisabled)
        {
            return NotFound();
        }

        var workspaceUser = await db.WorkspaceUsers
                                    .SingleOrDefaultAsync(w => w.WorkspaceId == workspaceId && w.UserId == CurrentUserId);

        // Cancelling needs the "workspace-owner" key, while inviting and listing need
        // "workspace-admin".
        if (workspaceUser == null || !workspaceUser.Roles.Contains("workspace-owner"))
        {
            return Forbid();
        }

        // The command is built only from route values, and the handler carries out the
        // cancellation.
        var cmd = new CancelUserInvitationCommand
        {
            WorkspaceId = workspaceId,
            InvitationId = invitationId
        };

        await Sender.Send(cmd);

        return NoContent();
    }
}
