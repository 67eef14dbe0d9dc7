/*
 * Creates a memory collection in the caller's workspace. The validator checks the shape of the key
 * and name. The handler then rejects a key already used in that workspace, stores the new row with
 * creation time and user, and returns a model mapped from the request.
 */
using NorsaTia.Application.Memory.Models;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Services;
using Mapster;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Memory.Commands;


public class CreateMemoryCollectionCommand : RequestCurrentUser, IRequest<MemoryModel>
{
    public string Key { get; set; }

    public string Name { get; set; }

    public string? Description { get; set; }
}

public class CreateMemoryCollectionCommandHandler : IRequestHandler<CreateMemoryCollectionCommand, MemoryModel>
{
    private readonly ApplicationDbContext _db;
    private readonly IDateTime _time;
    private readonly IStringLocalizer _localizer;
    public CreateMemoryCollectionCommandHandler(ApplicationDbContext db, IDateTime time, IStringLocalizer localizer)
    {
        _db = db;
        _time = time;
        _localizer = localizer;
    }
    public async Task<MemoryModel> Handle(CreateMemoryCollectionCommand request, CancellationToken cancellationToken)
    {
        // Keys are unique per workspace, not globally; a duplicate raises PreconditionException
        // with a localized message, before anything is written.
        if (await _db.MemoryCollections.AsNoTracking().AnyAsync(w => w.WorkspaceId == request.CurrentWorkspaceId && w.Key == request.Key, cancellationToken))
        {
            throw new PreconditionException(_localizer["Key already exists"]);
        }
        await _db.MemoryCollections.AddAsync(new MemoryCollection()
        {
            WorkspaceId = request.CurrentWorkspaceId,
            Key = request.Key,
            Name = request.Name,
            Description = request.Description,
            CreatedOn = _time.Now,
            CreatedBy = request.CurrentUserId
        }, cancellationToken);
        await _db.SaveChangesAsync(cancellationToken);
        // The model is mapped from the command, so it carries only the submitted fields, not
        // values set on the stored row such as CreatedOn.
        return request.Adapt<MemoryModel>();
    }
}

public class CreateMemoryCollectionCommandValidator : AbstractValidator<CreateMemoryCollectionCommand>
{
    public CreateMemoryCollectionCommandValidator(ISender sender)
    {
        // Only lowercase letters, digits and underscore, up to 20 characters: team_docs passes,
        // Team-Docs fails; the key also becomes part of the index name.
        RuleFor(x => x.Key).NotEmpty().Matches("^[a-z0-9_]+$").MaximumLength(20);
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
    }
}
