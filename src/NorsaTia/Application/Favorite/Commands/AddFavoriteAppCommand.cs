/*
 * Adds an app to the current user's favourites in the current workspace. The handler first looks
 * for a favourite with the same app, user and workspace, and returns quietly if one exists, so
 * adding the same app twice stores one row. Otherwise it saves a new row stamped with the injected
 * clock's time. The validator only requires AppId to be non-empty.
 */
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Services;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace NorsaTia.Application.Favorite.Commands;

public class AddFavoriteAppCommand : RequestCurrentUser, IRequest
{
    public string AppId { get; set; }
}

public class AddFavoriteAppCommandHandler : IRequestHandler<AddFavoriteAppCommand>
{
    private ApplicationDbContext _dbContext;
    private IDateTime _time;

    public AddFavoriteAppCommandHandler(
        ApplicationDbContext dbContext, IDateTime time)
    {
        _dbContext = dbContext;
        _time = time;
    }

    public async Task Handle(AddFavoriteAppCommand request, CancellationToken cancellationToken)
    {
        if (await _dbContext.FavoriteApps.AnyAsync(x => x.AppId == request.AppId && x.UserId == request.CurrentUserId
                && x.WorkspaceId == request.CurrentWorkspaceId, cancellationToken))
        {
            return;
        }

        var favoriteApp = new FavoriteApp
        {
            AppId = request.AppId,
            UserId = request.CurrentUserId,
            WorkspaceId = request.CurrentWorkspaceId,
            CreatedAt = _time.Now
        };
        _dbContext.FavoriteApps.Add(favoriteApp);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}

public class AddFavoriteAppCommandValidator : AbstractValidator<AddFavoriteAppCommand>
{
    public AddFavoriteAppCommandValidator()
    {
        RuleFor(x => x.AppId).NotEmpty();
    }
}
