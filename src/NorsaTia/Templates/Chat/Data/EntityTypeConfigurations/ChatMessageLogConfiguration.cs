/*
 * Maps ChatMessageLog to chat_message_logs. Ids are caller-assigned, the action name is limited to
 * 120 characters, and the data goes into jsonb. Two named indexes speed lookups by message and by
 * time.
 */
using NorsaTia.Templates.Chat.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorsaTia.Templates.Chat.Data.EntityTypeConfigurations;

public class ChatMessageLogConfiguration : IEntityTypeConfiguration<ChatMessageLog>
{
    public void Configure(EntityTypeBuilder<ChatMessageLog> builder)
    {
        builder.ToTable("chat_message_logs");
        builder.HasKey(x => x.Id);

        builder.Property(x => x.Id).HasMaxLength(64).ValueGeneratedNever();
        builder.Property(x => x.MessageId).HasMaxLength(64);
        builder.Property(x => x.Action).HasMaxLength(120);

        builder.Property(x => x.Data).HasColumnType("jsonb").UseJsonSerializerOptions(SnakeCaseJsonOptions.Instance);

        builder.Property(x => x.CreatedAt).IsRequired();

        // Logs are found by MessageId, which the function-call filter fills with the request id.
        builder.HasIndex(x => x.MessageId, "ix_chat_message_logs_message_id");
        builder.HasIndex(x => x.CreatedAt, "ix_chat_message_logs_created_at");
    }
}
