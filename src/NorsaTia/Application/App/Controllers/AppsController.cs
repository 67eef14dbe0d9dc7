/*
 * Exposes HTTP endpoints under /api/apps to list, read, create, update and delete apps, and to
 * list an app's past avatar URLs. Reads go through IRepository or ApplicationDbContext directly.
 * Create, update and delete go through MediatR commands, and create and update reload the app from
 * the repository to return it. Listing sends two queries, one for the page and one for the total
 * count, built from the same filter. The details endpoint enriches an app's plugin settings with
 * the stored plugin records.
 */
using NorsaTia.Application.App.Models;
using NorsaTia.Application.App.Queries;
using NorsaTia.Application.App.Commands;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure;
using NorsaTia.Templates;
using FluentValidation;
using NorsaTia.Application.Storage;
using Mapster;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using NorsaTia.Repositories;

namespace NorsaTia.Application.App.Controllers;

[Route("/api/apps")]
public class AppsController: ApiController
{
    [HttpGet("")]
    [ProducesResponseType(typeof(AppsDto), 200)]
    public async Task<IActionResult> GetApps([FromQuery] GetAppsQuery filter)
    {
        var apps = await Sender.Send(filter);
        
        // Only the filter fields Q, Template, Status and Labels are copied, so paging does not
        // change the total. SetCurrentUser makes the count run for the same user as the list.
        var totalCountQuery = new GetAppsCountQuery
        {
            Q = filter.Q,
            Template = filter.Template,
            Status = filter.Status,
            Labels = filter.Labels
        };
        totalCountQuery.SetCurrentUser(filter.User);
        
        var totalCount = await Sender.Send(totalCountQuery);
        var result = AppsDto.FromDomain(
            ResultList.Create(totalCount, apps), 
            CurrentUserId, 
            CurrentWorkspaceId);
        
        return Ok(result);
    }

    [HttpGet("{app_id}")]
    [ProducesResponseType(typeof(AppInfoDto), 200)]
    public async Task<IActionResult> GetAppInfo(
        [FromRoute(Name = "app_id")] string appId,
        [FromServices] IRepository repo,
        [FromServices] IEnumerable<IAppTemplate> templates)
    {
        var appInfo = await repo.GetAsync<AppInfo>(appId);
        if (appInfo == null) return NotFound();

        // Templates are matched by key. When none matches, null is passed to FromDomain.
        var appTemplate = templates.FirstOrDefault(w => w.Key == appInfo.Template);
        var result = AppInfoDto.FromDomain(appInfo, CurrentUserId, CurrentWorkspaceId, appTemplate);
        
        return Ok(result);
    }

    [HttpGet("{app_id}/details")]
    [ProducesResponseType(typeof(AppDetailDto), 200)]
    public async Task<IActionResult> GetAppDetails(
        [FromRoute(Name = "app_id")] string appId,
        [FromServices] IRepository repo,
        [FromServices] ApplicationDbContext db,
        [FromServices] IEnumerable<IAppTemplate> templates)
    {
        var appInfo = await repo.GetAsync<AppInfo>(appId);
        if (appInfo == null) return NotFound();

        var appTemplate = templates.FirstOrDefault(w => w.Key == appInfo.Template);
        var result = AppDetailDto.FromDomain(appInfo, CurrentUserId, CurrentWorkspaceId, appTemplate);

        // If the app has no plugin settings, a null plugin list or an empty one, the base DTO is
        // returned unchanged.
        var pluginIds = appInfo.PluginSettings?.Plugins?.Select(s => s.Id).ToArray();
        if (pluginIds == null || pluginIds.Length == 0)
            return Ok(result);

        // All referenced plugins are loaded in one query, untracked because they are only read.
        var plugins = await db.AgentPlugins
            .AsNoTracking()
            .Where(w => pluginIds.Contains(w.Id))
            .ToArrayAsync();

        // The list keeps the app's plugin order and merges per-app values (enabled flag, env data)
        // with catalog fields. Entries whose plugin row was not found are dropped. For example, if
        // the app lists A, B and C and only A and C exist, the DTO holds A then C.
        result.PluginSettings = new AppPluginSettingsDto
        {
            Plugins = appInfo.PluginSettings.Plugins.Select(s =>
            {
                var plugin = plugins.FirstOrDefault(w => w.Id == s.Id);
                if(plugin == null) return null;
                
                return new AppPluginItemDto
                {
                    Id = s.Id,
                    IsEnabled = s.IsEnabled,
                    EnvData = s.EnvData,
                    
                    Name = plugin.Name,
                    Description = plugin.Description,
                    CodeName = plugin.CodeName,
                    Status = plugin.Status,
                    Type = plugin.Type,
                    Level = plugin.Level,
                    EnvUiData = plugin.EnvUiData,
                    Metadata = plugin.Metadata,
                };
            }).Where(x => x != null).ToArray()
        };
        
        return Ok(result);
    }

