/*
 * Renames a chat conversation. The command carries the app and conversation ids, its DTO base
 * carries the title, and the handler writes that title to the matching row.
 */
using NorsaTia.Data;
using NorsaTia.Infrastructure.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using NorsaTia.Templates.Chat.Entities;

namespace NorsaTia.Templates.Chat.Commands;

public class UpdateConversationCommandDto
{
    /// <summary>
    /// Title of the conversation
    /// </summary>
    public string? Title { get; set; }
}

public class UpdateConversationCommand(string appId, string conversationId) : UpdateConversationCommandDto, IRequest
{
    public string AppId { get; } = appId;
    public string ConversationId { get; } = conversationId;
}

public class UpdateConversationCommandHandler(ApplicationDbContext db) : IRequestHandler<UpdateConversationCommand>
{
    public async Task Handle(UpdateConversationCommand request, CancellationToken cancellationToken)
    {
        // The row is loaded with tracking, so the assignment below is saved. A soft-deleted
        // conversation, or one under another app, gives NotFoundException.
        var conversation = await db.Set<ChatConversation>()
            .FirstOrDefaultAsync(f => f.AppId == request.AppId && f.Id == request.ConversationId && !f.IsDeleted, cancellationToken)
            ?? throw new NotFoundException(nameof(ChatConversation), request.ConversationId);

        // A null Title is written as null.
        conversation.Title = request.Title;
        await db.SaveChangesAsync(cancellationToken);
    }
}
