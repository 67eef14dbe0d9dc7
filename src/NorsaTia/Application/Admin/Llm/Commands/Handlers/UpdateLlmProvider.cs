/*
 * Edits, soft-deletes and enables or disables LLM provider records, with one MediatR handler per
 * command on a shared class. Each handler loads the provider by Id and throws a localized
 * PreconditionException if none is found. Before a change that takes the provider out of use, it
 * asks the mediator for the default provider through GetDefaultLlmProviderQuery with CheckDefault
 * set. If that names the same provider, the change is refused; otherwise fields and the modified
 * stamp are set and saved, and the Id is returned.
 */
using NorsaTia.Application.Admin.Llm.Queries;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Admin.Llm.Commands.Handlers;
public class UpdateLlmProviderHandler :
    IRequestHandler<UpdateLlmProviderCommand, string>,
    IRequestHandler<DeleteLlmProviderCommand, string>,
    IRequestHandler<UpdateLlmProviderStatusCommand, string>
{
    private ApplicationDbContext _context;
    private IStringLocalizer _localizer;
    private ISender _sender;

    public UpdateLlmProviderHandler(ApplicationDbContext context, IStringLocalizer localizer, ISender sender)
    {
        _context = context;
        _localizer = localizer;
        _sender = sender;
    }

    public async Task<string> Handle(UpdateLlmProviderCommand request, CancellationToken cancellationToken)
    {
        var model = await _context.LlmProviders.FirstOrDefaultAsync(x => x.Id == request.Id, cancellationToken);
        if (model == null)
        {
            throw new PreconditionException(_localizer["llm:model_not_found"]);
        }
        // Only a disable request consults the default. If the query returns no provider, the
        // null-conditional makes the comparison false and disabling goes ahead.
        if (request.IsDisabled && (await _sender.Send(new GetDefaultLlmProviderQuery { CheckDefault = true }, cancellationToken))?.Id == model.Id)
        {
            throw new PreconditionException(_localizer["llm:provider_is_default_provider"]);
        }
        model.Name = request.Name;
        model.Description = request.Description;
        model.IsDisabled = request.IsDisabled;
        // A blank or whitespace Key leaves the stored key as it is, so an edit can send an empty
        // key without erasing it. Every other field, including a null OrgId or Description,
        // overwrites the stored value.
        if (string.IsNullOrWhiteSpace(request.Key)==false)
        {
            model.Key = request.Key;
        }
        model.Endpoint = request.Endpoint;
        model.OrgId = request.OrgId;
        model.Type = request.Type;
        model.ModifiedOn = DateTime.UtcNow;
        model.ModifiedBy = request.CurrentUserId;
        await _context.SaveChangesAsync(cancellationToken);

        return model.Id;
    }

    public async Task<string> Handle(DeleteLlmProviderCommand request, CancellationToken cancellationToken)
    {
        var model = await _context.LlmProviders.FirstOrDefaultAsync(x => x.Id == request.Id, cancellationToken);
        if (model == null)
        {
            throw new PreconditionException(_localizer["llm:provider_not_found"]);
        }

        // Unlike the update and status handlers, deletion checks the default provider on every
        // call.
        var defaultLlmProvider = await _sender.Send(new GetDefaultLlmProviderQuery { CheckDefault = true },cancellationToken);
        if (defaultLlmProvider.Id == model.Id)
        {
            throw new PreconditionException(_localizer["llm:provider_is_default_provider"]);
        }
        // Deletion is soft: the row stays, and only IsDeleted and the modified stamp change.
        model.IsDeleted = true;
        model.ModifiedOn = DateTime.UtcNow;
        model.ModifiedBy = request.CurrentUserId;
        await _context.SaveChangesAsync(cancellationToken);

        return model.Id;
    }
    
    public async Task<string> Handle(UpdateLlmProviderStatusCommand request, CancellationToken cancellationToken)
    {
        var model = await _context.LlmProviders.FirstOrDefaultAsync(x => x.Id == request.Id, cancellationToken);
        if (model == null)
        {
            throw new PreconditionException(_localizer["llm:provider_not_found"]);
        }

        // Enabling needs no default check, so the query is sent only for a disable request.
        if (request.IsDisabled)
        {
            var defaultLlmProvider = await _sender.Send(new GetDefaultLlmProviderQuery { CheckDefault = true },cancellationToken);
            if (defaultLlmProvider?.Id == model.Id)
            {
                throw new PreconditionException(_localizer["llm:provider_is_default_provider"]);
            }
        }
     
        model.IsDisabled = request.IsDisabled;
        model.ModifiedOn = DateTime.UtcNow;
        model.ModifiedBy = request.CurrentUserId;
        await _context.SaveChangesAsync(cancellationToken);

        return model.Id;
    }
}
