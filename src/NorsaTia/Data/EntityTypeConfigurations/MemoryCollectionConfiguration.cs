/*
 * Configures EF Core to key MemoryCollection by WorkspaceId plus Key, so one Key can repeat across
 * different workspaces.
 */
using NorsaTia.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorsaTia.Data.EntityTypeConfigurations;

public class MemoryCollectionConfiguration : IEntityTypeConfiguration<MemoryCollection>
{
    public void Configure(EntityTypeBuilder<MemoryCollection> builder)
    {
        builder.HasKey(x => new { x.WorkspaceId, x.Key });
    }
}
