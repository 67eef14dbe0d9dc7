/*
 * Reads and replaces a string-to-string secrets map stored on the caller's membership row for the
 * current workspace. Both actions look up the WorkspaceUsers row by CurrentUserId and
 * CurrentWorkspaceId.
 */
using NorsaTia.Data;
using NorsaTia.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace NorsaTia.Application.Identity.Controllers;

/// <summary>
/// 用户私密信息配置
/// </summary>
[Route("/api/secrets")]
public class SecretsController : ApiController
{
    [HttpGet]
    [ProducesResponseType<Dictionary<string, string>>(200)]
    public async Task<IActionResult> GetCurrentUserSecrets([FromServices] ApplicationDbContext dbContext)
    {
        var user = await dbContext.WorkspaceUsers.AsNoTracking().Where(w=>w.UserId == CurrentUserId && w.WorkspaceId == CurrentWorkspaceId).FirstOrDefaultAsync();

        // With no membership row, the read returns an empty map instead of 404.
        return Ok(user?.Secrets??new Dictionary<string, string>());
    }

    [HttpPut]
    public async Task<IActionResult> UpdateSecretsAsync([FromBody]Dictionary<string, string> secrets, [FromServices] ApplicationDbContext dbContext)
    {
        var user = await dbContext.WorkspaceUsers.AsNoTracking().Where(w=>w.UserId == CurrentUserId && w.WorkspaceId == CurrentWorkspaceId).FirstOrDefaultAsync();

        if (user == null) 
            return NotFound();
        
        // The stored map is replaced, not merged. For example, existing {a:1} followed by a PUT of
        // {b:2} leaves only {b:2}.
        user.Secrets = secrets;
        // The row was read untracked, so Update attaches it and marks the whole entity modified
        // before saving.
        dbContext.WorkspaceUsers.Update(user);
        await dbContext.SaveChangesAsync();
        return Ok();
    }
}
