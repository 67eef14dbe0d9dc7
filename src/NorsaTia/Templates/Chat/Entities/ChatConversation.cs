using Dapper.Smoothie;
using NorsaTia.Entities;
using NorsaTia.Models;

namespace NorsaTia.Templates.Chat.Entities;

/// <summary>
/// Id is an explicit key, so the creator must supply it. When non-null, the settings, context
/// settings, system message and plugin settings here replace the app's values during generation.
/// </summary>
[Table("chat_conversations")]
public class ChatConversation : EntityBaseWithCreated
{
    /// <summary>
    /// Message Thread ID
    /// </summary>
    [ExplicitKey]
    public required string Id { get; set; }

    /// <summary>
    /// App ID
    /// </summary>
    public required string AppId { get; set; }

    /// <summary>
    /// Workspace ID
    /// </summary>
    public required string WorkspaceId { get; set; }

    /// <summary>
    /// Title of the conversation
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Description of the conversation
    /// </summary>
    public string? Description { get; set; }
    
    /// <summary>
    /// When null, the app's settings apply. The pipeline uses fixed defaults only when both are
    /// null.
    /// </summary>
    public AiAppSettings? Settings { get; set; }

    /// <summary>
    /// Context settings
    /// </summary>
    public AppContextSettings? ContextSettings { get; set; }

    /// <summary>
    /// System message
    /// </summary>
    public string? SystemMessage { get; set; }

    /// <summary>
    /// Conversation scene
    /// </summary>
    public ConversationScene Scene { get; set; }

    /// <summary>
    /// Weather is deleted
    /// </summary>
    public bool IsDeleted { get; set; }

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

    public bool EnableUploadImage { get; set; }

    /// <summary>
    /// Supported plugins
    /// </summary>
    public AppPluginSettings? PluginSettings { get; set; }
}
