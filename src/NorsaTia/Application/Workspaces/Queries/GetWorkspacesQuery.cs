/*
 * MediatR request returning workspaces; carries the same filter values plus paging fields that
 * default to the first page of ten.
 */
using NorsaTia.Entities;
using NorsaTia.Services;
using MediatR;

namespace NorsaTia.Application.Workspaces.Queries;

public class GetWorkspacesQuery : IRequest<IEnumerable<Workspace>>, IPageFilter, IWorkspaceQueryFilter
{
    public int Page { get; set; } = 1;
    public int Limit { get; set; } = 10;
    public string? Q { get; set; }
    public bool? IsDisabled { get; set; }
    public bool IsDeleted { get; set; }
}
