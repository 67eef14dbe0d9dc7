/*
 * Lets admins create, rename, enable, disable, delete and re-key third-party app records by
 * working on ApplicationDbContext directly instead of going through Sender. Each id-based update
 * loads the row by primary key, answers 404 when it is absent, changes one field, saves, and
 * returns the whole entity, hash token included. New records and token resets both take their
 * token from GenerateHashToken. Creation first checks that the named workspace exists. Request
 * classes and a FluentValidation validator for the create body sit alongside.
 */
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Services;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace NorsaTia.Application.Admin
{
    public class AdminThirdParitesController : AdminController
    {
        [HttpPut("third-parties/{third_party_id}/disable")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]
        public async Task<IActionResult> DisableThirdPartyAsync([FromRoute(Name = "third_party_id")] string thirdPartyId, [FromServices] ApplicationDbContext  db)
        {
            // FindAsync looks up by primary key and can return an entity the context already
            // tracks without querying the database. Null means no such third party exists.
            var item = await db.ThirdParties.FindAsync(thirdPartyId);
            if (item == null)
            {
                return NotFound();
            }
            item.IsDisabled = true;
            // Only the IsDisabled change is saved, and the updated entity is returned as the body.
            await db.SaveChangesAsync();    
            return Ok(item);
        }

        [HttpPut("third-parties/{third_party_id}/enable")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]
        public async Task<IActionResult> EnableThirdPartyAsync([FromRoute(Name = "third_party_id")] string thirdPartyId, [FromServices] ApplicationDbContext db)
        {
            var item = await db.ThirdParties.FindAsync(thirdPartyId);
            if (item == null)
            {
                return NotFound();
            }
            item.IsDisabled = false;
            await db.SaveChangesAsync();
            return Ok(item);
        }

        [HttpPut("third-parties/{third_party_id}/reset-token")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]
        public async Task<IActionResult> ResetThirdPartyTokenAsync([FromRoute(Name = "third_party_id")] string thirdPartyId, [FromServices] ApplicationDbContext db)
        {
            var item = await db.ThirdParties.FindAsync(thirdPartyId);
            if (item == null)
            {
                return NotFound();
            }
            // Reset token logic
            item.HashToken = GenerateHashToken();
            // The new token is persisted and then returned inside the entity, so this response
            // carries the replacement value and the old token is gone.
            await db.SaveChangesAsync();
            return Ok(item);

        }

        [HttpPut("third-parties/{third_party_id}")]
        [ProducesResponseType(200, Type = typeof(IActionResult))]
        public async Task<IActionResult> UpdateThirdPartyAsync([FromRoute(Name = "third_party_id")] string thirdPartyId,
            [FromBody] ChangeThirdPartyAppNameRequest req, [FromServices] ApplicationDbContext db)
        {
            var item = await db.ThirdParties.FindAsync(thirdPartyId);
            if (item == null)
            {
                return NotFound();
            }
            // Only Name is copied from the body, and the row's other fields are left as loaded.
            item.Name = req.AppName;
            await db.SaveChangesAsync();
            return Ok(item);
        }

        [HttpPost("third-parties")]
        public ActionResult CreateThirdPartyAsync([FromServices] ApplicationDbContext db, [FromServices] IDateTime time,
            [FromServices] IdGenerator idGenerator,
            [FromBody] ThirdPartyRequest req)
        {
            // A missing workspace is reported by throwing PreconditionException instead of
            // returning a result, unlike the 404 answers of the id-based actions.
            var workspace = db.Workspaces.FirstOrDefault(w => w.Id == req.WorkspaceId);
            if (workspace == null)
            {
                throw new PreconditionException("Workspace not found");
            }
            // The id comes from IdGenerator.NewAppId, the creator is the current user, and the
            // timestamp comes from the injected IDateTime.
            var item = new ThirdParty
            {
                Id = idGenerator.NewAppId(),
                Name = req.AppName,
                HashToken = GenerateHashToken(),
                WorkspaceId = req.WorkspaceId,
                CreatedBy = this.CurrentUserId,
                CreatedOn = time.Now
            };
            db.ThirdParties.Add(item);
            db.SaveChanges();
            // Only the new id is returned here, so the generated token is not part of this
            // response.
            return Ok(item.Id);
        }

        [HttpDelete("third-parties/{third_party_id}")]
        public ActionResult DeleteThirdPartyAsync([FromServices] ApplicationDbContext db, [FromRoute(Name = "third_party_id")] string thirdPartyId)
        {
            // A missing row and a deleted row both answer 204, so repeating the delete gives the
            // same response.
            var item = db.ThirdParties.FirstOrDefault(w => w.Id == thirdPartyId);
            if (item == null)
            {
                return NoContent();
            }
            db.ThirdParties.Remove(item);
            db.SaveChanges();
            return NoContent();
        }

        /// <summary>
        /// Builds a 32-character token from a 62-symbol alphabet of lower-case letters, upper-case
        /// letters and digits, giving 62^32 possible values.
        /// </summary>
        private static string GenerateHashToken()
        {
            const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var result = new char[32];
            for (int i = 0; i < 32; i++)
            {
                // RandomNumberGenerator.GetInt32(62) returns an index from 0 to 61 uniformly, so
                // every symbol is equally likely; for example, index 0 is 'a' and index 61 is '9'.
                result[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
            }
            return new string(result);
        }

    }

    /// <summary>
    /// Holds third-party fields plus a WorkspaceName. CreatedBy has an internal setter, so only
    /// code in this assembly can assign it.
    /// </summary>
    class ThirdPartyDto
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string HashToken { get; set; }

        public DateTime CreatedOn { get; set; }

        public string WorkspaceId { get; set; }

        public string WorkspaceName { get; set; }

        public string CreatedBy { get;internal set; }

        public bool IsDisabled { get; set; }
    }

    public class ChangeThirdPartyAppNameRequest: IRequest<string>
    {
        public required string AppName { get; set; }
    }

    /// <summary>
    /// This is the body of the create action. The required keyword makes the compiler demand both
    /// properties in object initializers, and the validator below rejects empty values.
    /// </summary>
    public class ThirdPartyRequest : IRequest<string>
    {
        public required string AppName { get; set; }
        public required string WorkspaceId { get; set; }
    }

    public class ThirdPartyRequestValidator : AbstractValidator<ThirdPartyRequest>
    {
        public ThirdPartyRequestValidator(IStringLocalizer t)
        {
            // NotEmpty fails on null, empty or whitespace-only strings. Each message is looked up
            // through IStringLocalizer using the English text as its key.
            RuleFor(x => x.AppName).NotEmpty().WithMessage(t["AppName is required"]);
            RuleFor(x => x.WorkspaceId).NotEmpty().WithMessage(t["WorkspaceId is required"]);
        }
    }

}
