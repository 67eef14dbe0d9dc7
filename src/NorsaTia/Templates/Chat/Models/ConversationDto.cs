/*
 * Gives clients a reduced view of a conversation.
 */
using NorsaTia.Templates.Chat.Entities;
using Mapster;
using Microsoft.AspNetCore.Http;

namespace NorsaTia.Templates.Chat.Models;

public sealed class ConversationDto
{
    public required string Id { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public bool EnableUploadImage { get; set; }
    public DateTime CreatedOn { get; set; }
    
    public static ConversationDto FromDomain(ChatConversation conversation, HttpContext context)
    {
        // Mapster copies the properties whose names match ChatConversation; all other conversation
        // data is left out.
        return conversation.Adapt<ConversationDto>();
    }
}
