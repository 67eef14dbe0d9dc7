/*
 * Adds a custom role to an existing workspace, stamps it with the current time and the caller as
 * creator, and returns the saved entity.
 */
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Services;
using MediatR;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Workspaces.Commands.Handlers;

public class CreateWorkspaceRoleCommandHandler : IRequestHandler<CreateWorkspaceRoleCommand, WorkspaceRole>
{
    private readonly ApplicationDbContext _db;
    private readonly IDateTime _time;
    private readonly IStringLocalizer _t;

    public CreateWorkspaceRoleCommandHandler(ApplicationDbContext db, IDateTime time, IStringLocalizer t)
    {
        _db = db;
        _time = time;
        _t = t;
    }

    public async Task<WorkspaceRole> Handle(CreateWorkspaceRoleCommand request, CancellationToken cancellationToken)
    {
        var workspace = await _db.Workspaces.FindAsync([request.WorkspaceId], cancellationToken);
        if (workspace == null)
        {
            throw new NotFoundException(_t["Workspace not found"]);
        }

        // The request's permission array is assigned as given, so an empty array creates a role
        // with no permissions.
        var role = new WorkspaceRole
        {
            WorkspaceId = request.WorkspaceId,
            Key = request.Key,
            Name = request.Name,
            Description = request.Description,
            Permissions = request.Permissions,
            CreatedOn = _time.Now,
            CreatedBy = request.CurrentUserId
        };
        _db.WorkspaceRoles.Add(role);
        // The role is returned only after the save completes.
        await _db.SaveChangesAsync(cancellationToken);
        return role;
    }
}
