/*
 * Deletes one content item from a collection. The database row is removed first, then the matching
 * document in the collection's kernel memory index, whose document id is the content id.
 */
using NorsaTia.Application.Memory.Services;
using NorsaTia.Data;
using NorsaTia.Infrastructure.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;


namespace NorsaTia.Application.Memory.Commands;

public class DeleteMemoryContentCommand : RequestCurrentUser, IRequest
{
    public DeleteMemoryContentCommand(string collectionKey, string contentId)
    {
        CollectionKey = collectionKey;
        Id = contentId;
    }
    public string CollectionKey { get; set; }
    public string Id { get; set; }
}

public class DeleteMemoryContentCommandHandler : IRequestHandler<DeleteMemoryContentCommand>
{
    private readonly IMemoryService _memoryService;
    private readonly ApplicationDbContext _db;
    public DeleteMemoryContentCommandHandler(IMemoryService memoryService, ApplicationDbContext db)
    {
        _memoryService = memoryService;
        _db = db;
    }
    public async Task Handle(DeleteMemoryContentCommand request, CancellationToken cancellationToken)
    {
        // A missing collection is an error here, unlike deleting a collection, which returns
        // quietly.
        if (!await _db.MemoryCollections.AsNoTracking().AnyAsync(w => w.WorkspaceId == request.CurrentWorkspaceId && w.Key == request.CollectionKey, cancellationToken))
        {
            throw new PreconditionException("The memory not exists");
        }

        var memoryContent = await _db.MemoryContents.FirstOrDefaultAsync(w => w.Id == request.Id && w.WorkspaceId == request.CurrentWorkspaceId && w.CollectionKey == request.CollectionKey, cancellationToken);
        // A missing item in an existing collection returns quietly, so repeating the same delete
        // still succeeds.
        if (memoryContent == null)
        {
            return;
        }
        _db.MemoryContents.Remove(memoryContent);
        await _db.SaveChangesAsync(cancellationToken);

        var memoryIndex = request.CurrentWorkspaceId + "-" + request.CollectionKey;
        var km = await _memoryService.GetKernelMemoryAsync();
        // Uses the content Id as the document id, the same id the ask handler filters on; if this
        // call throws, the row is already gone.
        await km.DeleteDocumentAsync(memoryContent.Id, memoryIndex, cancellationToken);
    }
}
