/*
 * Carries an app's listing fields for a user's favorites, copying them from the app entity through
 * Mapster's name-based mapping and then adding whether the user pinned the app.
 */
using NorsaTia.Entities;
using Mapster;

namespace NorsaTia.Application.Favorite.Models;

public class FavoriteAppDto
{
    public required string Id { get; set; }
    public required string Name { get; set; }
    public string? Description { get; set; }

    public string? AvatarUrl { get; set; }

    public AppStatus Status { get; set; }

    public string[]? Labels { get; set; }

    public bool IsPined { get; set; }

    public static FavoriteAppDto FromDomain(AppInfo app, bool isPined, string userId, string workspaceId)
    {
        var dto = app.Adapt<FavoriteAppDto>();

        // Set after Adapt, so the caller's pin flag replaces whatever the mapping copied into
        // IsPined.
        dto.IsPined = isPined;

        return dto;
    }
}
