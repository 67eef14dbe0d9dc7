/*
 * Sets a workspace's IsDisabled flag by id and saves. Unlike the other workspace updates, it
 * records no modifier or time, and an unknown id throws a plain Exception.
 */
using NorsaTia.Data;

namespace NorsaTia.Application.Workspaces.Commands.Handlers;

public class UpdateWorkspaceStatusHandler : IRequestHandler<UpdateWorkspaceStatusCommand> {
    ApplicationDbContext _db;

    public UpdateWorkspaceStatusHandler(ApplicationDbContext db) {
        _db = db;
    }

    public async Task Handle(UpdateWorkspaceStatusCommand request, CancellationToken cancellationToken) {
        var domain = await _db.Workspaces.FindAsync(request.Id);

        if (domain == null) {
            throw new Exception("Workspace not found");
        }

        domain.IsDisabled = request.IsDisabled;

        await _db.SaveChangesAsync(cancellationToken);
    }
}
