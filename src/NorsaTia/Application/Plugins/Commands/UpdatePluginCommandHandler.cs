/*
 * Updates a plugin in the caller's workspace. Published requests get the same body checks as
 * creation, before any database read. The plugin is then loaded, and a changed code name is
 * checked for clashes. Request fields are mapped onto the tracked entity with Mapster, metadata is
 * rebuilt from the new body, and modification stamps are set before saving.
 */
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Models;
using NorsaTia.ServerSentEvents;
using NorsaTia.SemanticKernel;
using NorsaTia.Services;
using Mapster;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.SemanticKernel;

namespace NorsaTia.Application.Plugins.Commands;

public class UpdatePluginCommandHandler : IRequestHandler<UpdatePluginCommand>
{
    public UpdatePluginCommandHandler(ApplicationDbContext db, IStringLocalizer t, ISSEService sse, IDateTime time)
    {
        _db = db;
        _t = t;
        _sse = sse;
        _time = time;
    }
    public async Task Handle(UpdatePluginCommand request, CancellationToken cancellationToken)
    {
        // These checks run before loading, so an invalid published body is reported even for an id
        // that does not exist.
        if (request.Status == AgentPluginStatus.Published)
        {
            switch (request.Type)
            {
                case AgentPluginType.OpenApi:
                    // do nothing
                    break;
                case AgentPluginType.JavaScript:
                    KernelFunction[] functions;
                    try
                    {
                        functions = request.Body!.Parse();
                    }
                    catch (Exception e)
                    {
                        await _sse.SendUserAsync(request.CurrentUserId, "javascript_plugin_debug", request.DebugSessionId!, e.Message);
                        throw new PreconditionException(_t["JavaScript code is invalid"]);
                    }
                    if (functions.Length == 0)
                    {
                        throw new PreconditionException(_t["At least one JavaScript function with valid comments is required"]);
                    }
                    break;
                case AgentPluginType.Native:
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        // Filtering on the workspace as well makes a plugin from another workspace look not found.
        var plugin = await _db.AgentPlugins
            .FirstOrDefaultAsync(w => w.Id == request.Id && w.WorkspaceId == request.CurrentWorkspaceId, cancellationToken);
        if (plugin == null)
        {
            throw new NotFoundException(nameof(AgentPlugin), request.Id);
        }

        // Only a changed name is checked, so keeping the current name never clashes with the
        // plugin itself; unlike creation, this check applies at every level.
        if (plugin.CodeName != request.CodeName)
        {
            if (await _db.AgentPlugins.AsNoTracking()
                    .Where(w => w.CodeName == request.CodeName && w.WorkspaceId == request.CurrentWorkspaceId)
                    .AnyAsync(cancellationToken))
            {
                throw new PreconditionException(_t["Plugin with the same code name already exists"]);
            }
        }

        // Adapt must come before metadata filling, which reads the new Type and Body from the
        // entity.
        request.Adapt(plugin);
        
        if (plugin.Status == AgentPluginStatus.Published)
        {
            await PluginMetadataFiller.FillMetadataAsync(plugin, validate: true);
        }
        else
        {
            await PluginMetadataFiller.FillMetadataAsync(plugin, validate: false);
        }
        
        plugin.ModifiedBy = request.CurrentUserId;
        plugin.ModifiedOn = _time.Now;

        // The entity was loaded with tracking, so the mapped fields, metadata and stamps are all
        // saved here.
        await _db.SaveChangesAsync(cancellationToken);
    }

    private ApplicationDbContext _db;
    private IStringLocalizer _t;
    private ISSEService _sse;
    private IDateTime _time;
}
