/*
 * Stored app record in the apps table. It holds display data, AI settings, reference-search
 * settings and per-app plugin choices.
 */
using System.Text.Json;

using NorsaTia.Models;

namespace NorsaTia.Entities;

[Table("apps")]
public class AppInfo : EntityBase
{
    /// <summary>
    /// ExplicitKey means the caller supplies this string id on insert rather than the database
    /// generating it.
    /// </summary>
    [ExplicitKey]
    public required string Id { get; set; }

    public string? AliasId { get; set; }

    public required string Name { get; set; }

    public string? Description { get; set; }

    public string? AvatarUrl { get; set; }

    public required string WorkspaceId { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsDisabled { get; set; }

    public AiAppSettings? Settings { get; set; }

    public AppContextSettings? ContextSettings { get; set; }

    public AppStatus Status { get; set; }

    public required string Template { get; set; }

    public string[]? Labels { get; set; }

    public JsonDocument? UiData { get; set; }

    public bool EnableUploadImage { get; set; }
    public AppPluginSettings? PluginSettings { get; set; }
}

/// <summary>
/// Each item gives a plugin Guid id, an on/off flag for this app and optional environment values.
/// </summary>
public class AppPluginSettings
{
    public AppPluginItem[]? Plugins { get; set; }
}

public class AppPluginItem
{
    public Guid Id { get; set; }
    public bool IsEnabled { get; set; }
    public Dictionary<string, object>? EnvData { get; set; }
}
