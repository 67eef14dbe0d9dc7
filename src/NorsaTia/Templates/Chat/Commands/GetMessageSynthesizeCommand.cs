/*
 * Requests audio synthesis of one message: app, conversation and message IDs are fixed at
 * construction, while voice, format and speed default to alloy, aac and 1.0.
 */
using NorsaTia.Models;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.SemanticKernel;

namespace NorsaTia.Templates.Chat.Commands;

public class GetMessageSynthesizeCommand(string appId, string conversationId, string messageId)
    : RequestCurrentUser, IRequest<AudioContent>
{
    public string AppId { get; } = appId;
    public string ConversationId { get; } = conversationId;
    public string MessageId { get; } = messageId;
    public string Voice { get; set; } = "alloy";
    public string Format { get; set; } = "aac";
    public float Speed { get; set; } = 1.0f;
}
