/*
 * Manages third-party app records owned by the current workspace: create, rename, enable, disable,
 * reset token and delete. Each action that targets one record loads it by id, answers 404 when it
 * is absent and 403 when its WorkspaceId differs from CurrentWorkspaceId, then changes the tracked
 * entity and saves. Tokens come from GenerateHashToken. Create returns only the new id, while the
 * rename, enable, disable and reset routes return the whole entity, token included.
 */
using System.Security.Cryptography;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure;
using NorsaTia.Services;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Workspaces.Controllers;

/// <summary>
/// The permission on the class covers every action below, and none of the actions adds one of its
/// own.
/// </summary>
[ApiPermission("norsatia.workspaces.{workspace}.admin.*")]
public class ThirdParitesController:ApiController
{
    [HttpPut("third-parties/{third_party_id}/disable")]
    [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(IActionResult))]
    public async Task<IActionResult> DisableThirdPartyAsync(
        [FromRoute(Name = "third_party_id")] string thirdPartyId,
        [FromServices] ApplicationDbContext db
        )
    {
        // FindAsync returns a tracked entity, so the property change further down is saved by
        // SaveChangesAsync without calling Update.
        var thirdParty = await db.ThirdParties.FindAsync(thirdPartyId);
        if(thirdParty is null)
        {
            return NotFound();
        }
        // The ownership check runs after the lookup, so an id that belongs to another workspace
        // gets 403 instead of 404.
        if(thirdParty.WorkspaceId != CurrentWorkspaceId)
        {
            return Forbid();
        }
        thirdParty.IsDisabled = true;
        await db.SaveChangesAsync();
        return Ok(thirdParty);
    }
    [HttpPut("third-parties/{third_party_id}/enable")]
    [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(IActionResult))]
    public async Task<IActionResult> EnableThirdPartyAsync(
        [FromRoute(Name = "third_party_id")] string thirdPartyId,
        [FromServices] ApplicationDbContext db
        )
    {
        var thirdParty = await db.ThirdParties.FindAsync(thirdPartyId);
        if(thirdParty is null)
        {
            return NotFound();
        }
        if(thirdParty.WorkspaceId != CurrentWorkspaceId)
        {
            return Forbid();
        }
        thirdParty.IsDisabled = false;
        await db.SaveChangesAsync();
        return Ok(thirdParty);
    }
    [HttpPut("third-parties/{third_party_id}/reset-token")]
    [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(IActionResult))]
    public async Task<IActionResult> ResetThirdPartyTokenAsync(
        [FromRoute(Name = "third_party_id")] string thirdPartyId,
        [FromServices] ApplicationDbContext db
        )
    {
        var thirdParty = await db.ThirdParties.FindAsync(thirdPartyId);
        if(thirdParty is null)
        {
            return NotFound();
        }
        if(thirdParty.WorkspaceId != CurrentWorkspaceId)
        {
            return Forbid();
        }
        // The old token is overwritten at once, and the response body carries the new HashToken to
        // the caller.
        thirdParty.HashToken = GenerateHashToken();
        await db.SaveChangesAsync();
        return Ok(thirdParty);
    }
    [HttpPut("third-parties/{third_party_id}")]
    [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(IActionResult))]
    public async Task<IActionResult> UpdateThirdPartyAsync(
        [FromRoute(Name = "third_party_id")] string thirdPartyId,
        [FromBody] ChangeThirdPartyAppNameRequest req,
        [FromServices] ApplicationDbContext db
        )
    {
        var thirdParty = await db.ThirdParties.FindAsync(thirdPartyId);
        if(thirdParty is null)
        {
            return NotFound();
        }
        if(thirdParty.WorkspaceId != CurrentWorkspaceId)
        {
            return Forbid();
        }
        // Only Name changes; every other field keeps its stored value.
        thirdParty.Name = req.AppName;
        await db.SaveChangesAsync();
        return Ok(thirdParty);
    }

    [HttpPost("third-parties")]
    public ActionResult CreateThirdPartyAsync(
        [FromServices] ApplicationDbContext db,
        [FromServices] IDateTime time,
        [FromServices] IdGenerator idGenerator,
        [FromBody] ThirdPartyRequest req
        )
    {
        // The record is bound to the caller's workspace and user, with the id taken from the
        // injected generator and a fresh token.
        var thirdParty = new ThirdParty
        {
            Id = idGenerator.NewAppId(),
            Name = req.AppName,
            HashToken = GenerateHashToken(),
            WorkspaceId = CurrentWorkspaceId,
            CreatedBy = CurrentUserId,
            CreatedOn = time.Now
        };
        db.ThirdParties.Add(thirdParty);
        db.SaveChanges();
        // Only the id is returned, so the caller cannot read the token from this response; the
        // reset-token route returns it.
        return Ok(thirdParty.Id);
    }
    [HttpDelete("third-parties/{third_party_id}")]
    public ActionResult DeleteThirdPartyAsync(
        [FromServices] ApplicationDbContext db,
        [FromRoute(Name = "third_party_id")] string thirdPartyId
        )
    {
        var tobeDeleted = db.ThirdParties.FirstOrDefault(w=> w.Id == thirdPartyId);
        if(tobeDeleted == null)
        {
            // An unknown id still answers 204, so repeating a delete gives the same status as the
            // first call.
            return NoContent();
        }
        if(tobeDeleted.WorkspaceId != CurrentWorkspaceId)
        {
            return Forbid();
        }
        db.ThirdParties.Remove(tobeDeleted);
        db.SaveChanges();
        return NoContent();
    }
    /// <summary>
    /// Fills 32 slots, each drawn on its own from the 62 letters and digits by the cryptographic
    /// RandomNumberGenerator. GetInt32(62) yields 0 to 61, so every draw is a valid index into
    /// chars.
    /// </summary>
    private static string GenerateHashToken()
    {
        const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        char[] result = new char[32];
        for (int i = 0; i < 32; i++)
            result[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];

        return new string(result);
    }
}

/// <summary>
/// Flat shape of a third-party record together with its workspace name. CreatedBy can only be set
/// from inside this assembly.
/// </summary>
internal class ThirdPartyDto
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? HashToken { get; set; }
    public DateTime CreatedOn { get; set; }
    public string? WorkspaceId { get; set; }
    public string? WorkspaceName { get; set; }
    public string? CreatedBy { get; internal set; }
    public bool IsDisabled { get; set; }
}

/// <summary>
/// Body of the rename route, carrying the new AppName.
/// </summary>
public class ChangeThirdPartyAppNameRequest:IRequest<string>
{
    public required string AppName { get; set; }
}
public class ThirdPartyRequest:IRequest<string>
{
    public required string AppName { get; set; }
}
/// <summary>
/// Rejects a create request whose AppName is null, empty or only whitespace, using a localized
/// message.
/// </summary>
public class ThirdPartyRequestValidator : AbstractValidator<ThirdPartyRequest>
{
    public ThirdPartyRequestValidator(IStringLocalizer t)
    {
        RuleFor(x => x.AppName).NotEmpty().WithMessage(t["AppName is required"]);
    }
}
