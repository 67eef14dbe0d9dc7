/*
 * Maps an AppInfo entity into a detailed view model with Mapster. When a template is given, it
 * then copies the template's resource links onto the result and takes the template's model
 * abilities. PluginSettings is excluded from the automatic mapping on the destination side, so
 * FromDomain leaves it at its default and it has to be assigned afterwards if it is needed.
 */
using System.Text.Json;
using NorsaTia.Entities;
using NorsaTia.Models;
using NorsaTia.Templates;

namespace NorsaTia.Application.App.Models;

using Mapster;

public class AppDetailDto : Resource
{
    public required string Id { get; set; }
    public string AliasId { get; set; }
    public required string Name { get; set; }
    public string? Description { get; set; }
    public string AvatarUrl { get; set; }
    public required string Template { get; set; }

    public string[] ModelAbilities { get; set; } = [];

    public AppStatus Status { get; set; }
    public string[] Labels { get; set; }
    public AiAppSettings Settings { get; set; }

    public AppContextSettings ContextSettings { get; set; }

    /// <summary>
    /// 应用图标JSON
    /// </summary>
    public JsonDocument UiData { get; set; }
    public bool EnableUploadImage { get; set; }

    /// <summary>
    /// 应用插件设置
    /// </summary>
    [AdaptIgnore(MemberSide.Destination)]
    public AppPluginSettingsDto PluginSettings { get; set; }
    
    public static AppDetailDto FromDomain(AppInfo app, string userId, string workspaceId, IAppTemplate? template)
    {
        var dto = app.Adapt<AppDetailDto>();
        // With no template, the Mapster result is returned as it is: no links are added and
        // ModelAbilities keeps whatever the mapping gave it.
        if (template == null)
        {
            return dto;
        }
        // Each entry is keyed by link name, and its method, href and metadata are passed through
        // unchanged.
        foreach (var link in template.ResourceLinks)
        {
            dto.AddLink(link.Key, link.Value.Method, link.Value.Href, link.Value.Metadata);
        }

        // This assignment overwrites any value the mapping set, so the template's abilities win.
        dto.ModelAbilities = template.ModelAbilities;

        return dto;
    }
}

public class AppPluginSettingsDto
{
    public AppPluginItemDto[] Plugins { get; set; }
}

public class AppPluginItemDto: AppPluginItem
{
    public required string CodeName { get; set; }
    
    public required string Name { get; set; }
    
    public string? Description { get; set; }
    
    public AgentPluginStatus Status { get; set; }
    
    public AgentPluginType Type { get; set; }
    
    public AgentPluginLevel Level { get; set; }
    
    public JsonDocument? EnvUiData { get; set; }
    
    public AgentPluginMetadata? Metadata { get; set; }
}
