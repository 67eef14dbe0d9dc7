/*
 * Holds request and response shapes for the workspace controller. AddWorkspaceMemberRequest is a
 * body listing user ids to add. WorkspaceStatsModel is an internal per-workspace record of counts
 * plus creator details.
 */
using NorsaTia.Application.Workspaces.Commands;
using NorsaTia.Application.Workspaces.Queries;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace NorsaTia.Application.Workspaces.Controllers;

public class AddWorkspaceMemberRequest
{
    public string[] UserIds { get; set; } = null!;
}

internal class WorkspaceStatsModel
{
    public required string WorkspaceId { get; set; }

    public int UserCount { get; set; }

    public int AppCount { get; set; }

    public int MemoryCollectionCount { get; set; }

    public int PluginCount { get; set; }

    public int ThirdPartyCount { get; set; }
    /// <summary>
    /// The creator fields have internal setters, so only code in this assembly can fill them.
    /// </summary>
    public string? CreatedBy { get; internal set; }
    public string? CreatedByUserName { get; internal set; }
    public string? CreatedByAvatarUrl { get; internal set; }
    public string? CreatedByDisplayName { get; internal set; }
}
