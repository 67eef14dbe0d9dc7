/*
 * A lightweight list-item view of an app, built by a plain Mapster projection of AppInfo; unlike
 * the detail and info views it is not a Resource, so it carries no links.
 */
using NorsaTia.Entities;

namespace NorsaTia.Application.App.Models;

using Mapster;

public class AppDto
{
    public required string Id { get; set; }
    public string AliasId { get; set; }
    public required string Name { get; set; }
    public required string Template { get; set; }
    public string Description { get; set; }
    public string AvatarUrl { get; set; }

    public AppStatus Status { get; set; }
    public string[] Labels { get; set; }

    public bool EnableUploadImage { get; set; }
    
    
    public static AppDto FromDomain(AppInfo app, string userId, string workspaceId)
    {
        return app.Adapt<AppDto>();
    }
}
