/*
 * Serves the current user's access tokens over HTTP. Listing reads matching rows without change
 * tracking and returns them as an array. Creation hands the body to a MediatR command and returns
 * whatever it produces. Deletion finds a token by name, removes it and saves. Both the list and
 * the delete filter on CurrentUserId, so a caller reaches only rows carrying their own user id.
 */
using NorsaTia.Application.Identity.Commands;
using NorsaTia.Data;
using NorsaTia.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace NorsaTia.Application.Identity.Controllers;

[Route("/api/access-tokens")]
public class AccessTokenController : ApiController
{
    [HttpGet]
    [ProducesResponseType(typeof(UserAccessToken[]), 200)]
    public IActionResult GetAccessTokenListAsync(
        [FromServices] ApplicationDbContext db
    )
    {
        var list = db.UserAccessTokens.AsNoTracking().Where(w => w.UserId == CurrentUserId)
            .ToArray();

        return Ok(list);
    }


    /// <summary>
    /// Create access token for personal
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(UserAccessToken), 200)]
    public async Task<IActionResult> CreateAccessTokenAsync(
        [FromBody] CreateAccessTokenCommand cmd
    )
    {
        var token = await Sender.Send(cmd);
        return Ok(token);
    }

    [HttpDelete("{name}")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> DeleteAccessTokenAsync(
        [FromRoute] string name,
        [FromServices] ApplicationDbContext db
    )
    {
        // If several of the user's tokens share this name, only the first match is removed; no
        // match gives 404 and nothing is saved.
        var token = await db.UserAccessTokens.FirstOrDefaultAsync(w => w.UserId == CurrentUserId && w.Name == name);
        if (token == null)
        {
            return NotFound();
        }

        db.UserAccessTokens.Remove(token);

        await db.SaveChangesAsync();

        return NoContent();
    }
}
