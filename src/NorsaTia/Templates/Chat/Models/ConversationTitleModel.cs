/*
 * Carries one conversation title, which may be null.
 */
namespace NorsaTia.Templates.Chat.Models;

public class ConversationTitleModel
{
    public string? Title { get; set; }
}
