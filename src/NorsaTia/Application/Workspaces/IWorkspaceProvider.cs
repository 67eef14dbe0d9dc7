/*
 * Looks up a workspace by its id; the declared return type is a non-nullable Workspace.
 */
using NorsaTia.Application.Identity;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;

namespace NorsaTia.Application.Workspaces;

public interface IWorkspaceProvider : ITransientService
{
    public Task<Workspace> GetWorkspaceAsync(string id, CancellationToken ct = default);
}
