/*
 * Makes Token the primary key of UserAccessToken, so each token value identifies exactly one row.
 */
using NorsaTia.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorsaTia.Data.EntityTypeConfigurations;

public class UserAccessTokenConfiguration : IEntityTypeConfiguration<UserAccessToken>
{
    public void Configure(EntityTypeBuilder<UserAccessToken> builder)
    {
        builder.HasKey(x => x.Token);
    }
}
