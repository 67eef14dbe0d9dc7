/*
 * Renames and redescribes a memory collection in the caller's workspace through a MediatR command,
 * its handler and its validator. The handler finds the collection by workspace and key, overwrites
 * Name and Description, stamps the modifier and time, saves, and returns a MemoryModel. The key
 * must be lowercase letters, digits or underscores, at most 20 characters, and the name must be
 * non-empty and at most 200 characters.
 */
using NorsaTia.Application.Memory.Models;
using NorsaTia.Data;
using NorsaTia.Services;
using FluentValidation;
using Lib.AspNetCore.ServerSentEvents;
using MediatR;
using Microsoft.EntityFrameworkCore;
using NorsaTia.Infrastructure.Exceptions;

namespace NorsaTia.Application.Memory.Commands;

public class UpdateMemoryCollectionCommand : RequestCurrentUser,
    IRequest<MemoryModel>
{
    public string Key { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
}

public class UpdateMemoryCollectionCommandHandler : IRequestHandler<UpdateMemoryCollectionCommand, MemoryModel>
{
    private readonly ApplicationDbContext _db;
    private readonly IDateTime _time;
    public UpdateMemoryCollectionCommandHandler(ApplicationDbContext db, IDateTime time)
    {
        _db = db;
        _time = time;
    }
    
    
    public async Task<MemoryModel> Handle(UpdateMemoryCollectionCommand request, CancellationToken cancellationToken)
    {
        // Matching on CurrentWorkspaceId as well means a key that belongs to another workspace is
        // not found, so it raises the same PreconditionException as a missing key.
        var memoryCollection = await _db.MemoryCollections
            .FirstOrDefaultAsync(w => w.WorkspaceId == request.CurrentWorkspaceId && w.Key == request.Key,
                cancellationToken);
        if (memoryCollection is null)
            throw new PreconditionException("Memory collection not found");
        // Description is overwritten even when null or empty, because the validator has no rule
        // for it.
        memoryCollection.Name = request.Name;
        memoryCollection.Description = request.Description;
        memoryCollection.ModifiedBy = request.CurrentUserId;
        memoryCollection.ModifiedOn = _time.Now;
        await _db.SaveChangesAsync(cancellationToken);
        return MemoryModel.FromDomain(memoryCollection);
    }
}

public class UpdateMemoryCollectionCommandValidator : AbstractValidator<UpdateMemoryCollectionCommand>
{
    public UpdateMemoryCollectionCommandValidator()
    {
        RuleFor(x => x.Key).NotEmpty().Matches("^[a-z0-9_]+$")
            .MaximumLength(20);

        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
    }
}
