/*
 * Maps an AppInfo entity into a summary view with Mapster and, when a template is supplied,
 * appends the template's resource links by name with their method, href and metadata. Unlike
 * AppDetailDto it sets no model abilities, settings or plugins.
 */
using System.Text.Json;
using NorsaTia.Entities;
using NorsaTia.Templates;

namespace NorsaTia.Application.App.Models;

using Mapster;

public class AppInfoDto : Resource
{
    public required string Id { get; set; }
    public string AliasId { get; set; }
    public required string Name { get; set; }
    public required string Template { get; set; }
    public string Description { get; set; }
    public string AvatarUrl { get; set; }

    public AppStatus Status { get; set; }
    public string[] Labels { get; set; }


    /// <summary>
    /// 应用图标JSON
    /// </summary>
    public JsonDocument UiData { get; set; }
    public bool EnableUploadImage { get; set; }
    
    
    public static AppInfoDto FromDomain(AppInfo app, string userId, string workspaceId, IAppTemplate? template)
    {
        var dto = app.Adapt<AppInfoDto>();
        // A null template yields a DTO with no links at all, not an error.
        if (template == null)
        {
            return dto;
        }
        foreach (var link in template.ResourceLinks)
        {
            dto.AddLink(link.Key, link.Value.Method, link.Value.Href, link.Value.Metadata);
        }

        return dto;
    }
}
