/*
 * Stores MemoryContent.Metadata in a PostgreSQL jsonb column, passing
 * SnakeCaseJsonOptions.Instance to UseJsonSerializerOptions for its serialization.
 */
using NorsaTia.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorsaTia.Data.EntityTypeConfigurations;

public class MemoryContentConfiguration : IEntityTypeConfiguration<MemoryContent>
{
    public void Configure(EntityTypeBuilder<MemoryContent> builder)
    {
        builder.Property(x => x.Metadata).HasColumnType("jsonb").UseJsonSerializerOptions(SnakeCaseJsonOptions.Instance);
    }
}
