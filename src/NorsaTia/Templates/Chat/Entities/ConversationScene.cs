/*
 * Where a conversation runs: Preview is -1, so Chat is implicitly 0 and Smart is 1.
 */
namespace NorsaTia.Templates.Chat.Entities;

public enum ConversationScene
{
    Preview = -1,
    Chat,
    Smart
}
