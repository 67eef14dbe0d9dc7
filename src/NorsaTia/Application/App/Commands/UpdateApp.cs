/*
 * Updates an existing app from a request that carries its new field values plus the app id. The
 * shared fields live in UpdateAppCommandDto, and a generic validator over that type is subclassed
 * to add the AppId rule. The handler loads the app by key, changes the alias only when a new,
 * non-blank one is unused by any non-deleted app, overwrites the remaining fields, stamps the
 * modifier and time, saves, and returns the app's id.
 */
using System.Text.Json;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Models;
using NorsaTia.Services;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;

namespace NorsaTia.Application.App.Commands;
/// <summary>
/// Holds the editable fields apart from the id, so the generic validator below can be reused for
/// any request type derived from it.
/// </summary>
public class UpdateAppCommandDto : RequestCurrentUser
{
    public string? AliasId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? AvatarUrl { get; set; }
    public AiAppSettings Settings { get; set; } = default!;
    public AppContextSettings ContextSettings { get; set; } = default!;
    public AppStatus Status { get; set; }
    public string Template { get; set; } = default!;
    public string[]? Labels { get; set; }
    public bool EnableUploadImage { get; set; }
    public AppPluginSettings? PluginSettings { get; set; }
    /// <summary>
    /// Defaults to an empty JSON object, so UiData is never null unless a caller sets it to null.
    /// </summary>
    public JsonDocument UiData { get; set; } = JsonDocument.Parse("{}");
}
public class UpdateAppCommand : UpdateAppCommandDto, IRequest<string>
{
    /// <summary>
    /// The primary key of the app to update, which is also the value the handler returns.
    /// </summary>
    public required string AppId { get; set; }
}
public class UpdateAppCommandHandler : IRequestHandler<UpdateAppCommand, string>
{

    private readonly ApplicationDbContext _db;
    private readonly IDateTime _time;

    public UpdateAppCommandHandler(ApplicationDbContext db, IDateTime time)
    {
        _db = db;
        _time = time;
    }

    public async Task<string> Handle(UpdateAppCommand request, CancellationToken cancellationToken)
    {
        var app = await _db.Apps.FindAsync([request.AppId], cancellationToken);
        if (app == null)
        {
            throw new NotFoundException("App", request.AppId!);
        }


        // The alias changes only when it differs and is not blank; a null or blank alias leaves
        // the stored one as it was, so this path cannot clear an alias.
        if (app.AliasId != request.AliasId && !string.IsNullOrWhiteSpace(request.AliasId))
        {
            //唯一验证,AliasId全局唯一
            if (await _db.Apps.AnyAsync(a => a.AliasId == request.AliasId && a.IsDeleted == false, cancellationToken))
            {
                throw new PreconditionException("AliasId already exists.");
            }
            app.AliasId = request.AliasId;
        }
        if (app.Name != request.Name)
        {
            app.Name = request.Name;
        }
        if (app.Description != request.Description)
        {
            app.Description = request.Description;
        }
        if (app.AvatarUrl != request.AvatarUrl)
        {
            app.AvatarUrl = request.AvatarUrl;
        }
        if (app.Status != request.Status)
        {
            app.Status = request.Status;
        }
        if (app.Template != request.Template)
        {
            app.Template = request.Template;
        }
        // These values are always replaced whole, so a null PluginSettings or Labels in the
        // request clears the stored value.
        app.Settings = request.Settings;
        app.ContextSettings = request.ContextSettings;
        app.Labels = request.Labels;
        app.UiData = request.UiData;
        app.EnableUploadImage = request.EnableUploadImage;
        app.PluginSettings = request.PluginSettings;
        // Audit stamps come from the injected IDateTime and from the user carried on the request.
        app.ModifiedOn = _time.Now;
        app.ModifiedBy = request.CurrentUserId;
        await _db.SaveChangesAsync(cancellationToken);

        // Returns the primary key, not the alias.
        return app.Id;
    }
}
/// <summary>
/// Generic over the DTO type so derived requests inherit these field rules and add their own.
/// </summary>
public class UpdateAppCommandDtoValidator<T> : AbstractValidator<T> where T : UpdateAppCommandDto
{
    public UpdateAppCommandDtoValidator()
    {

        RuleFor(x => x.Name).NotEmpty().MaximumLength(100);
        RuleFor(x => x.Description).NotEmpty().MaximumLength(2000);
        RuleFor(x => x.AvatarUrl).MaximumLength(2048);
        RuleFor(x => x.Settings).NotNull();
        RuleFor(x => x.Status).IsInEnum();
        RuleFor(x => x.Template).NotEmpty();
        RuleFor(x => x.UiData).NotNull();
    }
}
public class UpdateAppCommandValidator : UpdateAppCommandDtoValidator<UpdateAppCommand>
{
    public UpdateAppCommandValidator() : base()
    {
        // Adds the id rule on top of the inherited DTO rules.
        RuleFor(x => x.AppId).NotEmpty();
    }
}
