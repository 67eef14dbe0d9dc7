/*
 * Configures EF Core to key WorkspaceRole by WorkspaceId plus Key, so one role Key can repeat
 * across workspaces.
 */
using NorsaTia.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorsaTia.Data.EntityTypeConfigurations;

public class WorkspaceRoleConfiguration : IEntityTypeConfiguration<WorkspaceRole>
{
    public void Configure(EntityTypeBuilder<WorkspaceRole> builder)
    {
        builder.HasKey(x => new { x.WorkspaceId, x.Key });
    }
}