    [HttpPost("")]
    public async Task<IActionResult> CreateApp([FromServices] IRepository repo, [FromBody] CreateAppCommand app)
    {
        var appId = await Sender.Send(app);
        var domain = await repo.GetAsync<AppInfo>(appId);
        // The Location header points at the list endpoint rather than at the single app, and the
        // reloaded entity is the body.
        return CreatedAtAction(nameof(GetApps), domain);
    }

    [HttpPut("{app_id}")]
    public async Task<IActionResult> UpdateApp(
        [FromServices] IRepository repo,
        [FromRoute(Name = "app_id")] string appId,
        [FromBody] UpdateAppCommandDto dto)
    {
        var cmd = dto.Adapt<UpdateAppCommand>();
        // The route id is assigned after mapping, so it wins over any AppId Mapster copied from
        // the body.
        cmd.AppId = appId;
        cmd.SetCurrentUser(dto.User);
        
        var result = await Sender.Send(cmd);
        var domain = await repo.GetAsync<AppInfo>(appId);
        return Ok(domain);
    }

    [HttpDelete("{app_id}")]
    public async Task<IActionResult> RemoveApp(
        [FromRoute(Name = "app_id")] string appId,
        [FromServices] ApplicationDbContext db)
    {
        var app = await db.Apps.FindAsync([appId], cancellationToken: HttpContext.RequestAborted);
        if (app == null) return NotFound();

        // Only the creator, or a member of the app's workspace whose roles contain
        // "workspace-admin", may delete. Anyone else gets a 403 from Forbid.
        var isCreator = app.CreatedBy == CurrentUserId;
        var isAdmin = db.WorkspaceUsers.Any(x => x.WorkspaceId == app.WorkspaceId
                                                 && x.UserId == CurrentUserId
                                                 && x.Roles.Contains("workspace-admin"));
        if (!isCreator && !isAdmin) return Forbid();

        await Sender.Send(new RemoveAppCommand(appId));
        return NoContent();
    }

    [HttpGet("{app_id}/history_avatars")]
    [ProducesResponseType(typeof(IEnumerable<string>), 200)]
    public async Task<IActionResult> GetAppHistoryAvatars(
        [FromRoute(Name = "app_id")] string appId,
        [FromServices] IRepository repo,
        [FromServices] ApplicationDbContext db)
    {
        var appInfo = await repo.GetAsync<AppInfo>(appId);
        if (appInfo == null) return NotFound();

        // Lists the URLs of stored files of the AppIcon business type whose Data holds this app's
        // id, newest first.
        var avatarUrls = db.Files
            .Where(w => w.Biz == FileStorageBizType.AppIcon
                        && w.Data == appId)
            .OrderByDescending(w => w.CreatedOn)
            .Select(s => s.Url).ToArray();
        
        return Ok(avatarUrls);
    }
}
