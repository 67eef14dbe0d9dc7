/*
 * A user's favorite app within a workspace, with a pin flag and an optional pin time.
 */
namespace NorsaTia.Entities;

public class FavoriteApp
{
    public int Id { get; set; }

    public required string WorkspaceId { get; set; }

    public required string AppId { get; set; }

    public required string UserId { get; set; }

    public bool IsPined { get; set; }

    public DateTime? PinedAt { get; set; }

    public DateTime CreatedAt { get; set; }
}
