/*
 * Creates a model entry under an LLM provider and returns its new id. The id is always a fresh
 * GUID and never comes from the request. The other fields, including IsDisabled and Abilities, are
 * copied from the command. A clash on provider plus ModelId among non-deleted rows raises a
 * localized PreconditionException before anything is added or saved.
 */
using MediatR;
using NorsaTia.Entities;
using NorsaTia.Data;
using NorsaTia.Infrastructure.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Admin.Llm.Commands.Handlers
{
    public class AddLlmProviderModelHandler : IRequestHandler<AddLlmProviderModelCommand, string>
    {
        private ApplicationDbContext _context;
        private IStringLocalizer _localizer;

        public AddLlmProviderModelHandler(ApplicationDbContext context,IStringLocalizer localizer) 
        {
            _context = context;
            _localizer = localizer;
        }

        public async Task<string> Handle(AddLlmProviderModelCommand request, CancellationToken cancellationToken)
        {
            var model = new LlmProviderModelInfo()
            {
                Id =  Guid.NewGuid().ToString(),
                Provider = request.Provider,
                ModelId = request.ModelId,
                ModelName = request.ModelName,
                Description = request.Description,
                CreatedOn = DateTime.UtcNow,
                CreatedBy = request.CurrentUserId,
                IsDisabled = request.IsDisabled,
                MaxInputToken = request.MaxInputToken,
                Abilities = request.Abilities,
            };

            // Uniqueness is per provider and ModelId, and soft-deleted rows are skipped, so a
            // deleted model can be added again under the same ModelId.
            var exists = await _context.LlmProviderModels.FirstOrDefaultAsync(x =>
                x.Provider == request.Provider &&  x.ModelId == request.ModelId && x.IsDeleted == false, cancellationToken);
            if (exists!=null)
            {
               throw new PreconditionException(_localizer["llm:model_already_exists"]);
            }
            
            _context.LlmProviderModels.Add(model);

            await _context.SaveChangesAsync(cancellationToken);

            return model.Id;
        }
    }
}
