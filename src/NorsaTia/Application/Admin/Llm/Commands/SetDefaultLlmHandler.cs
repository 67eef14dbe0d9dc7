/*
 * Sets which LLM provider and which chat, embedding, TTS and STT models serve as defaults. Each
 * public Handle maps its command to an LlmConfigType and a localized description, then hands off
 * to SetDefaultLlmConfig. That method validates the target through IsValidLlmModel, upserts the
 * config row of that type, saves, and then publishes DefaultLlmSettingsChangedEvent. An invalid
 * target stops the chain with a PreconditionException carrying the validation message, so nothing
 * is written or published.
 */
using NorsaTia.Application.Admin.Llm.EventHandlers;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Admin.Llm.Commands;

public class SetDefaultLlmHandler :
    IRequestHandler<SetDefaultLlmProviderCommand>,
    IRequestHandler<SetDefaultLlmChatModelCommand>,
    IRequestHandler<SetDefaultLlmEmbeddingModelCommand>,
    IRequestHandler<SetDefaultLlmTtsModelCommand>,
    IRequestHandler<SetDefaultLlmSttModelCommand>
{
    private ApplicationDbContext _context;
    private IStringLocalizer _localizer;
    private IPublisher _sender;


    public SetDefaultLlmHandler(ApplicationDbContext context, IStringLocalizer localizer, IPublisher sender)
    {
        _context = context;
        _localizer = localizer;
        _sender = sender;
    }

    public async Task Handle(SetDefaultLlmProviderCommand request, CancellationToken cancellationToken)
    {
        await SetDefaultLlmConfig(LlmConfigType.Llm_DefaultProvider, request.Id, request.CurrentUserId, _localizer["Default LLM provider"], cancellationToken);
    }

    /// <summary>
    /// Returns a flag and a message; the message matters only when the flag is false. A provider
    /// must exist, not be deleted, and be enabled. A model must be live and enabled, belong to a
    /// live enabled provider, and list the ability that matches the config type.
    /// </summary>
    private async Task<(bool result, string message)> IsValidLlmModel(string id, LlmConfigType type, CancellationToken cancellationToken)
    {
        if (type == LlmConfigType.Llm_DefaultProvider)
        {
           var provider = await _context.LlmProviders.FirstOrDefaultAsync(x => x.IsDeleted == false && x.Id == id, cancellationToken);
           
           if (provider == null)
           {
               return (false, _localizer["LLM provider not found"]);
           }

           // The disabled message is returned even on success; the caller reads it only when the
           // flag is false.
           return (provider.IsDisabled == false, _localizer["LLM provider is disabled"]);
        }

        var model = await _context.LlmProviderModels.FirstOrDefaultAsync(x => x.IsDeleted == false && x.Id == id, cancellationToken);

        if (model == null)
        {
            return (false, _localizer["LLM model not found"]);
        }

        if (model.IsDisabled)
        {
            return (false, _localizer["LLM model is disabled"]);
        }

        var modelProvider = await _context.LlmProviders.FirstOrDefaultAsync(x => x.IsDeleted == false && x.Id == model.Provider, cancellationToken);
        if (modelProvider == null || modelProvider.IsDisabled)
        {
            // A missing or deleted provider and a disabled provider get different messages from
            // the same check.
            return (false, _localizer[modelProvider == null ? "LLM provider not found" : "LLM provider is disabled"]);
        }
        
        // For example, a model whose Abilities hold chat and embedding passes for the embedding
        // default but fails for TTS with the TTS message. Any other config type passes without an
        // ability check.
        return type switch
        {
            LlmConfigType.Llm_DefaultChatModel => (model.Abilities.Contains("chat"), _localizer["LLM model does not support chat"]),
            LlmConfigType.Llm_DefaultEmbeddingModel => (model.Abilities.Contains("embedding"), _localizer["LLM model does not support embedding"]),
            LlmConfigType.Llm_DefaultTtsModel => (model.Abilities.Contains("tts"), _localizer["LLM model does not support TTS"]),
            LlmConfigType.Llm_DefaultSttModel => (model.Abilities.Contains("stt"), _localizer["LLM model does not support STT"]),
            _ => (true, null)
        };
    }

    private async Task SetDefaultLlmConfig(LlmConfigType type, string id, string currentUserId, string description, CancellationToken cancellationToken)
    {
        var valid = await IsValidLlmModel(id, type, cancellationToken);
        if (valid.result == false)
        {
            throw new PreconditionException(valid.message);
        }
        
        // The first live row of this type is used. When one is found it is repointed and
        // re-enabled; otherwise a new row is created. So the first call for a type inserts, and
        // later calls update.
        var config = await _context.LlmConfigs.FirstOrDefaultAsync(x => x.IsDeleted == false && x.Type == type, cancellationToken);
        
        if (config != null)
        {
            config.Value = id;
            config.ModifiedOn = DateTime.UtcNow;
            config.ModifiedBy = currentUserId;
            config.IsDisabled = false;
            config.Description = description;
        }
        else
        {
            config = new LlmConfig()
            {
                Type = type,
                Value = id,
                CreatedOn = DateTime.UtcNow,
                CreatedBy = currentUserId,
                Description = description,
            };
            _context.LlmConfigs.Add(config);
        }

        await _context.SaveChangesAsync(cancellationToken);

        // The event is published only after SaveChangesAsync completes, so a failed save throws
        // before any notification goes out.
        await _sender.Publish(new DefaultLlmSettingsChangedEvent(), cancellationToken);
    }
    
    public async Task Handle(SetDefaultLlmChatModelCommand request, CancellationToken cancellationToken)
    {
        await SetDefaultLlmConfig(LlmConfigType.Llm_DefaultChatModel, request.Id, request.CurrentUserId, _localizer["Default LLM chat model"], cancellationToken);
    }

    public async Task Handle(SetDefaultLlmEmbeddingModelCommand request, CancellationToken cancellationToken)
    {
        await SetDefaultLlmConfig(LlmConfigType.Llm_DefaultEmbeddingModel, request.Id, request.CurrentUserId, _localizer["Default LLM embedding model"], cancellationToken);
    }

    public async Task Handle(SetDefaultLlmTtsModelCommand request, CancellationToken cancellationToken)
    {
        await SetDefaultLlmConfig(LlmConfigType.Llm_DefaultTtsModel, request.Id, request.CurrentUserId, _localizer["Default LLM TTS model"], cancellationToken);
    }

    public async Task Handle(SetDefaultLlmSttModelCommand request, CancellationToken cancellationToken)
    {
        await SetDefaultLlmConfig(LlmConfigType.Llm_DefaultSttModel, request.Id, request.CurrentUserId, _localizer["Default LLM STT model"], cancellationToken);
    }
}
