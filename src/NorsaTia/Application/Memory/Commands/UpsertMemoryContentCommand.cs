/*
 * Creates or updates a text item in a memory collection, then hands it to an actor for further
 * processing. The handler first checks that the collection exists in the caller's workspace, then
 * looks up the item by Id, workspace and collection. A miss creates a new item ranked after the
 * current highest; a hit overwrites the content, metadata and modifier. Only after the save
 * returns is a ProcessMemoryContentMessage sent, with IsUpdate telling the two cases apart.
 */
using NorsaTia.Actors.Messages;
using NorsaTia.Application.Memory.Models;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Services;
using FluentValidation;
using Lib.AspNetCore.ServerSentEvents;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Proto;

namespace NorsaTia.Application.Memory.Commands;

public class UpsertMemoryContentCommandDto : RequestCurrentUser
{
    /// <summary>
    /// A null or unmatched Id leads to a new item with a freshly generated Id, not an error.
    /// </summary>
    public string? Id { get; set; }
    public string Content { get; set; }
    public MemoryContentType ContentType { get; set; }
    public string Title { get; set; }
}


public class UpsertMemoryContentCommand : UpsertMemoryContentCommandDto, IRequest<MemoryContentModel>
{
    /// <summary>
    /// The required modifier forces callers to set the collection key when they construct the
    /// command, apart from the DTO fields.
    /// </summary>
    public required string CollectionKey { get; set; }
}


public class UpsertMemoryContentCommandHandler : IRequestHandler<UpsertMemoryContentCommand, MemoryContentModel>
{
    private readonly IDateTime _time;
    private readonly ApplicationDbContext _db;
    /// <summary>
    /// Receives a ProcessMemoryContentMessage after each save, sent through the root context of
    /// _actorSystem.
    /// </summary>
    private readonly PID _actor;
    private readonly ActorSystem _actorSystem;

    public UpsertMemoryContentCommandHandler(IDateTime time, ApplicationDbContext db, PID actor,
        ActorSystem actorSystem)
    {
        _time = time;
        _db = db;
        _actor = actor;
        _actorSystem = actorSystem;
    }

    public async Task<MemoryContentModel> Handle(UpsertMemoryContentCommand request, CancellationToken cancellationToken)
    {
        // 确认集合存在
        var exists = await _db.MemoryCollections
            .AsNoTracking().AnyAsync(w =>
                w.WorkspaceId == request.CurrentWorkspaceId && w.Key == request.CollectionKey, cancellationToken);
        // A missing collection stops the request here, before any item lookup or write.
        if (!exists)
        {
            throw new PreconditionException("The memory not exists");
        }

        var isUpdate = false;
        var memoryContent = await _db.MemoryContents.FirstOrDefaultAsync(w =>
            w.Id == request.Id && w.WorkspaceId == request.CurrentWorkspaceId &&
            w.CollectionKey == request.CollectionKey, cancellationToken);
        if (memoryContent is null)
        {
            // Highest existing rank in this collection; an empty collection yields the default 0,
            // so its first item gets rank 1, and an item added after rank 5 gets 6.
            var rank = await _db.MemoryContents
                .Where(w => w.WorkspaceId == request.CurrentWorkspaceId && w.CollectionKey == request.CollectionKey)
                .OrderByDescending(o => o.Rank)
                .Select(s => s.Rank).FirstOrDefaultAsync(cancellationToken);
            // The "N" format gives 32 hex digits without hyphens.
            var id = Guid.NewGuid().ToString("N");

            memoryContent = new MemoryContent()
            {
                Id = id,
                WorkspaceId = request.CurrentWorkspaceId,
                CollectionKey = request.CollectionKey,
                Content = request.Content,
                ContentType = request.ContentType,
                CreatedBy = request.CurrentUserId,
                CreatedOn = _time.Now,
                Rank = rank + 1,
                Metadata = new TextMemoryContentMetadata()
                {
                    Title = request.Title,
                    CharacterCount = request.Content.Length
                }
            };
            _db.MemoryContents.Add(memoryContent);
        }
        else
        {
            // ContentType, Rank and the creation fields are kept on update; the metadata is
            // replaced as a whole with the new title and length.
            memoryContent.Content = request.Content;
            memoryContent.Metadata = new TextMemoryContentMetadata()
            {
                Title = request.Title,
                CharacterCount = request.Content.Length
            };
            memoryContent.ModifiedBy = request.CurrentUserId;
            memoryContent.ModifiedOn = _time.Now;
            isUpdate = true;
        }

        // Saving first means the actor only hears about content that was stored; if the save
        // throws, no message is sent.
        await _db.SaveChangesAsync(cancellationToken);

        // Send does not wait for the actor, so processing continues after this method returns and
        // has no effect on the returned model.
        _actorSystem.Root.Send(_actor, new ProcessMemoryContentMessage()
        {
            Id = memoryContent.Id,
            CurrentUserId = request.CurrentUserId,
            CurrentWorkspaceId = request.CurrentWorkspaceId,
            CollectionKey = request.CollectionKey,
            Title = request.Title,
            Content = memoryContent.Content,
            ContentType = memoryContent.ContentType,
            IsUpdate=isUpdate
        });
        return MemoryContentModel.FromDomain(memoryContent);
    }
}

public class CreateMemoryContentCommandValidator : AbstractValidator<UpsertMemoryContentCommand>
{
    public CreateMemoryContentCommandValidator()
    {
        RuleFor(x => x.CollectionKey).NotEmpty();
        // Content must not be null because the handler reads Content.Length; an empty string
        // passes and gives a CharacterCount of 0.
        RuleFor(x => x.Content).NotNull();
    }
}
