/*
 * Filter contract for app queries: the current user and workspace can only be read, while the
 * search text, template, statuses and labels can be set.
 */
using NorsaTia.Entities;
using Microsoft.AspNetCore.Http;

namespace NorsaTia.Application.App.Queries;

public interface IAppQueryFilter
{
    string? CurrentUserId { get; }
    string? CurrentWorkspaceId { get; }
    string? Q { get; set; }
    string? Template { get; set; }
    AppStatus[]? Status { get; set; }
    string[]? Labels { get; set; }
}
