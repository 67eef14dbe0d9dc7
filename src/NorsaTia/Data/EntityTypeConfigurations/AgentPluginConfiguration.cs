/*
 * Maps AgentPlugin with a generated key and with length limits and required flags on its columns.
 * Metadata is a jsonb column written with the shared snake_case JSON options. A unique index keeps
 * each CodeName distinct within a workspace.
 */
using NorsaTia.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorsaTia.Data.EntityTypeConfigurations;

public class AgentPluginConfiguration : IEntityTypeConfiguration<AgentPlugin>
{
    public void Configure(EntityTypeBuilder<AgentPlugin> builder)
    {
        builder.HasKey(x=>x.Id);
        builder.Property(x=>x.Id).ValueGeneratedOnAdd();
        builder.Property(x=>x.CodeName).HasMaxLength(256).IsRequired();
        builder.Property(x=>x.Name).HasMaxLength(256).IsRequired();
        builder.Property(x=>x.Description).HasMaxLength(512);
        builder.Property(x=>x.Status).IsRequired();
        builder.Property(x=>x.Type).IsRequired();
        builder.Property(x=>x.Level).IsRequired();
        builder.Property(x=>x.Body);
        builder.Property(x=>x.WorkspaceId).HasMaxLength(64).HasColumnName("workspace_id");
        builder.Property(x=>x.AppId).HasMaxLength(64);
        builder.Property(x=>x.CreatedBy).HasMaxLength(64).IsRequired();
        builder.Property(x=>x.CreatedOn).IsRequired();
        builder.Property(x=>x.ModifiedBy).HasMaxLength(64);
        builder.Property(x=>x.ModifiedOn);
        builder.Property(x=>x.Metadata).HasColumnType("jsonb").UseJsonSerializerOptions(SnakeCaseJsonOptions.Instance);
        // WorkspaceId is optional, and PostgreSQL treats nulls as distinct in unique indexes by
        // default, so plugins without a workspace may share a CodeName.
        builder.HasIndex(x=>new {x.CodeName, x.WorkspaceId}).IsUnique();

    }
}
