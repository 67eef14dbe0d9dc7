/*
 * Carries everything DefaultActor needs to index one memory content record: its three key parts,
 * the raw content and its type, the update flag and an optional user to notify.
 */
using NorsaTia.Entities;

namespace NorsaTia.Actors.Messages;

public class ProcessMemoryContentMessage
{
    public string? CurrentUserId { get; set; }
    public required string CurrentWorkspaceId { get; set; }
    public required string CollectionKey { get; set; }
    public required string Id { get; set; }
    public string? Title { get; set; }
    public required string Content { get; set; }
    public required MemoryContentType ContentType { get; set; }
    public bool IsUpdate { get; set; } = false;
}
