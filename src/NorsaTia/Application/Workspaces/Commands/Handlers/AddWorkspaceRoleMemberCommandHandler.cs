/*
 * Grants a workspace role to a set of users. Existing members gain the role, and the remaining ids
 * get new memberships. The handler confirms that the workspace and role exist, updates or inserts
 * WorkspaceUser rows, and saves once. It then evicts each requested user's cached authentication
 * model for this workspace.
 */
using NorsaTia.Cache;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Infrastructure.Identity;
using NorsaTia.Services;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Workspaces.Commands.Handlers;

public class AddWorkspaceRoleMemberCommandHandler : IRequestHandler<AddWorkspaceRoleMemberCommand>
{
    private readonly ApplicationDbContext _db;
    private readonly IStringLocalizer _t;
    private readonly ICache _cache;
    private readonly IDateTime _time;

    public AddWorkspaceRoleMemberCommandHandler(ApplicationDbContext db, IStringLocalizer t, ICache cache, IDateTime time)
    {
        _db = db;
        _t = t;
        _cache = cache;
        _time = time;
    }

    public async Task Handle(AddWorkspaceRoleMemberCommand request, CancellationToken cancellationToken)
    {
        var workspace = await _db.Workspaces.FindAsync([request.WorkspaceId], cancellationToken);
        if (workspace == null)
        {
            throw new NotFoundException(_t["Workspace not found"]);
        }

        // The role is found by its composite key, passed in (WorkspaceId, RoleKey) order.
        var role = await _db.WorkspaceRoles.FindAsync([request.WorkspaceId, request.RoleKey], cancellationToken);
        if (role == null)
        {
            throw new NotFoundException(_t["Role not found"]);
        }

        var memberUsers = await _db.WorkspaceUsers.Where(w => w.WorkspaceId == request.WorkspaceId && request.UserIds.Contains(w.UserId)).ToListAsync(cancellationToken);

        // Members that already hold the role are skipped, so their Roles and Status stay
        // unchanged. The others get the key appended and are marked Joined.
        foreach (var member in memberUsers.Where(u => !u.Roles.Contains(request.RoleKey)))
        {
            member.Roles = [.. member.Roles, request.RoleKey];
            member.Status = WorkspaceUserStatus.Joined;
        }

        //UserIds里面 只有部分已经有成员workspace
        if (memberUsers.Count != request.UserIds.Length)
        {
            // Example: for UserIds [a, b, c] where a and b are already members, the counts are 2
            // against 3. So c is inserted as a new Joined member holding only this role.
            var notExistsUserIds = request.UserIds.Where(id => !memberUsers.Any(u => u.UserId == id)).ToArray();

            foreach (var userId in notExistsUserIds)
            {
                await _db.WorkspaceUsers.AddAsync(new WorkspaceUser
                {
                    WorkspaceId = request.WorkspaceId,
                    UserId = userId,
                    Roles = [request.RoleKey],
                    Status = WorkspaceUserStatus.Joined,
                    CreatedBy = request.CurrentUserId,
                    CreatedOn = _time.Now,
                }, cancellationToken);
            }
        }

        // One save covers both the updated and the inserted memberships.
        await _db.SaveChangesAsync(cancellationToken);

        //remove cache

        foreach (var userId in request.UserIds)
        {
            // Eviction runs only after the save returns, so a save that throws leaves the cache as
            // it was. The key combines user and workspace, so only this workspace's entry is
            // dropped.
            var cacheKey = $"{nameof(AuthenticatedUserModel)}:{userId}:{request.WorkspaceId}";
            _cache.Remove(cacheKey);
        }
    }
}
