/*
 * Creates an agent plugin and returns its id. Published requests are checked first. JavaScript
 * bodies must parse into at least one function, and parse errors are pushed to the user's debug
 * session. Any type other than OpenApi or JavaScript is refused. The entity is then built from the
 * request and the current user's workspace. PluginMetadataFiller fills its function metadata,
 * validating only when published, and the entity is saved.
 */
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Models;
using NorsaTia.ServerSentEvents;
using NorsaTia.SemanticKernel;
using NorsaTia.Services;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.SemanticKernel;

namespace NorsaTia.Application.Plugins.Commands;

public class CreatePluginCommandHandler : IRequestHandler<CreatePluginCommand, Guid>
{
    public CreatePluginCommandHandler(ApplicationDbContext db, IStringLocalizer t, ISSEService sse, IDateTime time)
    {
        _db = db;
        _t = t;
        _sse = sse;
        _time = time;
    }
    public async Task<Guid> Handle(CreatePluginCommand request, CancellationToken cancellationToken)
    {
        // Drafts skip these checks, but a JavaScript or OpenApi draft body is still parsed during
        // metadata filling below.
        if (request.Status == AgentPluginStatus.Published)
        {
            switch (request.Type)
            {
                // OpenApi documents are parsed, and their function names are checked, later by
                // FillMetadataAsync with validate set.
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
                        // The raw parser message goes to the caller's debug session over
                        // server-sent events, while the thrown error carries only a localized
                        // generic text.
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
                    // Native, and any value outside the enum, is rejected for published requests;
                    // the validator also refuses Native.
                    throw new ArgumentOutOfRangeException();
            }
        }
        var newPlugin = new AgentPlugin
        {
            CodeName = request.CodeName,
            Name = request.Name,
            Description = request.Description,
            Status = request.Status,
            Type = request.Type,
            Level = request.Level,
            EnvUiData = request.EnvUiData,
            Body = request.Body,
            WorkspaceId = request.CurrentWorkspaceId,
            AppId = request.AppId,
            CreatedBy = request.CurrentUserId,
            CreatedOn = _time.Now
        };
        if (newPlugin.Status == AgentPluginStatus.Published)
        {
            await PluginMetadataFiller.FillMetadataAsync(newPlugin, validate: true);
        }
        else
        {
            await PluginMetadataFiller.FillMetadataAsync(newPlugin, validate: false);
        }

        _db.AgentPlugins.Add(newPlugin);
        await _db.SaveChangesAsync(cancellationToken);

        // The id is read after SaveChangesAsync, so it is the one stored with the row.
        return newPlugin.Id;
    }

    private ApplicationDbContext _db;
    private IStringLocalizer _t;
    private ISSEService _sse;
    private IDateTime _time;
}
