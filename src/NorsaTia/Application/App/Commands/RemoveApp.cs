/*
 * Soft-deletes an app by id: the command carries the id, the validator requires it, and the
 * handler flags the row as deleted and saves.
 */
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.App.Commands;

public class RemoveAppCommand : RequestCurrentUser, IRequest
{
    public RemoveAppCommand(string appId)
    {
        AppId = appId;
    }
    public string AppId { get; set; }
}

public class RemoveAppCommandValidator : AbstractValidator<RemoveAppCommand>
{
    public RemoveAppCommandValidator()
    {
        RuleFor(x => x.AppId).NotEmpty();
    }
}
public class RemoveAppCommandHandler : IRequestHandler<RemoveAppCommand>
{
    private readonly ApplicationDbContext _db;
    private readonly IStringLocalizer _t;
    public RemoveAppCommandHandler(ApplicationDbContext db, IStringLocalizer t)
    {
        _db = db;
        _t = t;
    }

    public async Task Handle(RemoveAppCommand request, CancellationToken cancellationToken)
    {
        // Looks the app up by primary key; an unknown id ends in a NotFoundException.
        var entity = await _db.Apps.FindAsync([request.AppId], cancellationToken);

        if (entity is null)
        {
            throw new NotFoundException(_t["app not found"]);
        }
        // The row is kept and only flagged, so the alias uniqueness check in UpdateApp, which
        // counts only apps not flagged as deleted, lets a removed app's alias be reused.
        entity.IsDeleted = true;

        await _db.SaveChangesAsync(cancellationToken);

    }
}
