/*
 * Workspace filter: search text, an optional disabled flag and a required deleted flag.
 */
namespace NorsaTia.Application.Workspaces.Queries;

public interface IWorkspaceQueryFilter
{
    string? Q { get; set; }
    bool? IsDisabled { get; set; }
    bool IsDeleted { get; set; }
}
