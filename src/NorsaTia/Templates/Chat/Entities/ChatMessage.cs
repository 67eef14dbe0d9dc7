using Dapper.Smoothie;
using NorsaTia.Models;

namespace NorsaTia.Templates.Chat.Entities;

/// <summary>
/// Mapped by EF Core and by Dapper.Smoothie attributes, so this table name must match the one in
/// ChatMessageConfiguration.
/// </summary>
[Table("chat_messages")]
public class ChatMessage
{
    /// <summary>
    /// Message Id
    /// </summary>
    [ExplicitKey]
    public required string Id { get; set; }

    /// <summary>
    /// Message Thread ID
    /// </summary>
    public required string ConversationId { get; set; }

    /// <summary>
    /// User ID
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    /// The table configuration limits this to 128 characters, shorter than the other user fields.
    /// </summary>
    public string? UserName { get; set; }

    /// <summary>
    /// creator external user id
    /// </summary>
    public string? ExternalUserId { get; set; }

    /// <summary>
    /// Third-party application name
    /// </summary>
    public string? ThirdPartyAppName { get; set; }

    /// <summary>
    /// Client ID
    /// </summary>
    public string? ClientId { get; set; }

    /// <summary>
    /// chat role
    /// </summary>
    public string? ChatRole { get; set; }

    /// <summary>
    /// Message Prompt
    /// </summary>
    public string? Prompt { get; set; }

    /// <summary>
    /// Message content
    /// </summary>
    public string? Content { get; set; }

    /// <summary>
    /// Image URLs
    /// </summary>
    public string[]? PromptImageUrls { get; set; }

    /// <summary>
    /// message token usage
    /// </summary>
    public TokenUsage? TokenUsage { get; set; }

    /// <summary>
    /// Weather is deleted
    /// </summary>
    public bool IsDeleted { get; set; }
    
    public DateTime CreatedOn { get; set; }
}
