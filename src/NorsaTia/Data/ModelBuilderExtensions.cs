/*
 * Sets length limits and named indexes on the identity user and role entities. It then renames
 * every table whose name starts with AspNet.
 */
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Infrastructure.Identity;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorsaTia.Data;

public static class ModelBuilderExtensions
{

    public static void BuildAspNetIdentity(this ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ApplicationUser>(b =>
        {
            b.Property(u => u.Id).HasMaxLength(64);
            b.Property(u => u.PhoneNumber).HasMaxLength(128);
            b.Property(u => u.DisplayName).HasMaxLength(128);
            // NormalizedUserName is unique while the NormalizedEmail index is not, so the database
            // lets two users share an email address.
            b.HasIndex(u => u.NormalizedUserName).IsUnique().HasDatabaseName("ux_users_normalized_user_name");
            b.HasIndex(u => u.NormalizedEmail).HasDatabaseName("ix_users_normalized_email");
        });
        
        modelBuilder.Entity<ApplicationRole>(b =>
        {
            b.Property(r => r.Id).HasMaxLength(64);
            b.HasIndex(r => r.NormalizedName).IsUnique().HasDatabaseName("ux_roles_normalized_name");
        });
    
        modelBuilder.Entity<IdentityRoleClaim<string>>(b => { });

        // The identity tables already exist here because the base model was built first. For
        // example, AspNetUserRoles loses its six-character prefix, and UserRoles is passed to
        // ToSnakeCase.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            var table = entityType.GetTableName();
            if (table!= null && table.StartsWith("AspNet"))
            {
                var tableName = table![6..].ToSnakeCase();
                entityType.SetTableName(tableName);
            }
        }
    }
}
