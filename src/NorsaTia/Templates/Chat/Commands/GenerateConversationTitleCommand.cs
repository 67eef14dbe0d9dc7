/*
 * Generates a short title for an existing conversation by asking the app's configured language
 * model, and saves the title when it is non-blank. The handler loads the app and the conversation,
 * then builds a chat history from the system message and the oldest undeleted message. It appends
 * an instruction that names the current culture's language and sends the history with sampling
 * settings from the conversation, or else from the app. Newlines and double quotes are stripped
 * from the reply before it is stored.
 */
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Application.Admin.Llm.Queries;
using NorsaTia.Entities;
using NorsaTia.Models;
using NorsaTia.Data;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using System.Globalization;
using NorsaTia.Templates.Chat.Entities;
using NorsaTia.Templates.Chat.Models;

namespace NorsaTia.Templates.Chat.Commands;

/// <summary>
/// Carries the app and conversation identifiers, and both are set once through the constructor.
/// </summary>
public class GenerateConversationTitleCommand : IRequest<ConversationTitleModel>
{
    public string AppId { get; }
    public string ConversationId { get; }

    public GenerateConversationTitleCommand(string appId, string conversationId)
    {
        AppId = appId;
        ConversationId = conversationId;
    }
}

public class GenerateConversationTitleCommandHandler : IRequestHandler<GenerateConversationTitleCommand, ConversationTitleModel>
{
    private ApplicationDbContext _db;
    private IServiceProvider _serviceProvider;
    private ISender _sender;
    public GenerateConversationTitleCommandHandler(ApplicationDbContext db, IServiceProvider serviceProvider, ISender sender)
    {
        _db = db;
        _serviceProvider = serviceProvider;
        _sender = sender;
    }
    public async Task<ConversationTitleModel> Handle(GenerateConversationTitleCommand request, CancellationToken cancellationToken)
    {
        // A missing app or missing app settings stops the handler before any model call.
        var app = await _db.Apps.FindAsync(new object[] { request.AppId }, cancellationToken);
        if (app is null)
            throw new PreconditionException("app not found");

        if (app.Settings is null)
            throw new PreconditionException("app settings not found");

        // Resolves the provider and its options for this app, and AIChat below is built from them.
        var options = await _sender.Send(new GetLlmProviderSettingsByAppIdQuery(request.AppId), default);
        var conversation = await _db.Set<ChatConversation>().FindAsync(new object[] { request.ConversationId }, cancellationToken);
        if (conversation is null)
            throw new PreconditionException("conversation not found");

        // Conversation-level settings take priority, and the app's settings fill in when the
        // conversation has none.
        var settings = conversation.Settings ?? app.Settings;
        // 取回消息获得一个消息
        var msgs = await _db.Set<ChatMessage>().Where(x => x.ConversationId == request.ConversationId  && x.IsDeleted == false).OrderBy(x => x.CreatedOn).Take(1).ToListAsync(cancellationToken);
        // Only the first message by CreatedOn is used, so the history holds at most the system
        // message, one user prompt and one assistant reply.
        var history = new ChatHistory();
        if (conversation.SystemMessage is not null)
        {
            history.AddSystemMessage(conversation.SystemMessage);
        }
        foreach (var msg in msgs)
        {
            if (msg.Prompt.IsNotNullAndWhiteSpace())
            {
                history.AddUserMessage(msg.Prompt!);
            }
            if (msg.Content.IsNotNullAndWhiteSpace())
            {
                history.AddAssistantMessage(msg.Content!);
            }
        }
        // The language name comes from CultureInfo.CurrentCulture.EnglishName, for example
        // "English (United States)" for en-US.
        history.AddUserMessage($"Based on the above conversation, Generate a Short and Accurate Title in {CultureInfo.CurrentCulture.EnglishName}. Do not use book titles or quotation marks.");
        OpenAIPromptExecutionSettings openAIPromptExecutionSettings;
        if (settings != null)
        {
            openAIPromptExecutionSettings = new()
            {
                Temperature = settings.Temperature,
                TopP = settings.TopP,
                FrequencyPenalty = settings.FrequencyPenalty,
                PresencePenalty = settings.PresencePenalty,
            };
        }
        else
        {
            openAIPromptExecutionSettings = new()
            {
                Temperature = 0.8,
                TopP = 1,
                FrequencyPenalty = 0.5,
                PresencePenalty = 0.6,
            };
        }
        var aiChat = new AIChat(options.Provider, options,_serviceProvider);
        var title = await aiChat.GetResultAsync(history,openAIPromptExecutionSettings,cancellationToken);
        // Example: a reply of "Trip Planning" in quotes, followed by a newline, becomes Trip
        // Planning.
        title = title?.Replace("\n", string.Empty).Replace("\r", string.Empty).Replace("\"", string.Empty).Trim();
        // A blank result leaves the stored title unchanged, but it is still returned to the
        // caller.
        if (title.IsNotNullAndWhiteSpace())
        {
            conversation.Title = title;
            await _db.SaveChangesAsync(cancellationToken);
        }

        return new ConversationTitleModel
        {
            Title = title
        };
    }
}
