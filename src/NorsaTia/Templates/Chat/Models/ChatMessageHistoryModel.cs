/*
 * One message in a conversation's history as shown to clients; ChatRole is "user" unless set.
 */
namespace NorsaTia.Templates.Chat.Models;

public class ChatMessageHistoryModel
{
    public string ChatRole { get; set; } = "user";

    public required string Id { get; set; }

    public string? UserName { get; set; }

    public string? Avatar { get; set; }

    public required string Content { get; set; }

    public string[]? ImageUrls { get; set; }
    
    public DateTime CreatedOn { get; set; }
}
