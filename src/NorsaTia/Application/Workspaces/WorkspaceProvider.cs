/*
 * Fetches a single Workspace by id for callers of the workspace provider interface, handing the
 * read entirely to the injected generic repository.
 */
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Services;
using NorsaTia.Repositories;

namespace NorsaTia.Application.Workspaces;

public class WorkspaceProvider : IWorkspaceProvider, ITransientService
{
    private readonly IRepository _repo;

    public WorkspaceProvider(IRepository repo)
    {
        _repo = repo;
    }
    
    public async Task<Workspace?> GetWorkspaceAsync(string id, CancellationToken ct = default)
    {
        return await _repo.GetAsync<Workspace>(id);
    }
}
