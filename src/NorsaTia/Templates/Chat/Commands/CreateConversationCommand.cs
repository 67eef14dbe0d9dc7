using System.Text.Json.Serialization;
using Dapper.Smoothie;
using MediatR;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Infrastructure.Services;
using NorsaTia.Models;
using NorsaTia.Services;
using NorsaTia.Templates.Chat.Entities;
using DefaultIdType = System.String;

namespace NorsaTia.Templates.Chat.Commands;

/// <summary>
/// Request body for creating a conversation. The current user and workspace come from
/// RequestCurrentUser.
/// </summary>
public class CreateConversationCommandDto : RequestCurrentUser
{
    /// <summary>
    /// Title of the conversation
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Description of the conversation
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Conversation scene
    /// </summary>
    public ConversationScene Scene { get; set; }

    public AiAppSettings? Settings { get; set; }

    /// <summary>
    /// Context settings
    /// </summary>
    public AppContextSettings? ContextSettings { get; set; }

    /// <summary>
    /// Values for Handlebars placeholders in the system prompt. When this is null, the prompt is
    /// stored unrendered.
    /// </summary>
    public Dictionary<string, object?>? Data { get; set; }

    /// <summary>
    /// enable upload image
    /// </summary>
    public bool EnableUploadImage { get; set; } = false;

    /// <summary>
    /// Supported plugins
    /// </summary>
    public AppPluginSettings? PluginSettings { get; set; }
}

public class CreateConversationCommand : CreateConversationCommandDto, IRequest<ChatConversation>
{
    /// <summary>
    /// Required at initialization. Outside the Preview and Smart shortcut, the handler loads the
    /// app by this id.
    /// </summary>
    public required string AppId { get; set; }
}
