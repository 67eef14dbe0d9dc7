/*
 * Turns a stored chat message into speech. It loads the message, asks MediatR for the default TTS
 * provider settings, builds a Semantic Kernel with the matching text-to-audio connector and
 * returns that service's audio.
 */
using NorsaTia.Application.Admin.Llm.Queries;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Templates.Chat.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using Microsoft.SemanticKernel.TextToAudio;

namespace NorsaTia.Templates.Chat.Commands;

/// <summary>
/// Speaks a message's answer with the default TTS model.
/// </summary>
public class GetMessageSynthesizeCommandHandler(ApplicationDbContext db, ISender sender)
    : IRequestHandler<GetMessageSynthesizeCommand, AudioContent>
{
    public async Task<AudioContent> Handle(GetMessageSynthesizeCommand request, CancellationToken cancellationToken)
    {
        // The message must belong to the given conversation and must not be soft-deleted.
        // Otherwise the handler throws NotFoundException before any provider is contacted.
        var message = await db.Set<ChatMessage>().AsNoTracking()
            .FirstOrDefaultAsync(m => m.Id == request.MessageId && m.ConversationId == request.ConversationId && !m.IsDeleted, cancellationToken)
            ?? throw new NotFoundException(nameof(ChatMessage), request.MessageId);

        var options = await sender.Send(new GetDefaultLlmProviderSettingsQuery(LlmConfigType.Llm_DefaultTtsModel), cancellationToken);

        var builder = Kernel.CreateBuilder();
        // Only the exact string "azure_openai" selects Azure, which needs an endpoint; every other
        // provider value uses the OpenAI connector.
        if (options.Provider == "azure_openai")
        {
            builder.AddAzureOpenAITextToAudio(options.Model, options.Endpoint!, options.Key);
        }
        else
        {
            // A custom HttpClient is passed only when an endpoint is set, so a blank endpoint
            // leaves the connector's default address.
            builder.AddOpenAITextToAudio(options.Model, options.Key, options.OrgId,
                httpClient: options.Endpoint.IsNullOrWhiteSpace() ? null : options.GetCustomOpenAIHttpClient());
        }

        var settings = new OpenAITextToAudioExecutionSettings(request.Voice)
        {
            ResponseFormat = request.Format,
            Speed = request.Speed
        };
        // A null Content is sent as an empty string.
        return await builder.Build().GetRequiredService<ITextToAudioService>()
            .GetAudioContentAsync(message.Content ?? string.Empty, settings, cancellationToken: cancellationToken);
    }
}
