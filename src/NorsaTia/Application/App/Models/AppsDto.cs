/*
 * Wraps one page of apps: Total is copied from the result list's own count, while Items holds only
 * the entries in the list, each mapped to AppDto.
 */
using NorsaTia.Entities;
using NorsaTia.Infrastructure;

namespace NorsaTia.Application.App.Models;

public class AppsDto
{
    public long Total { get; set; }

    public AppDto[] Items { get; set; } = Array.Empty<AppDto>();


    public static AppsDto FromDomain(IResultList<AppInfo> apps, string userId, string workspaceId)
    {
        return new AppsDto
        {
            Total = apps.Total,
            Items = apps.Select(a=>AppDto.FromDomain(a, userId, workspaceId)).ToArray()
        };
    }
}
