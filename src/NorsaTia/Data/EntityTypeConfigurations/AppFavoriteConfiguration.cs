/*
 * Maps FavoriteApp as a row linking a user, an app and a workspace, each through a required
 * 64-character foreign key.
 */
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorsaTia.Data.EntityTypeConfigurations;

public class AppFavoriteConfiguration : IEntityTypeConfiguration<FavoriteApp>
{
    
    public void Configure(EntityTypeBuilder<FavoriteApp> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Id).ValueGeneratedOnAdd();
        
        builder.Property(x => x.WorkspaceId).HasMaxLength(64).HasColumnName("workspace_id").IsRequired();
        builder.Property(x => x.AppId).HasMaxLength(64).IsRequired();
        builder.Property(x => x.UserId).HasMaxLength(64).IsRequired();
        
        // The relations have no navigation properties, and WithMany() gives the other side no
        // collection.
        builder.HasOne<Workspace>().WithMany().HasForeignKey(x => x.WorkspaceId);
        builder.HasOne<AppInfo>().WithMany().HasForeignKey(x => x.AppId);
        builder.HasOne<ApplicationUser>().WithMany().HasForeignKey(x => x.UserId);
        
        // A user can favorite a given app at most once per workspace; a duplicate insert fails at
        // the database.
        builder.HasIndex(x => new {x.WorkspaceId, x.AppId, x.UserId}).IsUnique();
    }
}
