/*
 * Creates a workspace together with its creator's membership and two built-in roles, then
 * announces it on the event bus. The creator joins as both workspace-owner and workspace-admin.
 * Both role rows get the same admin wildcard permission and differ only in their localized names
 * and descriptions. The event is published after the save and carries the new id and the creator's
 * user id.
 */
using NorsaTia.Application.Workspaces.Events;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.EventBus;
using NorsaTia.Infrastructure;
using NorsaTia.Services;
using MediatR;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace NorsaTia.Application.Workspaces.Commands.Handlers;

public class CreateWorkspaceHandler : IRequestHandler<CreateWorkspaceCommand, Workspace>
{
    private readonly ApplicationDbContext _db;
    private readonly IDateTime _time;
    private readonly IEventBus _bus;
    private readonly IStringLocalizer _t;

    private readonly ILogger<CreateWorkspaceHandler> _logger;

    public CreateWorkspaceHandler(ApplicationDbContext db, IDateTime time, IEventBus bus, IStringLocalizer t, ILogger<CreateWorkspaceHandler> logger)
    {
        _time = time;
        _db = db;
        _bus = bus;
        _t = t;
        _logger = logger;
    }

    public async Task<Workspace> Handle(CreateWorkspaceCommand request, CancellationToken cancellationToken)
    {
        var workspace = new Workspace
        {
            Id = ObjectId.NewId(),
            Name = request.Name,
            Description = request.Description,
            Avatar = request.Avatar,
            CreatedBy = request.CurrentUserId,
            CreatedOn = _time.Now
        };

        // The {@request} placeholder logs the whole request as a structured object.
        _logger.LogInformation("create workspace: {@request}", request);
        _db.Workspaces.Add(workspace);
        // The role keys in this membership are the same strings used as Key on the two
        // WorkspaceRole rows below, so they must stay in step.
        _db.WorkspaceUsers.Add(new WorkspaceUser
        {
            WorkspaceId = workspace.Id,
            UserId = request.CurrentUserId,
            Status = WorkspaceUserStatus.Joined,
            Roles = ["workspace-owner", "workspace-admin"],
            CreatedBy = request.CurrentUserId,
            CreatedOn = _time.Now
        });

        _db.WorkspaceRoles.Add(new WorkspaceRole
        {
            WorkspaceId = workspace.Id,
            Key = "workspace-owner",
            Name = _t["workspace owner"],
            Permissions = ["norsatia.workspaces.{workspace}.admin.*"],
            Description = _t["the owner of the workspace, default has all permissions of the workspace"],
            CreatedBy = request.CurrentUserId,
            CreatedOn = _time.Now
        });
        _db.WorkspaceRoles.Add(new WorkspaceRole
        {
            WorkspaceId = workspace.Id,
            Key = "workspace-admin",
            Name = _t["workspace admin"],
            Permissions = ["norsatia.workspaces.{workspace}.admin.*"],
            Description = _t["the admin of the workspace, default has all permissions of the workspace exclude dissolve workspace"],
            CreatedBy = request.CurrentUserId,
            CreatedOn = _time.Now
        });
        // The workspace, the membership and both roles are written in this single SaveChangesAsync
        // call.
        await _db.SaveChangesAsync(cancellationToken);

        // If publishing throws, the workspace has already been saved.
        await _bus.PublishAsync(new WorkspaceCreatedEvent { Id = workspace.Id, UserId = workspace.CreatedBy }, cancellationToken);

        return workspace;
    }
}
