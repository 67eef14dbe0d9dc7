/*
 * Defines a MediatR request that carries the fields of a new app together with the current user's
 * context, and the handler that stores it. The handler first rejects a non-blank alias already
 * used by a non-deleted app. It then asks the sender for the default chat model settings and
 * builds an AppInfo from the request, falling back to those defaults when no Settings are given.
 * Finally it adds and saves the entity and returns the id generated for it.
 */
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure;
using NorsaTia.Models;
using NorsaTia.Application.Admin.Llm.Queries;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Services;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace NorsaTia.Application.App.Commands;

/// <summary>
/// The command's result is the new app's id, and RequestCurrentUser supplies the CurrentUserId and
/// CurrentWorkspaceId that the handler stamps on the app.
/// </summary>
public class CreateAppCommand: RequestCurrentUser, IRequest<string>
{
    public string Name { get; set; }
    public string AliasId { get; set; }
    public string Description { get; set; }
    public string AvatarUrl { get; set; }
    public AiAppSettings Settings { get; set; }
    public AppContextSettings ContextSettings { get; set; }
    /// <summary>
    /// Defaults to an empty JSON object, so UiData is non-null unless a caller sets it to null.
    /// </summary>
    public JsonDocument UiData { get; set; } = JsonDocument.Parse("{}");
    public AppStatus Status { get; set; }
    public string Template { get; set; }
    public string[] Labels { get; set; }
    public bool EnableUploadImage { get; set; }
    public AppPluginSettings PluginSettings { get; set; }
}

public class CreateAppCommandHandler: IRequestHandler<CreateAppCommand, string>
{
    private ApplicationDbContext _db;
    private IDateTime _time;
    private readonly ISender _sender;
    private readonly IdGenerator _idGenerator;

    public CreateAppCommandHandler(ApplicationDbContext db, IDateTime time, ISender sender, IdGenerator idGenerator)
    {
        _db = db;
        _time = time;
        _sender = sender;
        _idGenerator = idGenerator;
    }
    public async Task<string> Handle(CreateAppCommand request, CancellationToken cancellationToken)
    {
        // The uniqueness check runs only for non-blank aliases, so null or whitespace aliases are
        // never compared. Aliases of deleted apps can be reused.
        if (!string.IsNullOrWhiteSpace(request.AliasId))
        {
            var exist = await _db.Apps.AnyAsync(a => a.AliasId == request.AliasId && a.IsDeleted == false, cancellationToken);
            if (exist) throw new PreconditionException("AliasId already exists.");
        }

        // This query runs even when request.Settings is supplied, in which case its result is not
        // used.
        var selectedModel = await _sender.Send(new GetDefaultLlmProviderSettingsQuery(LlmConfigType.Llm_DefaultChatModel), cancellationToken);
        
        // Default settings use the default chat model, provider "dathor" when the default has
        // none, and temperature 0.8.
        var domain = new AppInfo
        {
            Id = _idGenerator.NewAppId(),
            AliasId = request.AliasId,
            Name = request.Name,
            WorkspaceId = request.CurrentWorkspaceId,
            Description = request.Description,
            Settings = request.Settings ?? new()
            {
                Model = selectedModel.Model,
                Provider = selectedModel.Provider ?? "dathor",
                Temperature = 0.8f
            },
            ContextSettings = request.ContextSettings,
            UiData = request.UiData,
            AvatarUrl = request.AvatarUrl,
            Status = request.Status, 
            Template = request.Template,
            CreatedBy = request.CurrentUserId,
            CreatedOn = _time.Now,
            Labels = request.Labels,
            EnableUploadImage = request.EnableUploadImage,
            PluginSettings = request.PluginSettings,
        };
        // The id comes from IdGenerator before saving, so it can be returned without reading it
        // back from the database.
        await _db.Apps.AddAsync(domain, cancellationToken);
        await _db.SaveChangesAsync(cancellationToken);
        
        return domain.Id;
    }
}
