/*
 * Edits, soft-deletes and enables or disables LLM provider models, guarding models currently set
 * as a default. Each handler loads the model by Id and throws a localized PreconditionException
 * when none exists. Disabling or deleting is refused when IsDefaultModel finds the model
 * referenced by a live default chat, embedding, TTS or STT config. Changes are stamped with the
 * UTC time and current user, saved, and the model Id is returned.
 */
using NorsaTia.Entities;
using NorsaTia.Data;
using NorsaTia.Infrastructure.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Admin.Llm.Commands.Handlers;
public class UpdateLlmProviderModelHandler :
    IRequestHandler<UpdateLlmProviderModelCommand, string>,
    IRequestHandler<DeleteLlmProviderModelCommand, string>,
    IRequestHandler<UpdateLlmProviderModelStatusCommand, string>
{
    private ApplicationDbContext _context;
    private IStringLocalizer _localizer;
    public UpdateLlmProviderModelHandler(ApplicationDbContext context, IStringLocalizer localizer)
    {
        _context = context;
        _localizer = localizer;
    }
    public async Task<string> Handle(UpdateLlmProviderModelCommand request, CancellationToken cancellationToken)
    {
        var model = await _context.LlmProviderModels.FirstOrDefaultAsync(x => x.Id == request.Id, cancellationToken);
        if (model == null)
        {
            throw new PreconditionException(_localizer["llm:model_not_found"]);
        }
        // Keeping a default model enabled, or re-enabling it, passes; only a disable request runs
        // the default check.
        if (request.IsDisabled && await IsDefaultModel(model.Id))
        {
            throw new PreconditionException(_localizer["llm:model_is_default_model"]);
        }
        model.ModelName = request.ModelName;
        model.Description = request.Description;
       
        model.IsDisabled = request.IsDisabled;
        model.MaxInputToken = request.MaxInputToken;
        model.ModifiedOn = DateTime.UtcNow;
        model.ModifiedBy = request.CurrentUserId;
        // Provider and Abilities are overwritten from the request, so a null Provider or an empty
        // Abilities array replaces the stored values. ModelId is never changed here.
        model.Provider = request.Provider;
        model.Abilities = request.Abilities;
       
        await _context.SaveChangesAsync(cancellationToken);

        return model.Id;
    }

    /// <summary>
    /// Fetches the non-deleted config rows whose Value equals the model id, then filters their
    /// types in memory. For example, a row of type Llm_DefaultEmbeddingModel whose Value is this id
    /// makes the result true. A row of type Llm_DefaultProvider with the same Value does not.
    /// </summary>
    private async Task<bool> IsDefaultModel(string modelId)
    {
        return (await _context.LlmConfigs.Where(c=>c.Value == modelId && c.IsDeleted == false)
                .ToListAsync())
            .Any(c =>
                c.Type == LlmConfigType.Llm_DefaultChatModel ||
                c.Type == LlmConfigType.Llm_DefaultEmbeddingModel ||
                c.Type == LlmConfigType.Llm_DefaultTtsModel ||
                c.Type == LlmConfigType.Llm_DefaultSttModel);
    }
    
    public async Task<string> Handle(DeleteLlmProviderModelCommand request, CancellationToken cancellationToken)
    {
        var model = await _context.LlmProviderModels.FirstOrDefaultAsync(x => x.Id == request.Id, cancellationToken);
        if (model == null)
        {
            throw new PreconditionException(_localizer["llm:model_not_found"]);
        }
        
        // Deleting is blocked for a default model whether it is enabled or not.
        if (await IsDefaultModel(model.Id))
        {
            throw new PreconditionException(_localizer["llm:model_is_default_model"]);
        }
        
        model.IsDeleted = true;
        model.ModifiedOn = DateTime.UtcNow;
        model.ModifiedBy = request.CurrentUserId;
        
        await _context.SaveChangesAsync(cancellationToken);
        return model.Id;
    }

    public async Task<string> Handle(UpdateLlmProviderModelStatusCommand request, CancellationToken cancellationToken)
    {
        var model = await _context.LlmProviderModels.FirstOrDefaultAsync(x => x.Id == request.Id, cancellationToken);
        if (model == null)
        {
            throw new PreconditionException(_localizer["llm:model_not_found"]);
        }

        if (request.IsDisabled)
        {
            if (await IsDefaultModel(model.Id))
            {
                throw new PreconditionException(_localizer["llm:model_is_default_model"]);
            }
        }
        
        model.IsDisabled = request.IsDisabled;
        model.ModifiedOn = DateTime.UtcNow;
        model.ModifiedBy = request.CurrentUserId;
        
        await _context.SaveChangesAsync(cancellationToken);
        return model.Id;
    }
}
