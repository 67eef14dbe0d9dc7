/*
 * Exposes the favourite-app endpoints for the signed-in user in the current workspace. Listing
 * joins apps to favourites and keeps only published apps. Adding goes through the mediator
 * command. Removing, pinning and unpinning load the matching favourite straight from the injected
 * context, change it and save. Each lookup matches app id, user and workspace together. A
 * favourite that is not found gets the same 204 as a successful change, so these calls can be
 * repeated without error.
 */
using System.Security.Claims;
using NorsaTia.Application.Favorite.Commands;
using NorsaTia.Application.Favorite.Models;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Services;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace NorsaTia.Application.Favorite.Controllers;

public class FavoriteController : ApiController
{
    [HttpGet("favorite/apps")]
    [ProducesResponseType(typeof(IEnumerable<FavoriteAppDto>), 200)]
    public IActionResult GetFavoriteApps([FromServices] ApplicationDbContext dbContext)
    {
        // Pinned favourites come first, the most recently pinned at the top; rows with equal
        // IsPined and PinedAt, such as unpinned ones whose PinedAt is null, fall back to higher Id
        // first.
        var query = from app in dbContext.Apps
            join fav in dbContext.FavoriteApps on app.Id equals fav.AppId
            where fav.UserId == CurrentUserId && fav.WorkspaceId == CurrentWorkspaceId &&
                  app.Status == AppStatus.Published
            orderby fav.IsPined descending, fav.PinedAt descending, fav.Id descending
            select FavoriteAppDto.FromDomain(app, fav.IsPined, CurrentUserId, CurrentWorkspaceId);

        // The query is handed over without being run; it is executed when the response is
        // serialized.
        return Ok(query);
    }

    [HttpPost("favorite/apps")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> AddFavoriteApp(
        [FromBody] AddFavoriteAppCommand cmd)
    {
        // The handler skips a favourite that already exists, so posting the same app again still
        // ends in 204.
        await Sender.Send(cmd);
        return NoContent();
    }

    [HttpDelete("favorite/apps/{app_id}")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> RemoveFavoriteApp(
        [FromServices] ApplicationDbContext dbContext,
        [FromRoute(Name = "app_id")] string appId)
    {
        var fav = await dbContext.FavoriteApps
            .FirstOrDefaultAsync(f => f.AppId == appId && f.UserId == CurrentUserId && f.WorkspaceId == CurrentWorkspaceId);

        // A favourite that does not exist is treated as already removed.
        if (fav == null)
        {
            return NoContent();
        }

        dbContext.FavoriteApps.Remove(fav);
        await dbContext.SaveChangesAsync();
        return NoContent();
    }

    [HttpPut("favorite/apps/{app_id}/pin")]
    public async Task<IActionResult> PinFavoriteApp(
        [FromServices] ApplicationDbContext dbContext,
        [FromServices] IDateTime time,
        [FromRoute(Name = "app_id")] string appId)
    {
        var fav = await dbContext.FavoriteApps
            .FirstOrDefaultAsync(f => f.AppId == appId && f.UserId == CurrentUserId && f.WorkspaceId == CurrentWorkspaceId);

        if (fav == null)
        {
            return NoContent();
        }

        // Pinning a favourite that is already pinned refreshes PinedAt, which moves it back to the
        // top of the pinned group.
        fav.IsPined = true;
        fav.PinedAt = time.Now;
        
        await dbContext.SaveChangesAsync();

        return NoContent();
    }

    [HttpDelete("favorite/apps/{app_id}/pin")]
    public async Task<IActionResult> UnPinFavoriteApp(
        [FromServices] ApplicationDbContext dbContext,
        [FromRoute(Name = "app_id")] string appId)
    {
        var fav = await dbContext.FavoriteApps
            .FirstOrDefaultAsync(f => f.AppId == appId && f.UserId == CurrentUserId && f.WorkspaceId == CurrentWorkspaceId);

        if (fav == null)
        {
            return NoContent();
        }

        fav.IsPined = false;
        // PinedAt is cleared along with the flag, so an unpinned favourite keeps no pin time.
        fav.PinedAt = null;
        
        await dbContext.SaveChangesAsync();

        return NoContent();
    }
}
