/*
 * Row of memory_collections, identified by WorkspaceId together with Key, as
 * MemoryCollectionConfiguration sets.
 */
namespace NorsaTia.Entities;

[Table("memory_collections")]
public class MemoryCollection : EntityBase
{
    public required string WorkspaceId { get; set; }

    public required string Key { get; set; }

    public required string Name { get; set; }

    public string? Description { get; set; }
}
