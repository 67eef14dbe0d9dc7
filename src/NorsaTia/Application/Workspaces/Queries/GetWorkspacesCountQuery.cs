/*
 * MediatR request returning an int; carries text, disabled and deleted filter values but no
 * paging.
 */
using MediatR;

namespace NorsaTia.Application.Workspaces.Queries;

public class GetWorkspacesCountQuery : IRequest<int>, IWorkspaceQueryFilter
{
    public string? Q { get; set; }
    public bool? IsDisabled { get; set; }
    public bool IsDeleted { get; set; }
}
