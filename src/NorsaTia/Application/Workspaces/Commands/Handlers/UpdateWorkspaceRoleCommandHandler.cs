/*
 * Edits a workspace role and returns the tracked entity after saving. The workspace is looked up
 * first, so an unknown workspace reports Workspace not found before the role is searched for. The
 * role is then found by the pair of WorkspaceId and Key.
 */
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using NorsaTia.Infrastructure.Exceptions;

namespace NorsaTia.Application.Workspaces.Commands.Handlers;

public class UpdateWorkspaceRoleCommandHandler : IRequestHandler<UpdateWorkspaceRoleCommand, WorkspaceRole> {
    private ApplicationDbContext _db;
    private IDateTime _time;
    private IStringLocalizer _t;

    public UpdateWorkspaceRoleCommandHandler(
        ApplicationDbContext db,
        IDateTime time,
        IStringLocalizer t) {
        _db = db;
        _time = time;
        _t = t;
    }

    public async Task<WorkspaceRole> Handle(UpdateWorkspaceRoleCommand request, CancellationToken cancellationToken) {

        var domain = await _db.Workspaces.FindAsync(new object[] { request.WorkspaceId }, cancellationToken);

        if (domain == null) {
            throw new NotFoundException(_t["Workspace not found"]);
        }

        // FindAsync matches key values by position, so they are passed in the order of the
        // entity's composite key.
        var role = await _db.WorkspaceRoles.FindAsync(new object[] { request.WorkspaceId, request.Key }, cancellationToken);

        if (role == null) {
            throw new NotFoundException(_t["Role not found"]);
        }

        role.Name = request.Name;
        role.Description = request.Description;
        // Permissions is replaced as a whole, not merged with the previous value.
        role.Permissions = request.Permissions;
        role.ModifiedOn = _time.Now;
        role.ModifiedBy = request.CurrentUserId;

        await _db.SaveChangesAsync(cancellationToken);

        return role;
    }
}
