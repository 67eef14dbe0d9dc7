/*
 * Maps AppInfo with a 64-character string key, a required name and a required workspace with a
 * foreign key to Workspace. Its three settings objects are stored as jsonb columns and serialized
 * with the shared snake_case JSON options.
 */
using NorsaTia.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorsaTia.Data.EntityTypeConfigurations;

public class AppInfoConfiguration : IEntityTypeConfiguration<AppInfo>
{
    public void Configure(EntityTypeBuilder<AppInfo> builder)
    {
        builder.HasKey(x => x.Id);

        builder.Property(x => x.Id).HasMaxLength(64).ValueGeneratedOnAdd();
        builder.Property(x => x.AliasId).HasMaxLength(64).HasColumnName("alias_id");
        builder.Property(x => x.Name).HasMaxLength(256).IsRequired();
        builder.Property(x => x.WorkspaceId).HasMaxLength(64).HasColumnName("workspace_id").IsRequired();
        builder.Property(x => x.Template).HasMaxLength(128);
        builder.HasOne<Workspace>().WithMany().HasForeignKey(x=>x.WorkspaceId);
        builder.Property(x => x.CreatedBy).HasMaxLength(64).IsRequired();
        builder.Property(x => x.ModifiedBy).HasMaxLength(64);
        builder.Property(x => x.Settings).HasColumnType("jsonb").UseJsonSerializerOptions(SnakeCaseJsonOptions.Instance);
        builder.Property(x => x.ContextSettings).HasColumnType("jsonb").UseJsonSerializerOptions(SnakeCaseJsonOptions.Instance);
        // The database default applies when EF Core leaves the column out of the insert, which it
        // does when the property holds its CLR default of false, so both paths store false.
        builder.Property(x => x.EnableUploadImage).HasDefaultValue(false);
        builder.Property(x=>x.PluginSettings).HasColumnType("jsonb").UseJsonSerializerOptions(SnakeCaseJsonOptions.Instance);
       
    }
}
