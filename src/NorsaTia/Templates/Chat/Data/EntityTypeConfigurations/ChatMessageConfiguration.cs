/*
 * Maps ChatMessage to the chat_messages table. Ids are caller-assigned strings of at most 64
 * characters. Each message belongs to a conversation through a foreign key on ConversationId with
 * no navigation property. Token usage is stored as one jsonb value in snake_case.
 */
using NorsaTia.Models;
using NorsaTia.Templates.Chat.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorsaTia.Templates.Chat.Data.EntityTypeConfigurations;

public class ChatMessageConfiguration : IEntityTypeConfiguration<ChatMessage>
{
    public void Configure(EntityTypeBuilder<ChatMessage> builder)
    {
        builder.ToTable("chat_messages");
        builder.HasKey(x => x.Id);

        builder.Property(x => x.Id).HasMaxLength(64).ValueGeneratedNever();
        builder.Property(x => x.UserId).HasMaxLength(64);
        builder.Property(x => x.UserName).HasMaxLength(128);
        builder.Property(x => x.ConversationId).HasMaxLength(64);

        builder.Property(x => x.ExternalUserId).HasMaxLength(256);
        builder.Property(x => x.ThirdPartyAppName).HasMaxLength(256);
        builder.Property(x => x.ClientId).HasMaxLength(256);

        builder.Property(x => x.ChatRole).HasMaxLength(256);

        builder.Property(x => x.TokenUsage).HasColumnType("jsonb").UseJsonSerializerOptions(SnakeCaseJsonOptions.Instance);

        // A message cannot reference a conversation id that has no row in chat_conversations.
        builder.HasOne<ChatConversation>().WithMany().HasForeignKey(x => x.ConversationId);
    }
}
