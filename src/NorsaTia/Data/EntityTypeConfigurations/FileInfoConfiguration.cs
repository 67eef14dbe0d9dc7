/*
 * Maps the file entity, for which File is the local alias here, with a required 64-character
 * string key, required storage fields and an optional link to Workspace.
 */
using NorsaTia.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using File = NorsaTia.Entities.FileInfo;

namespace NorsaTia.Data.EntityTypeConfigurations;

public class FileInfoConfiguration : IEntityTypeConfiguration<File>
{
    public void Configure(EntityTypeBuilder<File> builder)
    {
        builder.HasKey(x => x.Id);
        
        // A string key gets no value generation by convention, so callers must assign Id before
        // adding a file.
        builder.Property(x => x.Id).HasMaxLength(64).IsRequired();
        builder.Property(x => x.Url).IsRequired();
        builder.Property(x => x.FilePath).IsRequired();
        builder.Property(x => x.OriginalFileName);
        builder.Property(x => x.Biz).IsRequired();
        builder.Property(x => x.ContentType).IsRequired();
        builder.Property(x => x.FileSize).IsRequired();
        builder.Property(x => x.Extension).HasMaxLength(16);
        builder.Property(x => x.Data);
        
        // Unlike in AppInfo and FavoriteApp, WorkspaceId is not marked required here; the foreign
        // key applies whenever it is set.
        builder.Property(x => x.WorkspaceId).HasMaxLength(64).HasColumnName("workspace_id");
        builder.HasOne<Workspace>().WithMany().HasForeignKey(x=>x.WorkspaceId);
        
        builder.Property(x => x.CreatedBy).HasMaxLength(64).IsRequired();
        builder.Property(x => x.ModifiedBy).HasMaxLength(64);
    }
}
