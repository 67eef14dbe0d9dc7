/*
 * Holds the state shared by the generate-message pipeline steps: command, app, output channel and
 * secrets are fixed at construction, while conversation, history, intent, prompt, model options
 * and token usage are filled or updated as steps run.
 */
using System.Threading.Channels;
using NorsaTia.Entities;
using NorsaTia.Templates.Chat.Entities;
using NorsaTia.Templates.Chat.Models;

namespace NorsaTia.Templates.Chat.Commands;

public class GenerateStreamMessageContext(
    GenerateStreamMessageCommand cmd, 
    AppInfo app,
    Channel<StreamMessageModel> channel, 
    IReadOnlyDictionary<string, string> secrets)
{
    private ChatConversation? _conversation;

    public GenerateStreamMessageCommand Command { get; } = cmd;

    public AppInfo App { get; } = app;

    public Channel<StreamMessageModel> Channel { get; } = channel;

    public IReadOnlyDictionary<string, string> Secrets { get; } = secrets;

    public ChatConversation? Conversation
    {
        get => _conversation;
        set
        {
            _conversation = value;
            // Overwrites Model on the shared options when the conversation's settings name one, so
            // AIModelOptions must be assigned before Conversation or this dereferences null.
            AIModelOptions.Model = _conversation?.Settings?.Model ?? (AIModelOptions.Model);
        }
    }

    public List<ChatMessage> HistoryMessages { get; set; } = null!;

    public string[] References { get; set; } = [];

    public required AIModelOptions AIModelOptions { get; set; }

    public string UserIntention { get; set; } = null!;

    public string Prompt { get; set; } = null!;

    public TokenUsage TokenUsage { get; set; } = new TokenUsage();
}
