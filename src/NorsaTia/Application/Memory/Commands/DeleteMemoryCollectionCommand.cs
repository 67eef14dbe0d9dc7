/*
 * Deletes a memory collection by key within the caller's workspace, together with its kernel
 * memory index and its stored content rows. An unknown key returns without error and without
 * touching the index.
 */
using NorsaTia.Application.Memory.Models;
using NorsaTia.Application.Memory.Services;
using NorsaTia.Data;
using NorsaTia.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace NorsaTia.Application.Memory.Commands;

public class DeleteMemoryCollectionCommand : RequestCurrentUser, IRequest
{
    public DeleteMemoryCollectionCommand(string key)
    {
        Key = key;
    }

    public string Key { get; }
}

public class DeleteMemoryCollectionCommandHandler : IRequestHandler<DeleteMemoryCollectionCommand>
{
    private readonly ApplicationDbContext _db;
    private readonly IMemoryService _memoryService;
    public DeleteMemoryCollectionCommandHandler(ApplicationDbContext db, IMemoryService memoryService)
    {
        _db = db;
        _memoryService = memoryService;
    }
    public async Task Handle(DeleteMemoryCollectionCommand request, CancellationToken cancellationToken)
    {
        if (!await _db.MemoryCollections.AsNoTracking().AnyAsync(w => w.WorkspaceId == request.CurrentWorkspaceId && w.Key == request.Key, cancellationToken))
        {
            return;
        }
        // Steps run in order with separate saves: the collection row is removed and saved first,
        // then the index is dropped, then the contents are removed; if a later step throws, the
        // earlier ones stay done.
        var memory = await _db.MemoryCollections.FirstAsync(w => w.WorkspaceId == request.CurrentWorkspaceId && w.Key == request.Key, cancellationToken);
        _db.MemoryCollections.Remove(memory);
        await _db.SaveChangesAsync(cancellationToken);
        // Must match the index form used when asking and when deleting single contents: workspace
        // id, hyphen, key.
        var memoryIndex = request.CurrentWorkspaceId + "-" + request.Key;
        var km = await _memoryService.GetKernelMemoryAsync();
        await km.DeleteIndexAsync(memoryIndex, cancellationToken);
        var memoryContents = await _db.MemoryContents.Where(w => w.WorkspaceId == request.CurrentWorkspaceId && w.CollectionKey == request.Key).ToListAsync(cancellationToken);
        _db.MemoryContents.RemoveRange(memoryContents);
        await _db.SaveChangesAsync(cancellationToken);

    }
}
