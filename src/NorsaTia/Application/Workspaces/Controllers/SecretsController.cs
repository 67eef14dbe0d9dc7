/*
 * Reads and replaces a workspace's map of secrets through two routes keyed by the workspace id in
 * the URL, both under the same secrets admin permission. The read answers with an empty collection
 * instead of 404 when no workspace matches. The write loads the row untracked, swaps the whole map
 * and attaches the entity again so it is saved.
 */
using NorsaTia.Application.Workspaces.Models;
using NorsaTia.Data;
using Lib.AspNetCore.ServerSentEvents;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace NorsaTia.Application.Workspaces.Controllers;

public class SecretsController:ApiController
{
    public SecretsController()
    {
    }

    [HttpGet("/api/workspaces/{workspace_id}/secrets")]
    [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(Dictionary<string, string>))]
    [ApiPermission("norsatia.workspaces.{workspace}.admin.secrets.*")]
    public async Task<IActionResult> GetCurrentWorkspaceSecrets(
        [FromServices] ApplicationDbContext dbContext,
        [FromRoute(Name = "workspace_id")] string workspacesId
        )
    {
        var workspace = await dbContext.Workspaces.AsNoTracking().Where(w => w.Id == workspacesId).FirstOrDefaultAsync();
        // A missing workspace and a workspace whose Secrets is null both give an empty collection,
        // so callers cannot tell the two apart.
        var secrets = workspace?.Secrets ?? [];
        return Ok(secrets);
    }
    [HttpPut("/api/workspaces/{workspace_id}/secrets")]
    [ApiPermission("norsatia.workspaces.{workspace}.admin.secrets.*")]
    public async Task<IActionResult> UpdateWorkspaceSecretsAsync(
        [FromBody] Dictionary<string, string> secrets,
        [FromServices] ApplicationDbContext dbContext,
        [FromRoute(Name = "workspace_id")] string workspacesId
        )
    {
        var workspace = await dbContext.Workspaces.AsNoTracking().Where(w => w.Id == workspacesId).FirstOrDefaultAsync();
        if (workspace == null)
        {
            return NotFound();
        }
        // The request body replaces the stored map outright: keys left out of the request are
        // removed, not merged.
        workspace.Secrets = secrets;
        // The row was read with AsNoTracking, so Update is what attaches it and marks it modified;
        // without this call SaveChangesAsync would have nothing to write.
        dbContext.Workspaces.Update(workspace);
        await dbContext.SaveChangesAsync();
        return Ok();
    }
}
