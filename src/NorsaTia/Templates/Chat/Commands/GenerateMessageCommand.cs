/*
 * Defines the request shapes for generating a chat message: a shared payload of text and image
 * URLs, a plain command answered with a string, and a streaming command that yields
 * StreamMessageModel items.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using NorsaTia.Events;
using NorsaTia.Application.Admin.Llm.Queries;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Entities;
using NorsaTia.Repositories;
using NorsaTia.Services;
using NorsaTia.Models;
using NorsaTia.Infrastructure;
using NorsaTia.Data;
using NorsaTia.Templates.Chat.Entities;
using NorsaTia.Templates.Chat.Models;

namespace NorsaTia.Templates.Chat.Commands;

/// <summary>
/// Both command types extend this class, so content and image URLs are optional on either one.
/// </summary>
public class GenerateMessageCommandDto : RequestCurrentUser
{
    public string? Content { get; set; }

    public string[]? ImageUrls { get; set; }
}

public class GenerateMessageCommand : GenerateMessageCommandDto, IRequest<string>
{
    public required string AppId { get; set; }
    public required string ConversationId { get; set; }
}

public class GenerateStreamMessageCommand : GenerateMessageCommandDto, IStreamRequest<StreamMessageModel>
{
    public required string AppId { get; set; }
    public required string ConversationId { get; set; }
    /// <summary>
    /// Only the streaming form carries RequestId, and it is required, like the app and conversation
    /// identifiers.
    /// </summary>
    public required string RequestId { get; set; }
}
