/*
 * Applies an edit to a workspace. It loads the workspace, copies the name and description, and
 * records who made the change and when. The avatar is replaced only when a non-blank one is sent,
 * then the change is saved and the request logged.
 */
using NorsaTia.Entities;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Models;
using NorsaTia.Events;
using NorsaTia.Infrastructure.Exceptions;
using Microsoft.EntityFrameworkCore;
using NorsaTia.Services;
using NorsaTia.Infrastructure.Extensions;

namespace NorsaTia.Application.Workspaces.Commands.Handlers;

public class UpdateWorkspaceCommandHandler : IRequestHandler<UpdateWorkspaceCommand> {
    private ApplicationDbContext _db;
    private IStringLocalizer _t;
    private IDateTime _time;
    private ILogger<UpdateWorkspaceCommandHandler> _logger;

    public UpdateWorkspaceCommandHandler(
        ApplicationDbContext db,
        IStringLocalizer t,
        IDateTime time,
        ILogger<UpdateWorkspaceCommandHandler> logger) {
        _db = db;
        _t = t;
        _time = time;
        _logger = logger;
    }

    public async Task Handle(UpdateWorkspaceCommand request, CancellationToken cancellationToken) {
        var domain = await _db.Workspaces
            .FirstOrDefaultAsync(c => c.Id == request.Id, cancellationToken);

        if (domain == null) {
            // A missing workspace raises PreconditionException with a localized message.
            throw new PreconditionException(_t["Workspace not found"]);
        }

        domain.Name = request.Name;
        domain.Description = request.Description;
        domain.ModifiedBy = request.CurrentUserId;
        domain.ModifiedOn = _time.Now;

        // A null or blank Avatar keeps the existing image, while Name and Description are
        // overwritten unconditionally, even with null.
        if (request.Avatar.IsNotNullAndWhiteSpace()) {
            domain.Avatar = request.Avatar;
        }

        _db.Workspaces.Update(domain);
        await _db.SaveChangesAsync(cancellationToken);


        _logger.LogInformation("update workspace: {@request}", request);
    }
}
