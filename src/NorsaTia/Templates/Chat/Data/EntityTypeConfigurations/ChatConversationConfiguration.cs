/*
 * Maps ChatConversation to the chat_conversations table for Entity Framework. Keys are strings of
 * at most 64 characters that the database never generates, so every Id must be set before insert.
 * The settings objects are stored as jsonb with snake_case JSON. Links to apps and workspaces are
 * plain foreign keys with no navigation properties.
 */
using NorsaTia.Entities;
using NorsaTia.Models;
using NorsaTia.Templates.Chat.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorsaTia.Templates.Chat.Data.EntityTypeConfigurations;

public class ChatConversationConfiguration : IEntityTypeConfiguration<ChatConversation>
{
    public void Configure(EntityTypeBuilder<ChatConversation> builder)
    {
        builder.ToTable("chat_conversations");

        builder.HasKey(x => x.Id);

        // ValueGeneratedNever means an insert without an Id set by the caller has no key.
        builder.Property(x => x.Id).HasMaxLength(64).ValueGeneratedNever();

        builder.Property(x => x.AppId).HasMaxLength(64);

        // Only this column gets an explicit name; the others follow the context's naming
        // convention.
        builder.Property(x => x.WorkspaceId).HasColumnName("workspace_id").HasMaxLength(64);

        builder.Property(x => x.ExternalUserId).HasMaxLength(256);
        builder.Property(x => x.ThirdPartyAppName).HasMaxLength(256);
        builder.Property(x => x.ClientId).HasMaxLength(256);

        builder.Property(x => x.Title).HasMaxLength(256);

        // Every conversation's AppId and WorkspaceId must match existing rows once the constraints
        // exist.
        builder.HasOne<AppInfo>().WithMany().HasForeignKey(x => x.AppId);
        builder.HasOne<Workspace>().WithMany().HasForeignKey(x => x.WorkspaceId);

        builder.Property(x => x.Settings).HasColumnType("jsonb").UseJsonSerializerOptions(SnakeCaseJsonOptions.Instance);
        builder.Property(x => x.ContextSettings).HasColumnType("jsonb")
            .UseJsonSerializerOptions(SnakeCaseJsonOptions.Instance);

        // The default applies at the database level, for rows inserted without a value.
        builder.Property(x => x.EnableUploadImage).HasDefaultValue(false);
        builder.Property(x => x.PluginSettings).HasColumnType("jsonb")
            .UseJsonSerializerOptions(SnakeCaseJsonOptions.Instance);
    }
}
