/*
 * Creates a new LLM provider record from an AddLlmProviderCommand and returns its id. The caller's
 * id is kept when given; otherwise a new GUID string is used. A provider whose stored Id equals
 * the requested one stops the insert with a localized PreconditionException. New providers always
 * start enabled, stamped with the UTC time and the current user.
 */
using NorsaTia.Entities;
using NorsaTia.Data;
using NorsaTia.Infrastructure.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Admin.Llm.Commands.Handlers;
public class AddLlmProviderHandler : IRequestHandler<AddLlmProviderCommand, string>
{
    private ApplicationDbContext _context;
    private IStringLocalizer _localizer;

    public AddLlmProviderHandler(ApplicationDbContext context, IStringLocalizer localizer)
    {
        _context = context;
        _localizer = localizer;
    }

    public async Task<string> Handle(AddLlmProviderCommand request, CancellationToken cancellationToken)
    {
        var model = new LlmProviderInfo
        {
            Id = request.Id ?? Guid.NewGuid().ToString(),
            Name = request.Name,
            Key = request.Key,
            Endpoint = request.Endpoint,
            OrgId = request.OrgId,
            Description = request.Description,
            Type = request.Type,
            CreatedOn = DateTime.UtcNow,
            CreatedBy = request.CurrentUserId,
            IsDisabled = false
        };

        // The lookup does not filter on IsDeleted, so an id still held by a soft-deleted provider
        // also counts as taken.
        var exists = await _context.LlmProviders.FirstOrDefaultAsync(x => x.Id == request.Id, cancellationToken);
        if (exists != null)
        {
            throw new PreconditionException(_localizer["llm:provider_already_exists"]);
        }
        
        _context.LlmProviders.Add(model);

        await _context.SaveChangesAsync(cancellationToken);

        return model.Id;
    }
}
